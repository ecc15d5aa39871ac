/*
 * Backs a pop-up that shows a message and can also show a support link. The constructor logs the
 * message text and assigns both bindable properties through their setters, so each assignment
 * raises a change notification. LaunchUrlCommand starts a process for the absolute string of the
 * Uri it is given.
 */
using System;
using System.Diagnostics;
using System.Windows.Input;
using Serilog;

namespace BraroRex.ViewModels
{
    internal class MessagePopupViewModel : ObservableObject
    {
        private string _Message;
        private bool _ShowSupportLink;

        public MessagePopupViewModel(string Message, bool ShowSupportLink)
        {
            MessagePopupViewModel.Log.Debug("Initializing MessagePopupViewModel");
            MessagePopupViewModel.Log.Information("Creating new Message Pop-up with message: {Message}",
                Message);
            this.Message = Message;
            this.ShowSupportLink = ShowSupportLink;
        }

        public string Message
        {
            get => _Message;
            set
            {
                _Message = value;
                // The notification fires on every assignment, even when the new value equals the
                // old one.
                OnPropertyChanged(nameof(Message));
            }
        }

        public bool ShowSupportLink
        {
            get => _ShowSupportLink;
            set
            {
                _ShowSupportLink = value;
                OnPropertyChanged(nameof(ShowSupportLink));
            }
        }

        /// <summary>
        /// Because the property is expression-bodied, every read builds a new command instance.
        /// </summary>
        public ICommand LaunchUrlCommand => new DelegateRelayCommand<Uri>(
            Command: Uri =>
            {
                try
                {
                    MessagePopupViewModel.Log.Information("Launching process to open Uri: {Uri}", Uri.AbsoluteUri);
                    Process.Start(new ProcessStartInfo(Uri.AbsoluteUri));
                }
                catch (Exception ex)
                {
                    // Any exception is logged and swallowed, so a failed launch never reaches the
                    // binding. This includes an exception from a null Uri, or from a relative Uri
                    // whose AbsoluteUri throws.
                    MessagePopupViewModel.Log.Error(ex, "Error launching browser for Uri");
                }
            }, CanExecute: null);

        private static ILogger Log { get; } = Serilog.Log.ForContext<MessagePopupViewModel>();
    }
}
