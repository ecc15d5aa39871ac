using Ralmevik.Shared;
using Serilog;
using System.Configuration;
using System.Linq;

namespace PropertyProviders
{
    /// <summary>
    /// This class is a Property Persistence providers to interact with the application settings 
    /// in a Cloak Windows client for a given call session. This provider is used to persist
    /// any kind of equipment specific values that cannot be stored in the configuration file.
    /// </summary>
    public class AppSettingPropertyPersistenceProvider : IPropertyPersistenceProvider
    {
        /// <summary>
        /// Owned by the caller; this provider only reads, writes and saves through it.
        /// </summary>
        private ApplicationSettingsBase Settings;

        /// <summary>
        ///  Constructs a property providers that uses the Application Settings mechanism 
        ///  to persist types that are not represensted in the configuration file (invalid types).
        /// </summary>
        /// <param name="Settings"></param>
        public AppSettingPropertyPersistenceProvider(ApplicationSettingsBase Settings)
        {
            this.Settings = Settings;
        }

        /// <summary>
        /// Gets the setting specified by <paramref name="PropertyName"/> from the 
        /// application settings. Only to be used for invalid-types since retriving 
        /// a valid type persisted in the configuration from here will have no effect.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="PropertyName"></param>
        /// <returns></returns>
        public T GetValue<T> (string PropertyName)
        {
            // The cast throws if the stored value is not a T, and a name with no matching setting
            // is not caught here.
            return (T)Settings[PropertyName];
        }

        /// <summary>
        /// Sets the specified property in the Application Settings and saves 
        /// the settings to disk. Only to be used for invalid-types.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="PropertyName"></param>
        /// <param name="Value"></param>
        public void SetValue<T> (string PropertyName, T Value)
        {
            // Assigning and saving are one step here, so every call writes the whole settings
            // store to disk; batching many values means many saves.
            Settings[PropertyName] = Value;
            // Without Save the value would last only for this process and be lost on restart.
            Settings.Save();
        }
    }

}
