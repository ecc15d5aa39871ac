/*
 * Backs a sign-in pop-up that offers two commands. LoginCommand opens the app's settings UI. It is
 * enabled only while ViewModelLocator.ServiceModel reports the service connected and not faulted,
 * and that condition is re-read each time the command is queried. LaunchUrlCommand starts a
 * process for a Uri and logs, rather than rethrows, any failure.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using Serilog;

namespace BraroRex.ViewModels
{
    internal class SignInPopupViewModel : ObservableObject
    {
        public SignInPopupViewModel()
        {
            SignInPopupViewModel.Log.Debug("Initializing SignInPopupViewModel");
        }

        // ReSharper disable once MemberCanBePrivate.Global
        public ICommand LoginCommand => new DelegateCommand(
            Command: () =>
            {
                SignInPopupViewModel.Log.Information(
                    "User has requested to show the settings UI via the Sign-in button.");
                App.Current.ShowSettings();
            }, CanExecute: () => !ViewModelLocator.ServiceModel.IsServiceFaulted &&
                                 ViewModelLocator.ServiceModel.IsServiceConnected);

        // ReSharper disable once MemberCanBePrivate.Global
        public ICommand LaunchUrlCommand => new DelegateRelayCommand<Uri>(
            Command: Uri =>
            {
                try
                {
                    SignInPopupViewModel.Log.Information("Launching process to open Uri: {Uri}", Uri.AbsoluteUri);
                    // As in the message pop-up, a null or relative Uri throws here and is caught
                    // below.
                    Process.Start(new ProcessStartInfo(Uri.AbsoluteUri));
                }
                catch (Exception ex)
                {
                    SignInPopupViewModel.Log.Error(ex, "Error launching browser for Uri");
                }
            }, CanExecute: null);

        /// <summary>
        /// One logger is shared by all instances and is tagged with this class as its source
        /// context.
        /// </summary>
        private static ILogger Log { get; } = Serilog.Log.ForContext<SignInPopupViewModel>();
    }
}
