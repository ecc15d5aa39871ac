using System.Windows.Controls;

namespace BraroRex.Views.Slides
{
    /// <summary>
    /// Interaction logic for Slide2.xaml
    /// </summary>
    public partial class Slide2 : UserControl
    {
        public Slide2()
        {
            InitializeComponent();
        }
    }
}
