using System.Windows.Controls;

namespace BraroRex.Views.Slides
{
    /// <summary>
    /// Interaction logic for Slide3.xaml
    /// </summary>
    public partial class Slide3 : UserControl
    {
        public Slide3()
        {
            InitializeComponent();
        }
    }
}
