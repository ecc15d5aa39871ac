/*
 * Keeps one shared object holding a connection message and a VPN-unreachable flag, and raises a
 * property change notification each time either value is set, so bound views refresh; message
 * changes are also logged.
 */
using System.Net.NetworkInformation;
using Serilog;

namespace BraroRex
{
    public class ConnectionMessageService: ObservableObject
    {
        private static Serilog.ILogger Log = Serilog.Log.ForContext<ConnectionMessageService>();
        static ConnectionMessageService _instance;

        /// <summary>
        /// Private, so Instance is the only way to obtain an object.
        /// </summary>
        private ConnectionMessageService() { }

        public static ConnectionMessageService Instance
        {
            get
            {
                if(_instance == null)
                {
                    // Created on the first read of Instance and returned unchanged afterwards.
                    _instance = new ConnectionMessageService();
                }
                return _instance;
            }
        }
        
        private string _ConnectionMessage;
        public string ConnectionMessage
        {
            get { return _ConnectionMessage; }
            set
            {
                _ConnectionMessage = value;
                Log.Information("NetworkStatusPopupViewModel.ConnectionMessage has changed to: {ConnectionMessage}", ConnectionMessage);
                // The string must match the property name exactly, or listeners will not see the
                // change.
                this.OnPropertyChanged("ConnectionMessage");
            }
        }

        private bool _ShowVPNUnreachableMessage = false;
        public bool ShowVPNUnreachableMessage
        {
            get { return _ShowVPNUnreachableMessage; }
            set
            {
                // Notification fires even when the value is unchanged.
                _ShowVPNUnreachableMessage = value;
                this.OnPropertyChanged("ShowVPNUnreachableMessage");
            }
        }

    }
}
