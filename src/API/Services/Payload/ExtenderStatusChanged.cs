using API.Interfaces;
using Newtonsoft.Json;

namespace API.Services.Payload
{
    /// <summary>
    /// Event for when the active status of an extender changed.
    /// </summary>
    public class ExtenderStatusChanged : IMessagePayload
    {
        /// <summary>
        /// The id of the extender where the status changed
        /// </summary>
        public string ExtenderId { get; set; }

        /// <summary>
        /// This property is ignored so it is not shown in the event object.
        /// </summary>
        [JsonIgnore]
        public string Event { get => "ExtenderStatusChanged"; }
    }
}
