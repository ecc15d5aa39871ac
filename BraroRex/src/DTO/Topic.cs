/*
 * Plain data holder pairing a topic's identifier with its description.
 */
namespace BraroRex.DTO
{
    public class Topic
    {

        public string ID { get; set; }

        public string Description { get; set; }
    }
}
