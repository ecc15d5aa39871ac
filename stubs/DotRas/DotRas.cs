// Stand-in for the DotRas package over Windows RAS (Remote Access Service), a host part this
// machine lacks. The phone book is a DataContract XML file at the path given to Open; one VPN
// device; a dial resolves the entry's phone number with DNS and, when it resolves, adds a
// connection to a process-wide list and tells the watchers. Only the members the service calls.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace DotRas
{
    public enum RasDeviceType { Vpn }

    public enum RasVpnStrategy { IkeV2Only }

    public enum RasConnectionState { OpenPort, ConnectDevice, Authenticate, Connected }

    [DataContract]
    public class RasDevice
    {
        [DataMember] public string Name { get; private set; }
        [DataMember] public RasDeviceType DeviceType { get; private set; }

        public static IEnumerable<RasDevice> GetDevices() =>
            new[] { new RasDevice { Name = "WAN Miniport (IKEv2)", DeviceType = RasDeviceType.Vpn } };
    }

    [DataContract]
    public class RasNetworkProtocols
    {
        [DataMember] public bool IPv6 { get; set; } = true;
    }

    [DataContract]
    public class RasEntryOptions
    {
        [DataMember] public bool ShowDialingProgress { get; set; }
        [DataMember] public bool RequireEap { get; set; }
        [DataMember] public bool RequireMachineCertificates { get; set; }
        [DataMember] public bool SecureClientForMSNet { get; set; }
        [DataMember] public bool SecureFileAndPrint { get; set; }
        [DataMember] public bool SecureLocalFiles { get; set; }
        [DataMember] public bool UseTypicalSettings { get; set; }
        [DataMember] public bool ReconnectIfDropped { get; set; }
    }

    [DataContract]
    public class RasEntry
    {
        [DataMember] public Guid Id { get; private set; }
        [DataMember] public string Name { get; private set; }
        [DataMember] public string PhoneNumber { get; set; }
        [DataMember] public RasDevice Device { get; set; }
        /// <summary>
        /// This field, the options, RedialCount and the interface metrics are only stored in the
        /// file here: the dial never reads them, whereas RAS applies them to the connection.
        /// </summary>
        [DataMember] public int NetworkOutageTime { get; set; }
        [DataMember] public RasNetworkProtocols NetworkProtocols { get; private set; } = new RasNetworkProtocols();
        [DataMember] public RasEntryOptions Options { get; private set; } = new RasEntryOptions();
        [DataMember] public int RedialCount { get; set; }
        [DataMember] public int IPv4InterfaceMetric { get; set; }
        [DataMember] public int IPv6InterfaceMetric { get; set; }
        [DataMember] public bool DisableIKEv2Fragmentation { get; set; }

        // The phone book file the entry was added to or read from.
        internal string PhoneBookPath;

        // IKEv2 is the only strategy there is here.
        public static RasEntry CreateVpnEntry(string name, string serverAddress, RasVpnStrategy strategy, RasDevice device) =>
            new RasEntry { Id = Guid.NewGuid(), Name = name, PhoneNumber = serverAddress, Device = device };

        /// <summary>Writes the entry back to its phone book.</summary>
        public bool Update()
        {
            if (PhoneBookPath == null)
                throw new InvalidOperationException("The entry does not belong to a phone book.");
            lock (RasPhoneBook.FileLock)
            {
                List<RasEntry> entries = RasPhoneBook.Load(PhoneBookPath);
                int index = entries.FindIndex(x => x.Id == Id);
                if (index < 0)
                    throw new InvalidOperationException("The entry '" + Name + "' is not in the phone book.");
                entries[index] = this;
                RasPhoneBook.Save(PhoneBookPath, entries);
            }
            return true;
        }
    }

    public class RasEntryCollection : IEnumerable<RasEntry>
    {
        private readonly RasPhoneBook PhoneBook;
        internal List<RasEntry> Items = new List<RasEntry>();

        internal RasEntryCollection(RasPhoneBook phoneBook) { PhoneBook = phoneBook; }

        public void Add(RasEntry entry)
        {
            if (Items.Any(x => x.Name == entry.Name))
                throw new ArgumentException("An entry named '" + entry.Name + "' already exists.", nameof(entry));
            entry.PhoneBookPath = PhoneBook.Path;
            Items.Add(entry);
            PhoneBook.Write();
        }

        public bool Remove(string name)
        {
            if (Items.RemoveAll(x => x.Name == name) == 0)
                return false;
            PhoneBook.Write();
            return true;
        }

        public IEnumerator<RasEntry> GetEnumerator() => Items.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class RasPhoneBook : IDisposable
    {
        internal static readonly object FileLock = new object();
        private static readonly DataContractSerializer Serializer = new DataContractSerializer(typeof(List<RasEntry>));

        public RasPhoneBook() { Entries = new RasEntryCollection(this); }

        public string Path { get; private set; }

        public RasEntryCollection Entries { get; }

        /// <summary>Opens the phone book file at the path, creating it when missing.</summary>
        public void Open(string path)
        {
            Path = System.IO.Path.GetFullPath(path);
            lock (FileLock)
            {
                if (!File.Exists(Path))
                    Save(Path, new List<RasEntry>());
                Entries.Items = Load(Path);
            }
        }

        internal void Write()
        {
            lock (FileLock)
                Save(Path, Entries.Items);
        }

        internal static List<RasEntry> Load(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            {
                List<RasEntry> entries = (List<RasEntry>)Serializer.ReadObject(stream);
                entries.ForEach(x => x.PhoneBookPath = path);
                return entries;
            }
        }

        internal static void Save(string path, List<RasEntry> entries)
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            using (FileStream stream = File.Create(path))
                Serializer.WriteObject(stream, entries);
        }

        public void Dispose() { }
    }

    public class RasDialException : Exception
    {
        public RasDialException(int errorCode, string message, int extendedErrorCode = 0) : base(message)
        {
            ErrorCode = errorCode;
            ExtendedErrorCode = extendedErrorCode;
        }

        public int ErrorCode { get; }

        public int ExtendedErrorCode { get; }
    }

    public class RasConnection
    {
        private static readonly List<RasConnection> Active = new List<RasConnection>();

        internal RasConnection(Guid entryId, string entryName)
        {
            EntryId = entryId;
            EntryName = entryName;
        }

        public Guid EntryId { get; }

        public string EntryName { get; }

        /// <summary>
        /// Windows RAS lists every dialed connection on the machine. This stub lists only the
        /// connections that dials in this process opened.
        /// </summary>
        public static IEnumerable<RasConnection> GetActiveConnections()
        {
            lock (Active)
                return Active.ToList();
        }

        internal static RasConnection Open(RasEntry entry)
        {
            RasConnection connection;
            lock (Active)
            {
                connection = Active.FirstOrDefault(x => x.EntryId == entry.Id);
                if (connection != null)
                    return connection;
                connection = new RasConnection(entry.Id, entry.Name);
                Active.Add(connection);
            }
            RasConnectionWatcher.Raise(connection, true);
            return connection;
        }

        /// <summary>Ends the connection; watchers raise Disconnected.</summary>
        public Task HangUpAsync(int pollingInterval, bool closeAllReferences)
        {
            // pollingInterval and closeAllReferences are ignored here. DotRas uses them to poll
            // until the line is down and to drop every reference to the connection. Here a hang-up
            // only takes the connection off the list.
            return Task.Run(() =>
            {
                bool removed;
                lock (Active)
                    removed = Active.Remove(this);
                if (removed)
                    RasConnectionWatcher.Raise(this, false);
            });
        }
    }

    public class RasConnectionEventArgs : EventArgs
    {
        public RasConnectionEventArgs(RasConnection connection) { Connection = connection; }

        public RasConnection Connection { get; }
    }

    public class RasConnectionWatcher
    {
        private static readonly List<RasConnectionWatcher> Watchers = new List<RasConnectionWatcher>();

        public RasConnectionWatcher()
        {
            lock (Watchers)
                Watchers.Add(this);
        }

        public event EventHandler<RasConnectionEventArgs> Connected;

        public event EventHandler<RasConnectionEventArgs> Disconnected;

        public bool EnableRaisingEvents { get; set; }

        internal static void Raise(RasConnection connection, bool connected)
        {
            RasConnectionWatcher[] watchers;
            lock (Watchers)
                watchers = Watchers.Where(x => x.EnableRaisingEvents).ToArray();
            foreach (RasConnectionWatcher watcher in watchers)
                ThreadPool.QueueUserWorkItem(_ => (connected ? watcher.Connected : watcher.Disconnected)?.Invoke(watcher, new RasConnectionEventArgs(connection)));
        }
    }

    public class StateChangedEventArgs : EventArgs
    {
        internal StateChangedEventArgs(RasConnectionState state) { State = state; }

        public RasConnectionState State { get; }
    }

    public class DialCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal DialCompletedEventArgs(bool connected, Exception error, bool cancelled) : base(error, cancelled, null)
        {
            Connected = connected;
        }

        public bool Connected { get; }
    }

    public class RasDialer : IDisposable
    {
        private CancellationTokenSource Cancellation;

        public event EventHandler<StateChangedEventArgs> StateChanged;

        public event EventHandler<DialCompletedEventArgs> DialCompleted;

        public string EntryName { get; set; }

        public string PhoneBookPath { get; set; }

        public bool IsBusy => Cancellation != null;

        /// <summary>
        /// Starts dialing the entry on a thread-pool thread; DialCompleted reports the outcome.
        /// </summary>
        public void DialAsync()
        {
            CancellationTokenSource cancellation = new CancellationTokenSource();
            if (Interlocked.CompareExchange(ref Cancellation, cancellation, null) != null)
                throw new InvalidOperationException("The dialer is already dialing.");
            Task.Run(() =>
            {
                DialCompletedEventArgs result;
                try
                {
                    RasEntry entry;
                    using (RasPhoneBook phoneBook = new RasPhoneBook())
                    {
                        phoneBook.Open(PhoneBookPath);
                        entry = phoneBook.Entries.FirstOrDefault(x => x.Name == EntryName)
                            ?? throw new RasDialException(623, "The system could not find the phone book entry for this connection.");
                    }
                    Step(RasConnectionState.OpenPort, cancellation.Token);
                    Step(RasConnectionState.ConnectDevice, cancellation.Token);
                    Task<IPAddress[]> resolve = Task.Run(() => string.IsNullOrWhiteSpace(entry.PhoneNumber) ? new IPAddress[0] : Dns.GetHostAddresses(entry.PhoneNumber));
                    try
                    {
                        resolve.Wait(cancellation.Token);
                    }
                    catch (AggregateException)
                    {
                    }
                    if (resolve.IsFaulted || resolve.Result.Length == 0)
                        throw new RasDialException(868, "The remote connection was not made because the name of the remote access server did not resolve.");
                    // No credentials, certificates or EAP options are checked here, unlike a real
                    // IKEv2 dial, which can fail at authentication. This state is only reported.
                    Step(RasConnectionState.Authenticate, cancellation.Token);
                    RasConnection.Open(entry);
                    StateChanged?.Invoke(this, new StateChangedEventArgs(RasConnectionState.Connected));
                    result = new DialCompletedEventArgs(true, null, false);
                }
                catch (OperationCanceledException)
                {
                    result = new DialCompletedEventArgs(false, null, true);
                }
                catch (Exception ex)
                {
                    result = new DialCompletedEventArgs(false, ex, false);
                }
                Cancellation = null;
                DialCompleted?.Invoke(this, result);
            });
        }

        // Reports a state, then gives the far end a moment, as a real negotiation takes time.
        private void Step(RasConnectionState state, CancellationToken token)
        {
            StateChanged?.Invoke(this, new StateChangedEventArgs(state));
            Task.Delay(100, token).Wait(token);
        }

        /// <summary>Cancels a running dial; it completes with Cancelled.</summary>
        public void DialAsyncCancel() => Cancellation?.Cancel();

        public void Dispose() => DialAsyncCancel();
    }
}
