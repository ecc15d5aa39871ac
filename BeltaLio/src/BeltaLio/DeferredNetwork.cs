/*
 * Pairs a network identifier with a retry count; only the count can change after construction.
 */
namespace BeltaLio
{
    public class DeferredNetwork
    {
        public DeferredNetwork(string id, int counter)
        {
            Id = id;
            RetryCounter = counter;
        }

        public string Id { get; }
        public int RetryCounter { get; set; }
    }
}
