using API.Interfaces;
using Newtonsoft.Json;

namespace API.Services.Payload
{
    /// <summary>
    /// Event when the health status of an extender changed.
    /// </summary>
    public class ExtenderHealthStatusChanged : IMessagePayload
    {
        /// <summary>
        /// The id of the extender where the health status changed
        /// </summary>
        public string ExtenderId { get; set; }

        /// <summary>
        /// This property is ignored so it is not shown in the event object.
        /// </summary>
        [JsonIgnore]
        public string Event { get => "ExtenderHealthStatusChanged"; }
    }
}
