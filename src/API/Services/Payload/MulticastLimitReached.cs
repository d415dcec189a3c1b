using API.Interfaces;
using Newtonsoft.Json;

namespace API.Services.Payload
{
    /// <summary>
    /// Event for when available number of multicast ip addresses is getting close
    /// </summary>
    public class MulticastLimitReached : IMessagePayload
    {
        /// <summary>
        /// The extender id that got the event
        /// </summary>
        public string ExtenderId { get; set; }

        /// <summary>
        /// Last multicast address of the extender as a number
        /// </summary>
        public uint MulticastAddress { get; set; }

        /// <summary>
        /// Number of free multicast addresses
        /// </summary>
        public long NumberOfFreeAddresses { get; set; }

        /// <summary>
        /// This property is ignored so it is not shown in the event object.
        /// </summary>
        [JsonIgnore]
        public string Event { get => "MulticastLimitReached"; }
    }
}
