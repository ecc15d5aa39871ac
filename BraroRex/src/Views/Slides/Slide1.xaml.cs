using System.Windows.Controls;

namespace BraroRex.Views.Slides
{
    /// <summary>
    /// Interaction logic for Slide1.xaml
    /// </summary>
    public partial class Slide1 : UserControl
    {
        public Slide1()
        {
            InitializeComponent();
        }
    }
}
