using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BraroRex
{
    /// <summary>
    /// Base of the view models: raises PropertyChanged for the named property, or for the calling
    /// property when no name is given.
    /// </summary>
    public class ObservableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string PropertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(PropertyName));
        }
    }
}
