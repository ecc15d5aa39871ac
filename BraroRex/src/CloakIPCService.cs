/*
 * Keeps a duplex IPC channel to a background service open from the client side, exposes the
 * service's operations as methods and turns the service's callbacks into .NET events. Start arms a
 * 5-second timer. On each tick, if no channel is open or opening, the timer is stopped and a
 * channel is built from the first client endpoint in the app config, opened and registered. A
 * channel fault or a failed connect aborts the channel, marks the state Disconnected and restarts
 * the timer. Disconnect transitions are counted, so that many of them within a short window flag
 * the service as faulted in the shared view model.
 */
using IPCServiceLibrary;
using Serilog;
using Serilog.Sinks.File;
using Ralmevik.Shared;
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.ServiceModel.Configuration;
using System.Timers;
using System.ServiceModel;

namespace BraroRex
{
	/// <summary>
	/// Passed as the callback object to the duplex channel factory, so the service's notifications
	/// arrive on the *Raised methods below.
	/// </summary>
	public class CloakIPCService : ICloakIPCServiceCallback
	{
		/// <summary>
		/// The events below are typed as plain EventHandler, so subscribers must cast the EventArgs
		/// to the matching nested class to read its payload; the internal constructors leave
		/// creating them to this assembly.
		/// </summary>
		public class ServiceConnectionStateChangedEventArgs : EventArgs
		{
			internal ServiceConnectionStateChangedEventArgs(EServiceConnectionState State)
			{
				this.State = State;
			}

			public EServiceConnectionState State { get; private set; }
		}

		public class ClientRegisteredArgs : EventArgs
		{
			internal ClientRegisteredArgs(ConnectionStatus Status)
			{
				this.Status = Status;
			}

			public ConnectionStatus Status { get; private set; }
		}

		public class ServiceEventArgs : EventArgs
		{
			internal ServiceEventArgs(ServiceEvent Event)
			{
				this.Event = Event;
			}

			public ServiceEvent Event { get; private set; }
		}

		public class CloakNetworkStatusChangedArgs : EventArgs
		{
			internal CloakNetworkStatusChangedArgs(CloakNetworkStatus CloakNetworkStatus)
			{
				this.CloakNetworkStatus = CloakNetworkStatus;
			}

			public CloakNetworkStatus CloakNetworkStatus { get; private set; }
		}

		public class NetworkConnectionsChangedArgs : EventArgs
		{
			internal NetworkConnectionsChangedArgs(ReadOnlyCollection<NetworkConnection> NetworkConnections)
			{
				this.NetworkConnections = NetworkConnections;
			}

			public ReadOnlyCollection<NetworkConnection> NetworkConnections { get; private set; }
		}

		public class CloakNetworksChangedArgs : EventArgs
		{
			internal CloakNetworksChangedArgs(ReadOnlyCollection<CloakNetwork> CloakNetworks)
			{
				this.CloakNetworks = CloakNetworks;
			}

			public ReadOnlyCollection<CloakNetwork> CloakNetworks { get; private set; }
		}

		public class NetworkTargetSelectionChangedArgs : EventArgs
		{
			internal NetworkTargetSelectionChangedArgs(string TargetID)
			{
				this.TargetID = TargetID;
			}

			public string TargetID { get; private set; }
		}

		public enum EServiceConnectionState
		{
			Connected,
			Disconnected
		}

		public event EventHandler ServiceConnectionStateChanged;
		public event EventHandler ClientRegisteredEvent;
		public event EventHandler ServiceEvent;
		public event EventHandler CloakNetworkStatusChanged;
		public event EventHandler NetworkConnectionsChanged;
		public event EventHandler CloakNetworksChanged;
		public event EventHandler NetworkTargetSelectionChanged;

		// Delay between subsequential IPC reconnect attempts
		TimeSpan RECONNECT_TIMEFRAME = TimeSpan.FromSeconds(10);
		// Number of IPC reconnect attempts
		int _reconnectRetries = RECONNECT_RETRIES;
		// Start time of the first reconnect attempt
		DateTime _firstReconnectTime = DateTime.Now;
		/// <summary>
		/// Starts as Disconnected, so a connect that fails before the channel ever opened assigns
		/// the same value and neither counts a retry nor raises ServiceConnectionStateChanged.
		/// </summary>
		EServiceConnectionState _ServiceConnectionState = EServiceConnectionState.Disconnected;

		public EServiceConnectionState ServiceConnectionState
		{
			get
			{
				return _ServiceConnectionState;
			}
			private set
			{
				// Only a real change runs the retry accounting and notifies listeners; assigning
				// the current value again does nothing.
				if (_ServiceConnectionState != value)
				{
					// Example with 12 retries and a 10 s window: the first drop stores the time
					// and sets the counter to 11, and each later drop within 10 s of that time
					// takes one more. The 12th drop in the window reaches 0, flags the service
					// faulted, resets the counter to 12 and widens the window to 20 s. A drop
					// after the window only resets the counter, and the drop after that starts a
					// new window.
					if (value == EServiceConnectionState.Disconnected)
					{
						// If this is the first reconnect attempt, then save the start time/date of the reconnection
						// and decrement the number of retries
						if (_reconnectRetries == RECONNECT_RETRIES)
						{
							_firstReconnectTime = DateTime.Now;
							_reconnectRetries--;
						}
						// Any subsequential disconnect attempts are handled here - with each disconnect decrement
						// the number of retries, subsequential retries must be done within the allocated timeframe
						else if (_reconnectRetries > 0)
						{
							// One of the retry attempts within the timeframe
							if (_firstReconnectTime.Add(RECONNECT_TIMEFRAME) > DateTime.Now)
							{
								_reconnectRetries--;
								// Retries exhausted within the timeframe, consider it as permanently faulted and
								// reset the timeframe for next attempt
								if (_reconnectRetries <= 0)
								{
									// This is the only place in this class where the flag becomes
									// true; OnConnectionStateChanged clears it again on the next
									// Connected.
									ViewModels.ViewModelLocator.ServiceModel.IsServiceFaulted = true;
									_reconnectRetries = RECONNECT_RETRIES;
									// The longer window stays in effect for all later counting,
									// because nothing in this class sets it back to 10 s.
									RECONNECT_TIMEFRAME = TimeSpan.FromSeconds(20);
								}
							}
							// Start a new timeframe, reset the retry attempt counter
							else
							{
								_reconnectRetries = RECONNECT_RETRIES;
							}
						}
					}
					// The field is updated before listeners run, so handlers that read
					// ServiceConnectionState see the new value.
					_ServiceConnectionState = value;
					OnConnectionStateChanged(value);
				}
			}
		}

		public CloakIPCService()
		{
			// System.Timers.Timer repeats by default and fires on a thread-pool thread, so the
			// connect path and the state events it raises run off the UI thread.
			CheckConnectionTimer = new Timer(5000);
			CheckConnectionTimer.Elapsed += CheckConnectionTimerElapsed;
		}

		/// <summary>
		/// The factory and proxy are created together in ConnectIPCService and set back to null
		/// together after a fault or a failed connect; the proxy's channel state gates every
		/// outgoing call.
		/// </summary>
		private ChannelFactory<ICloakIPCService> ICloakIPCServiceFactory;
		private ICloakIPCService ICloakIPCServiceProxy;

		const int RECONNECT_RETRIES = 12;
		Timer CheckConnectionTimer;

		/// <summary>
		/// Shared by all instances and tagged with this class as the source context.
		/// </summary>
		static Serilog.ILogger Log = Serilog.Log.ForContext<CloakIPCService>();

		/// <summary>
		/// Only arms the timer, so the first connect attempt happens on the first tick, about 5
		/// seconds later.
		/// </summary>
		public void Start()
		{
			Log.Information($"Queuing Encrypt.me service IPC connection");
			CheckConnectionTimer.Start();
		}

		public void Stop()
		{
			// No reconnect is queued after a stop.
			CheckConnectionTimer.Stop();
			// Casting a null proxy yields null, so nothing is closed before a channel exists or
			// after a fault has cleared it; a channel in any state other than Opened is also left
			// as is.
			if (((IClientChannel)ICloakIPCServiceProxy)?.State == CommunicationState.Opened)
			{
				Log.Information($"Closing Encrypt.me service IPC channel");
				((IClientChannel)ICloakIPCServiceProxy).Close();
				ICloakIPCServiceFactory.Close();
			}
		}

		void OnConnectionStateChanged(EServiceConnectionState State)
		{
			if (State == EServiceConnectionState.Connected)
			{
				// A successful open clears the faulted flag that the retry accounting in the
				// ServiceConnectionState setter may have set.
				ViewModels.ViewModelLocator.ServiceModel.IsServiceFaulted = false;
			}

			ServiceConnectionStateChanged?.Invoke(this, new ServiceConnectionStateChangedEventArgs(State));
		}

		void OnClientRegistered(ConnectionStatus Status)
		{
			Log.Information($"Notifying Client Registered");
			ClientRegisteredEvent?.Invoke(this, new ClientRegisteredArgs(Status));
		}
		
		/// <summary>
		/// Called only from the timer tick, with the timer already stopped. On success the timer
		/// stays stopped until a fault restarts it; on any exception the catch block cleans up and
		/// restarts it.
		/// </summary>
		void ConnectIPCService()
		{
			Log.Information($"Connecting to Encrypt.me service");
			try
			{
				ServiceModelSectionGroup wcfClientGroup = ServiceModelSectionGroup.GetSectionGroup(System.Configuration.ConfigurationManager.OpenExeConfiguration(System.Configuration.ConfigurationUserLevel.None));
				if (wcfClientGroup != null)
				{
					// The client passes itself as the callback instance and uses the name of the
					// first configured client endpoint.
					ICloakIPCServiceFactory = new DuplexChannelFactory<ICloakIPCService>(this, wcfClientGroup.Client.Endpoints[0].Name);
					Log.Information($"Creating Encrypt.me service IPC channel");
					// Handlers are attached before Open, so the Opened event of this same open
					// already sets the state to Connected.
					ICloakIPCServiceProxy = ICloakIPCServiceFactory.CreateChannel();
					((IClientChannel)ICloakIPCServiceProxy).Opened += IPCChannelOpened;
					((IClientChannel)ICloakIPCServiceProxy).Faulted += IPCChannelFaulted;

					Log.Information($"Opening Encrypt.me service IPC channel");
					((ICommunicationObject)ICloakIPCServiceProxy).Open();

					Log.Information($"Registering client with ID {{ClientID}} with Encrypt.me service", Process.GetCurrentProcess().Id);
					// RegisterClient returns an Either. The ServiceResult side is turned into an
					// exception, so the catch block treats it like a failed connect. The
					// ConnectionStatus side is forwarded to ClientRegisteredEvent.
					ICloakIPCServiceProxy.RegisterClient().Match(
						ServiceResult =>
						{
							throw new Exception($"Error registering client with service with result: {ServiceResult}");
						},
						ConnectionStatus =>
						{
							OnClientRegistered(ConnectionStatus);
						});
				}
			}
			catch (Exception e)
			{
				Log.Warning(e, "Unable to connect to Encrypt.me service - queued for retry");
				// Because Open already reported Connected, a registration failure is a real state
				// change and counts as a drop in the retry accounting; a failure before the
				// channel opened leaves the state unchanged.
				ServiceConnectionState = EServiceConnectionState.Disconnected;
				// Handlers are removed before Abort so the discarded channel no longer calls into
				// this instance.
				if (ICloakIPCServiceProxy != null)
				{
					((IClientChannel) ICloakIPCServiceProxy).Faulted -= IPCChannelFaulted;
					((IClientChannel) ICloakIPCServiceProxy).Opened -= IPCChannelOpened;
					((IClientChannel) ICloakIPCServiceProxy).Abort();
				}
				ICloakIPCServiceFactory?.Abort();
				ICloakIPCServiceFactory = null;
				ICloakIPCServiceProxy = null;
				// Restarting the timer queues the next attempt one interval later.
				CheckConnectionTimer.Start();
			}
		}

		private void CheckConnectionTimerElapsed(object sender, ElapsedEventArgs e)
		{
			// A null proxy makes both comparisons true, so a missing channel counts as not
			// connected; a channel that is still opening is left alone.
			if (((IClientChannel)ICloakIPCServiceProxy)?.State != CommunicationState.Opened && ((IClientChannel)ICloakIPCServiceProxy)?.State != CommunicationState.Opening)
			{
				// Stopped before connecting so that further ticks cannot start another attempt
				// while Open is still running.
				CheckConnectionTimer.Stop();
				if (_reconnectRetries > 0)
				{
					ConnectIPCService();
				}
			}
		}

		private void IPCChannelOpened(object sender, EventArgs e)
		{
			Log.Information($"Encrypt.me service IPC channel opened");
			ServiceConnectionState = EServiceConnectionState.Connected;
		}

		/// <summary>
		/// Raised by the channel itself, so sender is the failed channel; clearing both fields lets
		/// the next tick see a null proxy and reconnect.
		/// </summary>
		private void IPCChannelFaulted(object sender, EventArgs e)
		{
			Log.Information($"Encrypt.me service IPC channel fault, queuing for reconnection");
			if (sender is IClientChannel client)
			{
				client.Faulted -= IPCChannelFaulted;
				client.Opened -= IPCChannelOpened;
				client.Abort();
			}
			ServiceConnectionState = EServiceConnectionState.Disconnected;
			ICloakIPCServiceFactory?.Abort();
			ICloakIPCServiceFactory = null;
			ICloakIPCServiceProxy = null;
			CheckConnectionTimer.Start();
		}

		/// <summary>
		/// Runs a proxy call only when the channel is open and otherwise returns Disconnected; any
		/// exception thrown by the call becomes Failure. CallerMemberName fills IPCMethodName with
		/// the calling method, for example Login, for the log lines.
		/// </summary>
		ServiceResult IPCCallHelper(Func<ServiceResult> Func, [CallerMemberName] string IPCMethodName = null)
		{
			try
			{
				if (((IClientChannel)ICloakIPCServiceProxy)?.State == CommunicationState.Opened)
				{
					return Func.Invoke();
				}
				{
					// Reached only when the check above fails, since that branch returns.
					Log.Warning($"{IPCMethodName} - No active service connection");
					return ServiceResult.Disconnected;
				}
			}
			catch (Exception e)
			{
				Log.Error(e, $"Error while calling {IPCMethodName} via IPC");
				return ServiceResult.Failure;
			}
		}

		/// <summary>
		/// Same as the helper above, for calls that return data; the ServiceResult values become
		/// the error side of the Either on return.
		/// </summary>
		Either<ServiceResult, T> IPCCallHelper<T>(Func<Either<ServiceResult, T>> Func, [CallerMemberName] string IPCMethodName = null)
		{
			try
			{
				if (((IClientChannel)ICloakIPCServiceProxy)?.State == CommunicationState.Opened)
				{
					return Func.Invoke();
				}
				{
					Log.Warning($"{IPCMethodName} - No active service connection");
					return ServiceResult.Disconnected;
				}
			}
			catch (Exception e)
			{
				Log.Error(e, $"Error while calling {IPCMethodName} via IPC");
				return ServiceResult.Failure;
			}
		}

		/// <summary>
		/// Callback from the service over the duplex channel; it logs the event and re-raises it to
		/// local subscribers on the thread that delivers the callback.
		/// </summary>
		public void ServiceEventRaised(ServiceEvent Event)
		{
			Log.Information("Service raised event : {Event}", Event);
			ServiceEvent?.Invoke(this, new ServiceEventArgs(Event));
		}

		public void CloakNetworkStatusChangedRaised(CloakNetworkStatus CloakNetworkStatus)
		{
			Log.Information("Service raised CloakNetworkStatusChanged: {CloakNetworkStatus}", CloakNetworkStatus);
			CloakNetworkStatusChanged?.Invoke(this, new CloakNetworkStatusChangedArgs(CloakNetworkStatus));
		}

		public void NetworkConnectionsChangedRaised(ReadOnlyCollection<NetworkConnection> NetworkConnections)
		{
			// CollectionToString renders the collection only for the log; subscribers receive the
			// same collection reference.
			Log.Information("Service raised NetworkConnectionsChanged: {NetworkConnections}", NetworkConnections.CollectionToString());
			NetworkConnectionsChanged?.Invoke(this, new NetworkConnectionsChangedArgs(NetworkConnections));
		}

		public void CloakNetworksChangedRaised(ReadOnlyCollection<CloakNetwork> CloakNetworks)
		{
			Log.Information("Service raised CloakNetworksChange: {CloakNetworks}", CloakNetworks.CollectionToString());
			CloakNetworksChanged?.Invoke(this, new CloakNetworksChangedArgs(CloakNetworks));
		}

		public void NetworkTargetSelectionChangedRaised(string TargetID)
		{
			Log.Information("Service raised NetworkTargetSelectionChanged: {TargetID}", TargetID);
			NetworkTargetSelectionChanged?.Invoke(this, new NetworkTargetSelectionChangedArgs(TargetID));
		}

		/// <summary>
		/// Email and Password are captured by the lambda and sent only when the helper finds the
		/// channel open; neither is logged.
		/// </summary>
		public ServiceResult Login(string Email, string Password)
		{
			Log.Information($"Requesting login from service");
			return IPCCallHelper(() => { return ICloakIPCServiceProxy.Login(Email, Password); });
		}

		public ServiceResult Logout()
		{
			Log.Information($"Requesting logout from service");
			return IPCCallHelper(() => { return ICloakIPCServiceProxy.Logout(); });
		}

		public Either<ServiceResult, Preferences> GetPreferences()
		{
			Log.Information($"Requesting application settings from service");
			return IPCCallHelper(() => { return ICloakIPCServiceProxy.GetPreferences(); });
		}

		public ServiceResult UpdatePreferences(Preferences Settings)
		{
			Log.Information($"Updating application settings");
			return IPCCallHelper(() => { return ICloakIPCServiceProxy.UpdatePreferences(Settings); });
		}

		public Either<ServiceResult, AccountSettings> GetAccountSettings()
		{
			Log.Information($"Requesting account info from service");
			return IPCCallHelper(() => { return ICloakIPCServiceProxy.GetAccountSettings(); });
		}

		public ServiceResult UpdateAccountSettings(UpdatedAccountSettings Settings)
		{
			Log.Information($"Updating application settings");
			return IPCCallHelper(() => { return ICloakIPCServiceProxy.UpdateAccountSettings(Settings); });
		}

		public ServiceResult SecureConnection()
		{
			// An expired account, as recorded in the shared view model, is rejected locally
			// without any IPC call.
			if (ViewModels.ViewModelLocator.ServiceModel.IsAccountExpired)
			{
				return ServiceResult.AccountExpired;
			}
			Log.Information($"Requesting service to secure connection");
			return IPCCallHelper(() => { return ICloakIPCServiceProxy.SecureConnection(); });
		}

		public ServiceResult UnsecureConnection()
		{
			Log.Information($"Requesting service to un-secure connection");
			return IPCCallHelper(() => { return ICloakIPCServiceProxy.UnsecureConnection(); });
		}

		public ServiceResult SelectNetworkTarget(string TargetID)
		{
			Log.Information($"Requesting service to select an Encrypt.me network target");
			return IPCCallHelper(() => { return ICloakIPCServiceProxy.SelectNetworkTarget(TargetID); });
		}

		public ServiceResult SyncChanges()
		{
			Log.Information($"Requesting service to sync pending changes");
			return IPCCallHelper(() => { return ICloakIPCServiceProxy.SyncChanges(); });
		}

		public Either<ServiceResult, SupportTicket> GetNewSupportTicket()
		{
			Log.Information($"Requesting support ticket from service");
			return IPCCallHelper(() => { return ICloakIPCServiceProxy.GetNewSupportTicket(); });
		}

		public ServiceResult SubmitSupportTicket(Guid Key, string Topic, string Notes, bool SubmitLogs)
		{
			Log.Information($"Submitting support ticket to service");
			return IPCCallHelper(() => { return ICloakIPCServiceProxy.SubmitSupportTicket(Key, Topic, Notes, SubmitLogs); });
		}

		/// <summary>
		/// Unlike the other calls, Ping does not go through IPCCallHelper, so an exception from the
		/// proxy reaches the caller and no result is returned.
		/// </summary>
		public void Ping()
		{
			if (((IClientChannel)ICloakIPCServiceProxy)?.State == CommunicationState.Opened)
			{
				Log.Information($"Pinging service");
				ICloakIPCServiceProxy.Ping();
			}
			else
			{
				Log.Warning($"Ping - No active service connection");
			}
		}
	}
}
