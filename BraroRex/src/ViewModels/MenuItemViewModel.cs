using System.Collections.ObjectModel;
using System.Windows.Input;

namespace BraroRex.ViewModels
{
    /// <summary>
    /// One item of the transporter menu: a network with its targets in MenuItems, or a target
    /// with an ID and the command that selects it.
    /// </summary>
    public class MenuItemViewModel : ObservableObject
    {
        public string ID { get; set; }

        public string Header { get; set; }

        public bool IsEnabled { get; set; } = true;

        /// <summary>
        /// Changed on existing items when the selection moves, so it raises PropertyChanged.
        /// </summary>
        public bool IsChecked
        {
            get
            {
                return _IsChecked;
            }

            set
            {
                _IsChecked = value;
                OnPropertyChanged(nameof(IsChecked));
            }
        }
        private bool _IsChecked;

        public ICommand Command { get; set; }

        public ObservableCollection<MenuItemViewModel> MenuItems { get; set; }
    }
}
