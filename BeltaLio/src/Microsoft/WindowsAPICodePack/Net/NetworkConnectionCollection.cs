/*
 * Exposes a non-generic sequence as typed NetworkConnection values, lazily wrapping each
 * INetworkConnection item in a new NetworkConnection on every pass.
 */
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.WindowsAPICodePack.Net
{
    /// <summary>
    /// Represents a collection of network connections.
    /// </summary>
    public class NetworkConnectionCollection : IEnumerable<NetworkConnection>
    {
        IEnumerable networkConnectionEnumerable = null;

        internal NetworkConnectionCollection(IEnumerable networkConnectionEnumerable)
        {
            this.networkConnectionEnumerable = networkConnectionEnumerable;
        }

        #region IEnumerable Members

        /// <summary>
        /// Gets an enumerator object.
        /// </summary>
        /// <returns><see cref="T:System.Collections.IEnumerator"/>Enumerator to iterate through the collection.</returns>
        public IEnumerator<NetworkConnection> GetEnumerator()
        {
            // The foreach cast throws InvalidCastException if an item is not an
            // INetworkConnection; each pass creates fresh wrappers, so two passes yield distinct
            // instances.
            foreach (INetworkConnection wrappedNetworkConnection in this.networkConnectionEnumerable)
            {
                yield return new NetworkConnection(wrappedNetworkConnection);
            }
        }

        /// <summary>
        /// Repeats the same wrapping so non-generic callers see the same typed objects.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator()
        {
            foreach (INetworkConnection wrappedNetworkConnection in this.networkConnectionEnumerable)
            {
                yield return new NetworkConnection(wrappedNetworkConnection);
            }
        }

        #endregion
    }
}
