using Ralmevik.Shared;
using System.Linq;

namespace PropertyProviders
{
    /// <summary>
    /// This interface defines a common protocol for providers that are
    /// used to update, synchronize, and manage properties between a
    /// host (typically a user session) and a provider (e.g. the
    /// settings. Each provider can have its own
    /// unique way of representing properties internally, but must
    /// provide a mechanism for converting to/from a <see cref="PropertyGroup"/>.
    /// </summary>
    public interface ISyncProvider
    {
        /// <summary>
        /// Generates all sync events between this object and the
        /// host.
        /// </summary>
        void SyncTask ();

        /// <summary>
        /// Restores this object to a previously set, persisted state.
        /// </summary>
        void Reset ();
    }

}
