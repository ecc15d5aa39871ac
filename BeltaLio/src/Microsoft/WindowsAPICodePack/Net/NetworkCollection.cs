using System.Collections;
using System.Collections.Generic;

namespace Microsoft.WindowsAPICodePack.Net
{
    /// <summary>
    /// Represents a collection of network network interfaces.
    /// </summary>
    public class NetworkCollection : IEnumerable<Network>
    {
        IEnumerable networkEnumerable = null;

        /// <summary>
        /// Holds the enumerable as given; each enumeration walks it again.
        /// </summary>
        internal NetworkCollection(IEnumerable networkEnumerable)
        {
            this.networkEnumerable = networkEnumerable;
        }

        /// <summary>
        /// Gets an enumerator object.
        /// </summary>
        /// <returns><see cref="T:System.Collections.IEnumerator"/>Enumerator to iterate through the collection.</returns>
        public IEnumerator<Network> GetEnumerator()
        {
            // Lazy: a new Network wrapper is built per item on every pass, so two passes yield
            // distinct wrapper objects.
            foreach (INetwork wrappedNetwork in this.networkEnumerable)
            {
                yield return new Network(wrappedNetwork);
            }
        }

        #region IEnumerable Members

        /// <summary>
        /// Keep this loop in step with the generic one above.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator()
        {
            foreach (INetwork wrappedNetwork in this.networkEnumerable)
            {
                yield return new Network(wrappedNetwork);
            }
        }

        #endregion
    }
}
