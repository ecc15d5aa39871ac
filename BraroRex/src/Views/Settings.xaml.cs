using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using BraroRex.Properties;
using BraroRex.ViewModels;
using Serilog;

namespace BraroRex.Views
{
    /// <summary>
    /// Interaction logic for Settings.xaml
    /// </summary>
    public partial class Settings
    {
        private static ILogger Log = global::Serilog.Log.ForContext<Settings>();

        public Settings()
        {
            Log.Information("Initializing new Settings window");
            InitializeComponent();

            (DataContext as SettingsViewModel).CloseViewAction = () => Close();
        }

        public static Visibility IsDebug
        {
            get
            {
#if DEBUG
                return Visibility.Visible;
#else
                return Visibility.Collapsed;
#endif
            }            
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            Log.Information("Settings window Window_Closed");

            (DataContext as IDisposable)?.Dispose();
            Close();
        }

        private void WindowTitle_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            (DataContext as SettingsViewModel)?.Refresh();
        }

        private void HandleLicensesLinkClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var licensesPath = AppDomain.CurrentDomain.BaseDirectory + "/Licenses.html";
                Process.Start(licensesPath);
            }
            catch (Win32Exception win32Exception)
            {
                Log.Error(win32Exception, win32Exception.Message);
                MessageBox.Show(Properties.Resources.FileNotFoundMessage, Properties.Resources.ErrorText, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception exception)
            {
                Log.Error(exception, exception.Message);
            }
        }
    }
}
