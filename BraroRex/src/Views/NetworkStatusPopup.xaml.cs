/*
 * Popup control code-behind that opens the Pin element's context menu on a left click.
 */
using System.Windows.Controls;
using System.Windows.Input;

namespace BraroRex.Views
{
    public partial class NetworkStatusPopup : UserControl
    {
        public NetworkStatusPopup()
        {
            InitializeComponent();
            
            // Anchors the menu to Pin so it opens beside it.
            Pin.ContextMenu.PlacementTarget = Pin;
        }

        private void Pin_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Pin.ContextMenu.IsOpen = true;
        }
    }
}
