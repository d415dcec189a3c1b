using API.Interfaces;
using Newtonsoft.Json;

namespace API.Services.Payload
{
    /// <summary>
    /// Event for when an extender info gets updated.
    /// </summary>
    public class ExtenderSettings : IMessagePayload
    {
        /// <summary>
        /// The id of the extender where the settings changed
        /// </summary>
        public string ExtenderId { get; set; }

        /// <summary>
        /// This property is ignored so it is not shown in the event object.
        /// </summary>
        [JsonIgnore]
        public string Event { get => "ExtenderSettings"; }
    }
}
