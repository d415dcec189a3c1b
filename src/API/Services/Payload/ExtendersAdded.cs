using API.Interfaces;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace API.Services.Payload
{
    /// <summary>
    /// Event when the API added a new extender.
    /// </summary>
    public class ExtendersAdded : IMessagePayload
    {
        /// <summary>
        /// List of extender ids that were added
        /// </summary>
        public List<string> ExtenderIds { get; set; }

        /// <summary>
        /// This property is ignored so it is not shown in the event object.
        /// </summary>
        [JsonIgnore]
        public string Event { get => "ExtendersAdded"; }
    }
}
