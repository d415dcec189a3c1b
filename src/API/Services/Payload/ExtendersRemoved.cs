using API.Interfaces;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace API.Services.Payload
{
    /// <summary>
    /// Events for then the API removes extenders.
    /// </summary>
    public class ExtendersRemoved : IMessagePayload
    {
        /// <summary>
        /// List of ids of all removed extenders
        /// </summary>
        public List<string> ExtenderIds { get; set; }

        /// <summary>
        /// This property is ignored so it is not shown in the event object.
        /// </summary>
        [JsonIgnore]
        public string Event { get => "ExtendersRemoved"; }
    }
}
