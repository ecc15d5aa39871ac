using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using BraroRex.DTO;
using IPCServiceLibrary;
using Serilog;

namespace BraroRex.ViewModels
{
    /// <summary>
    /// View model of the settings window and owner of its NetworksViewModel. While signed in it
    /// holds the service's sync lock from the first refresh until the window closes, because the
    /// service refuses settings calls from a client that does not hold it. Signing in does not
    /// take the lock, since the service's registration takes it itself.
    /// </summary>
    public class SettingsViewModel : ObservableObject, IDisposable, INotifyEdit, IRunningTasks, INotifyServiceResult
    {
        private static ILogger Log = Serilog.Log.ForContext<SettingsViewModel>();

        private readonly Mutex SyncLock = new Mutex(false, Properties.Resources.NamedObjectBase + "." + Properties.Resources.SyncLockName);
        private bool IsSyncLockHeld;
        private readonly List<BackgroundWorker> RunningTasks = new List<BackgroundWorker>();
        private bool IsEditing;
        private SupportTicket Ticket;

        public SettingsViewModel()
        {
            Networks = new NetworksViewModel(this);
            ViewModelLocator.ServiceModel.PropertyChanged += ServiceModel_PropertyChanged;
        }

        public Action CloseViewAction { private get; set; }

        public NetworksViewModel Networks { get; }

        public ServiceModel ServiceModel
        {
            get
            {
                return ViewModelLocator.ServiceModel;
            }
        }

        public string Email
        {
            get
            {
                return _Email;
            }

            set
            {
                _Email = value;
                OnPropertyChanged(nameof(Email));
            }
        }
        private string _Email;

        public bool EmailOptIn
        {
            get
            {
                return _EmailOptIn;
            }

            set
            {
                _EmailOptIn = value;
                OnPropertyChanged(nameof(EmailOptIn));
            }
        }
        private bool _EmailOptIn;

        public List<Topic> Topics
        {
            get
            {
                return _Topics;
            }

            set
            {
                _Topics = value;
                OnPropertyChanged(nameof(Topics));
            }
        }
        private List<Topic> _Topics;

        /// <summary>
        /// ID of the selected topic.
        /// </summary>
        public string Topic { get; set; }

        public string Notes
        {
            get
            {
                return _Notes;
            }

            set
            {
                _Notes = value;
                OnPropertyChanged(nameof(Notes));
            }
        }
        private string _Notes;

        public bool SubmitLogs { get; set; } = true;

        /// <summary>
        /// Result of the last service call, shown as the window's status.
        /// </summary>
        public ServiceResult? LastResult
        {
            get
            {
                return _LastResult;
            }

            set
            {
                _LastResult = value;
                OnPropertyChanged(nameof(LastResult));
            }
        }
        private ServiceResult? _LastResult;

        public bool CheckForUpdates
        {
            get
            {
                return Properties.Settings.Default.CheckForUpdates;
            }

            set
            {
                App.Current.SetUpdateSettings(value, Properties.Settings.Default.UpdateCheckIntervalInMinutes);
            }
        }

        public int UpdateCheckIntervalInMinutes
        {
            get
            {
                return Properties.Settings.Default.UpdateCheckIntervalInMinutes;
            }

            set
            {
                App.Current.SetUpdateSettings(Properties.Settings.Default.CheckForUpdates, value);
            }
        }

        /// <summary>
        /// Called on every activation of the window. Signed out, it releases the lock; signed in,
        /// it takes the lock once and loads the settings under it.
        /// </summary>
        public void Refresh()
        {
            if (!ViewModelLocator.ServiceModel.IsLoggedIn)
            {
                ReleaseSyncLock();
                return;
            }
            if (IsSyncLockHeld)
            {
                return;
            }

            Log.Information("Acquiring SyncLock");
            try
            {
                SyncLock.WaitOne();
            }
            catch (AbandonedMutexException)
            {
                // The lock is held by this thread all the same.
                Log.Warning("SyncLock was abandoned");
            }
            IsSyncLockHeld = true;

            App.Current.IPCService.GetPreferences().Match(Result => LastResult = Result, Preferences => Networks.Reset(Preferences));
            App.Current.IPCService.GetAccountSettings().Match(Result => LastResult = Result, Account =>
            {
                Email = Account.Email;
                EmailOptIn = Account.EmailOptIn;
            });
            LoadSupportTicket();
        }

        private void ReleaseSyncLock()
        {
            if (IsSyncLockHeld)
            {
                Log.Information("Releasing SyncLock");
                SyncLock.ReleaseMutex();
                IsSyncLockHeld = false;
            }
        }

        private void LoadSupportTicket()
        {
            App.Current.IPCService.GetNewSupportTicket().Match(Result => LastResult = Result, NewTicket =>
            {
                Ticket = NewTicket;
                Topics = NewTicket.Topics.Select(SupportTopic => new Topic { ID = SupportTopic.Code, Description = SupportTopic.Description }).ToList();
            });
        }

        private void ServiceModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Signing in or out from this window (or anywhere else) takes or releases the lock.
            if (e.PropertyName == nameof(ServiceModel.IsLoggedIn))
            {
                App.Current.RunUIAction(Refresh);
            }
        }

        /// <summary>
        /// The service call runs off the UI thread; its result comes back on the UI thread.
        /// </summary>
        private void RunServiceCall(Func<ServiceResult> Call, Action<ServiceResult> Done = null)
        {
            Task.Run(Call).ContinueWith(Completed =>
            {
                LastResult = Completed.Result;
                Done?.Invoke(Completed.Result);
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        public ICommand LoginCommand => new DelegateRelayCommand<Views.Settings>(View =>
        {
            Log.Information("User has requested to sign in");
            string LoginEmail = Email, Password = View.Password.Password;
            RunServiceCall(() => App.Current.IPCService.Login(LoginEmail, Password));
        });

        public ICommand LogoutCommand => new DelegateCommand(() =>
        {
            Log.Information("User has requested to sign out");
            LastResult = App.Current.IPCService.Logout();
        });

        public ICommand UpdateAccountCommand => new DelegateRelayCommand<Views.Settings>(View =>
        {
            LastResult = App.Current.IPCService.UpdateAccountSettings(new UpdatedAccountSettings
            {
                Email = Email,
                EmailOptIn = EmailOptIn,
                Password = View.NewPassword.Password,
                CurrentPassword = View.CurrentPassword.Password
            });
        });

        public ICommand SubmitSupportTicketCommand => new DelegateCommand(() =>
        {
            Log.Information("User has requested to send a support ticket");
            ViewModelLocator.ServiceModel.IsSendingMail = true;
            Guid Key = Ticket.Key;
            string SelectedTopic = Topic, TicketNotes = Notes;
            bool WithLogs = SubmitLogs;
            RunServiceCall(() => App.Current.IPCService.SubmitSupportTicket(Key, SelectedTopic, TicketNotes, WithLogs), Result =>
            {
                ViewModelLocator.ServiceModel.IsSendingMail = false;
                // A ticket is used once; the next one needs a new key.
                if (Result == ServiceResult.Success)
                {
                    Notes = string.Empty;
                    LoadSupportTicket();
                }
            });
        }, () => Ticket != null && !ViewModelLocator.ServiceModel.IsSendingMail);

        public ICommand CheckForUpdatesCommand => new DelegateCommand(() => App.Current.CheckForUpdates(true));

        /// <summary>
        /// Closing waits for pending preference updates and for an open SSID edit.
        /// </summary>
        public ICommand CloseCommand => new DelegateCommand(() => CloseViewAction(), () => RunningTasks.Count == 0 && !IsEditing);

        public void NotifyEdit(NotifyEditEventType EventType)
        {
            IsEditing = EventType == NotifyEditEventType.StartEdit;
        }

        public void Add(BackgroundWorker Worker)
        {
            RunningTasks.Add(Worker);
        }

        public void Remove(BackgroundWorker Worker)
        {
            RunningTasks.Remove(Worker);
            CommandManager.InvalidateRequerySuggested();
        }

        public void NotifyServiceResult(ServiceResult Result)
        {
            LastResult = Result;
        }

        /// <summary>
        /// Runs when the window closes: the lock is released before SyncChanges, because the
        /// service's sync takes it.
        /// </summary>
        public void Dispose()
        {
            ViewModelLocator.ServiceModel.PropertyChanged -= ServiceModel_PropertyChanged;
            ReleaseSyncLock();
            SyncLock.Dispose();
            App.Current.IPCService.SyncChanges();
        }
    }
}
