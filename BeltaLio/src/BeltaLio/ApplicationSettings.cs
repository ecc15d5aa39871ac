using System;
using System.Reflection;

using Serilog.Events;

using BeltaLio.Properties;

using Newtonsoft.Json;

namespace BeltaLio
{
    /// <summary>
    /// Read-only accessors over the generated settings and resources, plus fixed strings; none of
    /// the values change while the service runs.
    /// </summary>
    public static class ApplicationSettings
    {
        /// <summary>
        /// Get minimum logging level.
        /// </summary>
        public static LogEventLevel MinimumLoggingLevel
        {
            get
            {
                // Information is the fallback when the setting is empty or not an enum name.
                LogEventLevel level;
                if (!Enum.TryParse(BeltaLio.Properties.Settings.Default.MinimumLoggingLevel, out level))
                {
                    level = LogEventLevel.Information;
                }
                return level;
            }
        }

        /// <summary>
        /// Get named exclusive service lock name.
        /// </summary>
        public static string SyncLockName
        {
            // Joined with a dot, so base "X" and lock "Y" give "X.Y"; every process that shares
            // the lock must build the same string.
            get { return BeltaLio.Properties.Resources.NamedObjectBase + "." + BeltaLio.Properties.Resources.SyncLockName; }
        }

        /// <summary>
        /// Get version of Cloak API to use.
        /// </summary>
        public static string RalmevikAPIVersion
        {
            get { return BeltaLio.Properties.Resources.CloakAPIVersion; }
        }

        /// <summary>
        /// Get the platform the code is compiled for.
        /// </summary>
        public static string Platform { get; } = "windows";

        /// <summary>
        /// Get the version of the assembly.
        /// </summary>
        public static string AppVersion { get; } = System.Diagnostics.FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location).ProductVersion;

        /// <summary>
        /// Get user-facing string describing Cloak.
        /// </summary>
        public static string CloakDescription { get; } = "Cloak secures you on public Wi-Fi.";

        /// <summary>
        /// Get label displayed on tray icon when connected.
        /// </summary>
        public static string ConnectedMsg { get; } = "Connected";

    }
}
