using Ralmevik.Shared;
using System;

namespace PropertyProviders
{
    /// <summary>
    /// An interface that defines a common API for all possible synchronization
    /// hosts. Specific implementations are free to be created to suit a specific need.
    /// </summary>
    public interface ISyncHost
    {
        /// <summary>
        /// An API method to trigger a synchronization type operation for the
        /// Cloak media engine.
        /// </summary>
        void Sync();

        /// <summary>
        /// An API method to restore all providers back to their initial
        /// states, discarding any changes not already persisted.
        /// </summary>
        void Reset();

        /// <summary>
        /// Updates all properties of a given <see cref="PropertyGroup"/>
        /// object <typeparamref name="P"/> with the corresponding
        /// properties in <paramref name="TransferObject"/>.
        /// </summary>
        /// <typeparam name="P">Type of PropertyGroup object that is to be updated.</typeparam>
        /// <param name="TransferObject">Object containing properties corresponding to
        /// the given <typeparamref name="P"/> properties.</param>
        void UpdatePropertyGroup<P> (object TransferObject) where P : PropertyGroup;
    }

}
