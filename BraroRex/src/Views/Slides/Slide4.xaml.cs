using System.Windows.Controls;

namespace BraroRex.Views.Slides
{
    /// <summary>
    /// Interaction logic for Slide4.xaml
    /// </summary>
    public partial class Slide4 : UserControl
    {
        public Slide4()
        {
            InitializeComponent();
        }
    }
}
