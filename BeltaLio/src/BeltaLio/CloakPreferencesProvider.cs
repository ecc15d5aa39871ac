/*
 * Syncs preferences in both directions with the API, using a persisted journal of local edits.
 * During a local update, PropertyChanging events become Set records for single values and
 * Add/Remove records for each list item. These records are saved into Settings.Default, and the
 * host is then asked to sync. SyncTask sends the whole journal when it has records, logs each
 * per-operation result and clears it; otherwise it fetches the server's preferences. Both paths
 * apply the server's values as a remote update, authenticate with the device provider's DeviceID
 * and AuthToken, and unregister the device on an authorization failure.
 */
using Ralmevik.Shared;
using RalmevikAPIDataTypes;
using ValriVia;
using PropertyProviders;
using BeltaLio.Properties;
using Serilog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace BeltaLio
{
    public class CloakPreferencesProvider : PropertyProvider<CloakPreferences>
    {
        private static ILogger Log = Serilog.Log.ForContext<CloakPreferencesProvider>();

        public override CloakPreferences Properties { get; } = new CloakPreferences(
                            new AppSettingPropertyPersistenceProvider(Settings.Default));

        /// <summary>
        /// Read from Settings.Default on every access, so it always returns the journal that
        /// ChangeJournal reassigns there.
        /// </summary>
        private ChangeJournal Journal
        {
            get { return Settings.Default.ChangeJournal; }
        }

        [SettingsSerializeAs(SettingsSerializeAs.Xml)]
        public class ChangeJournalRecord
        {
            public enum ERecordType
            {
                Uninitialized,
                Set,
                Add,
                Remove
            }
            public ERecordType RecordType;
            public string SettingName;
            public Object Value;
            /// <summary>
            /// Timestamp from CloakAPIServiceClient.POSIXTime, shared by every record that a single
            /// change produces.
            /// </summary>
            public int Time;

            /// <summary>
            /// Maps record types to API operations: Set to set, Add to add, Remove to del;
            /// Uninitialized keeps the set default.
            /// </summary>
            public static implicit operator PreferencesOp(ChangeJournalRecord Record)
            {
                PreferencesOperation APIPrefOp = PreferencesOperation.@set;
                switch (Record.RecordType)
                {
                    case ERecordType.Set:
                        APIPrefOp = PreferencesOperation.@set;
                        break;
                    case ERecordType.Add:
                        APIPrefOp = PreferencesOperation.@add;
                        break;
                    case ERecordType.Remove:
                        APIPrefOp = PreferencesOperation.del;
                        break;
                }

                return new PreferencesOp()
                {
                    op = APIPrefOp,
                    identifier = Record.SettingName,
                    value = Record.Value,
                    time = Record.Time
                };
            }
        }

        [SettingsSerializeAs(SettingsSerializeAs.Xml)]
        public class ChangeJournal : IXmlSerializable
        {
            public int RecordCount { get { return Records.Count; } }
            private List<ChangeJournalRecord> Records = new List<ChangeJournalRecord>();

            /// <summary>
            /// Every change is written back to Settings.Default and saved at once, so pending
            /// records persist with the settings.
            /// </summary>
            public void AddRecord(ChangeJournalRecord Record)
            {
                Records.Add(Record);
                // Assigned again, because Mono saves only settings that were assigned
                Settings.Default.ChangeJournal = this;
                Settings.Default.Save();
            }

            public void RemoveRecord(ChangeJournalRecord Record)
            {
                Records.Remove(Record);
                Settings.Default.ChangeJournal = this;
                Settings.Default.Save();
            }

            public void Clear()
            {
                Records.Clear();
                Settings.Default.ChangeJournal = this;
                Settings.Default.Save();
            }

            /// <summary>
            /// Lazy: records are tested over the live list while the caller enumerates. The caller
            /// must finish enumerating, as FirstOrDefault does, before removing or adding, or the
            /// list enumerator throws.
            /// </summary>
            public IEnumerable<ChangeJournalRecord> Where(Func<ChangeJournalRecord, bool> Selector)
            {
                foreach (ChangeJournalRecord Record in Records)
                {
                    if (Selector(Record))
                    {
                        yield return Record;
                    }
                }
            }


            /// <summary>
            /// Builds a new list in journal order; SendPreferenceUpdates pairs the API's results
            /// with these operations by index.
            /// </summary>
            public List<PreferencesOp> JsonOperations { get
                {
                    return Records.Select((record) => { return (PreferencesOp)record; }).ToList();
                } }
            XmlSchema IXmlSerializable.GetSchema()
            {
                return null;
            }

            /// <summary>
            /// Reads past the opening ChangeJournal element, then deserializes the whole record
            /// list with an XmlSerializer for List&lt;ChangeJournalRecord&gt;, replacing the
            /// current list.
            /// </summary>
            void IXmlSerializable.ReadXml(XmlReader reader)
            {
                reader.ReadStartElement("ChangeJournal");
                {
                    var Serializer = new XmlSerializer(Records.GetType());
                    Records = (List<ChangeJournalRecord>)Serializer.Deserialize(reader);
                }
            }

            /// <summary>
            /// Writes the record list as one serialized List&lt;ChangeJournalRecord&gt; inside the
            /// wrapper element the serializer writes around it.
            /// </summary>
            void IXmlSerializable.WriteXml(XmlWriter writer)
            {
                {
                    var Serializer = new XmlSerializer(Records.GetType());
                    Serializer.Serialize(writer, Records);
                }
            }
        }

        public CloakPreferencesProvider(ISyncHost Host) : base(Host) { }

        public override void SyncTask()
        {
            CloakPreferencesProvider.Log.Information("Syncing preferences");

            // Pending local edits take priority: while the journal has records nothing is fetched,
            // so server-side changes arrive only in a send's response or on a later sync with an
            // empty journal.
            if (Journal.RecordCount > 0)
            {
                SendPreferenceUpdates();
            }
            else
            {
                GetPreferenceUpdates();
            }
        }

        private void SendPreferenceUpdates()
        {
            CloakPreferencesProvider.Log.Information("Sending preference updates");

            // Taken once, so the result loop below indexes the same operations that were sent.
            List<PreferencesOp> CloakAPIPreferencesOp = Journal.JsonOperations;

            CloakAPIServiceClient.UpdatePreferences(
                      CloakAPIPreferencesOp,
                      SettingsManager.Instance.CloakDeviceProvider.Properties.DeviceID,
                      SettingsManager.Instance.CloakDeviceProvider.Properties.AuthToken).Result
              .Match((WebServiceError WebServiceError) =>
              {
                  // Only an authorization failure unregisters; any other error leaves the journal
                  // intact, so the same operations are sent again on the next sync.
                  if (WebServiceError is WebServiceHttpError && ((WebServiceHttpError)WebServiceError).IsAuthorizationFailure)
                  {
                      CloakPreferencesProvider.Log.Warning("Device detected as unauthorized");
                      CloakDeviceProvider.UnregisterHelper(Host);
                  }
                  else
                  {
                      CloakPreferencesProvider.Log.Warning("Failed to sync preferences - will try again later");
                  }
              },
              (PreferencesResults Results) =>
              {
                  // Results are paired with operations by position. For example, results [ok,
                  // error] log the first operation at Information and the second at Error.
                  for (int i = 0; i < Results.results.Count(); i++)
                  {
                      EPreferenceOpResult Result = Results.results[i];
                      Serilog.Events.LogEventLevel LogLevel = Serilog.Events.LogEventLevel.Information;

                      switch (Result)
                      {
                          case EPreferenceOpResult.ok:
                          case EPreferenceOpResult.superceded:
                              LogLevel = Serilog.Events.LogEventLevel.Information;
                              break;
                          default:
                              LogLevel = Serilog.Events.LogEventLevel.Error;
                              break;
                      }
                      CloakPreferencesProvider.Log.Write(LogLevel, "Syncing of Preference {Identifier} was {Result}", CloakAPIPreferencesOp[i].identifier, Result);
                  }

                  // The journal is cleared after any successful response, even if some operations
                  // failed. The server's preferences are then applied as a Remote update, which is
                  // not journaled.
                  Journal.Clear();
                  UpdatePropertiesFrom(Results.prefs, UpdateSource.Remote);
              });
        }

        private void GetPreferenceUpdates()
        {
            CloakPreferencesProvider.Log.Information("Getting preference updates");

            CloakAPIServiceClient.GetPreferences(SettingsManager.Instance.CloakDeviceProvider.Properties.DeviceID,
                                                 SettingsManager.Instance.CloakDeviceProvider.Properties.AuthToken).Result
              .Match((WebServiceError WebServiceError) =>
              {
                  if (WebServiceError is WebServiceHttpError && ((WebServiceHttpError)WebServiceError).IsAuthorizationFailure)
                  {
                      CloakPreferencesProvider.Log.Warning("Device detected as unauthorized");
                      CloakDeviceProvider.UnregisterHelper(Host);
                  }
                  else
                  {
                      CloakPreferencesProvider.Log.Warning("Failed to retrieve preferences - will try again later");
                  }
              },
              (Preferences Result) =>
              {
                  UpdatePropertiesFrom(Result, UpdateSource.Remote);
              });
        }

        public override void Reset()
        {
            Properties.Reset();
            Journal.Clear();
        }
               
        /// <summary>
        /// The PropertyChanging handler is attached only for the duration of a Local update, so
        /// local edits are journaled while values arriving from the API are applied without
        /// records.
        /// </summary>
        public override void UpdatePropertiesFrom<P>(P TransferObject, UpdateSource UpdateSource)
        {            
            try
            {
                if (UpdateSource == UpdateSource.Local)
                {
                    Properties.PropertyChanging += PropertyChanging;
                }

                base.UpdatePropertiesFrom(TransferObject, UpdateSource);
            }
            finally
            {
                // Runs even if the base update throws: the handler is detached and the host is
                // asked to sync, so journaled edits go out.
                if (UpdateSource == UpdateSource.Local)
                {
                    Properties.PropertyChanging -= PropertyChanging;
                    Host.Sync();
                }
            }          
        }

        private void PropertyChanging(Object Sender, PropertyChangingEventArgs Arg)
        {            
            // Looks the property up by name on the sender's runtime type, and relies on the group
            // raising PropertyChangingEventExArgs to supply both the old and new values.
            PropertyInfo Property = Sender.GetType().GetProperty(Arg.PropertyName);
            PropertyGroup.PropertyChangingEventExArgs ExArgs = (PropertyGroup.PropertyChangingEventExArgs)Arg;

            BuildJournalRecord(Property, ExArgs.NewValue, ExArgs.PreviousValue);             
        }

        private void BuildJournalRecord (PropertyInfo Property, Object NewValue, Object PreviousValue)
        {
            // Compute a lowest granularity record possible to send to api.
            // For example, if a List is changed, don't record the entire list, only the items that were
            // added or removed.

            // Treat as Add operations the new ones present...
            // Add in another journal item for the old ones removed...

            int TimeStamp = CloakAPIServiceClient.POSIXTime;
            CloakAPIIdentifierAttribute Attribute = (CloakAPIIdentifierAttribute)
                    System.Attribute.GetCustomAttribute(Property, typeof(CloakAPIIdentifierAttribute));

            // Properties with no CloakAPIIdentifier, such as EnableLeakProtection, produce no
            // record.
            if (Attribute != null)
            {               
                if (NewValue is System.Collections.IList)
                {                                        
                    // Lists are compared as sets with Except, so order is ignored and duplicates
                    // collapse. For example, before [a, b] and now [b, c] gives one Add for c and
                    // one Remove for a, both with the same timestamp.
                    var Now = ((System.Collections.IList)NewValue).Cast<Object>();                                    
                    var Before = ((System.Collections.IList)PreviousValue).Cast<Object>();
                    var Added = Now.Except(Before);                    
                    var Removed = Before.Except(Now);
                                        
                    foreach (var Item in Added)
                    {                        
                        AddJournalRecord(ChangeJournalRecord.ERecordType.Add, Attribute.Name, Item, TimeStamp);
                    }

                    foreach (var item in Removed)
                    {
                        AddJournalRecord(ChangeJournalRecord.ERecordType.Remove, Attribute.Name, item, TimeStamp);
                    }
                } else
                {
                    // Any other value is recorded whole as a single Set.
                    AddJournalRecord(ChangeJournalRecord.ERecordType.Set, Attribute.Name, NewValue, TimeStamp);
                }
                
            }
        }

        /// <summary>
        /// Replaces the first earlier record that matches, then appends the new one, so the latest
        /// intent wins and moves to the end. For example, adding SSID x and then removing it before
        /// a sync leaves only Remove x.
        /// </summary>
        private void AddJournalRecord (ChangeJournalRecord.ERecordType Type, string Name, Object Value, int Time)
        {
            var NewRecord = new ChangeJournalRecord() { RecordType = Type, SettingName = Name, Value = Value, Time = Time};
            ChangeJournalRecord ExistingRecord = null;
            switch (Type)
            {
                case ChangeJournalRecord.ERecordType.Set:
                    // Matches on name alone, so a Set replaces an earlier record of any type for
                    // that setting.
                    ExistingRecord = Journal.Where((record) => { return record.SettingName == Name; }).FirstOrDefault();
                    break;
                case ChangeJournalRecord.ERecordType.Add:
                case ChangeJournalRecord.ERecordType.Remove:
                    // Matches name and value but not type, so a Remove replaces a pending Add of
                    // the same item.
                    ExistingRecord = Journal.Where((record) => { return record.SettingName == Name && record.Value.Equals(Value); }).FirstOrDefault();
                    break;
            }

            if (ExistingRecord != null)
            {
                // RemoveRecord and AddRecord each save the settings, so a replacement saves twice.
                Journal.RemoveRecord(ExistingRecord);
            }

            Journal.AddRecord(NewRecord);
        }
    }
}
