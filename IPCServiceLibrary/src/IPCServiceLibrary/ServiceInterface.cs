/*
 * Defines the duplex WCF contract between a client and the service: clients call ICloakIPCService
 * for login, preferences, account settings, connection control, sync and support tickets, and the
 * service pushes state changes back through ICloakIPCServiceCallback. Operations that hand back
 * data pair a ServiceResult with the payload in Either, while the others return only a
 * ServiceResult. RegisterClient returns a ConnectionStatus snapshot whose status, connection,
 * network and target fields have the same types the callbacks later deliver one at a time.
 */
using System;
using System.ServiceModel;
using System.Collections.ObjectModel;

using Ralmevik.Shared;

namespace IPCServiceLibrary
{
	/// <summary>
	/// SessionMode.Required makes the binding keep a session per client channel, which a duplex
	/// callback contract relies on to send pushes back to the right caller.
	/// </summary>
	[ServiceContract( SessionMode = SessionMode.Required, CallbackContract = typeof(ICloakIPCServiceCallback) )]
	public interface ICloakIPCService
	{
		[OperationContract]
		Either<ServiceResult, ConnectionStatus> RegisterClient();

		[OperationContract]
		[FaultContract(typeof(InvalidOperationException))]
		ServiceResult Login( String email, String password );

		[OperationContract]
		Either<ServiceResult, Boolean> IsLoggedIn();

		[OperationContract]
		[FaultContract(typeof(InvalidOperationException))]
		ServiceResult Logout();

		[OperationContract]
		[FaultContract(typeof(InvalidOperationException))]
		Either<ServiceResult, IPCServiceLibrary.Preferences> GetPreferences();

		[OperationContract]
		[FaultContract(typeof(InvalidOperationException))]
		ServiceResult UpdatePreferences( IPCServiceLibrary.Preferences Preferences );

		[OperationContract]
		[FaultContract(typeof(InvalidOperationException))]
		Either<ServiceResult, IPCServiceLibrary.AccountSettings> GetAccountSettings();

		[OperationContract]
		[FaultContract(typeof(InvalidOperationException))]
		[FaultContract(typeof(ArgumentException))]
		ServiceResult UpdateAccountSettings( IPCServiceLibrary.UpdatedAccountSettings AccountSettings );

		[OperationContract]
		[FaultContract(typeof(InvalidOperationException))]
		ServiceResult SecureConnection();

		[OperationContract]
		[FaultContract(typeof(InvalidOperationException))]
		ServiceResult UnsecureConnection();

		[OperationContract]
		[FaultContract(typeof(ArgumentException))]
		ServiceResult SelectNetworkTarget(String TargetID);

		[OperationContract]
		[FaultContract(typeof(InvalidOperationException))]
		ServiceResult SyncChanges();

		[OperationContract]
		[FaultContract(typeof(InvalidOperationException))]
		Either<ServiceResult, SupportTicket> GetNewSupportTicket();

		/// <summary>
		/// Key is the same kind of Guid that GetNewSupportTicket returns in SupportTicket.Key.
		/// </summary>
		[OperationContract]
		[FaultContract(typeof(InvalidOperationException))]
		ServiceResult SubmitSupportTicket(Guid Key, String Topic, String Notes, Boolean SubmitLogs);

		/// <summary>
		/// Ping is not one-way, so the caller waits for the service's reply.
		/// </summary>
		[OperationContract()]
		void Ping();
	}

	public interface ICloakIPCServiceCallback
	{
		/// <summary>
		/// One-way calls let the service push without waiting for the client, so an exception in a
		/// client handler is not reported back to the service.
		/// </summary>
		[OperationContract( IsOneWay = true )]
		void ServiceEventRaised( ServiceEvent Event );

		[OperationContract( IsOneWay = true )]
		void CloakNetworkStatusChangedRaised( CloakNetworkStatus CloakNetworkStatus );

		[OperationContract( IsOneWay = true )]
		void NetworkConnectionsChangedRaised( ReadOnlyCollection<NetworkConnection> NetworkConnections );

		[OperationContract( IsOneWay = true )]
		void CloakNetworksChangedRaised( ReadOnlyCollection<CloakNetwork> CloakNetworks );

		[OperationContract( IsOneWay = true )]
		void NetworkTargetSelectionChangedRaised( String TargetID );
	}

}
