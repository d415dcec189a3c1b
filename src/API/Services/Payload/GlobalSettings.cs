using API.Interfaces;
using Newtonsoft.Json;

namespace API.Services.Payload
{
    /// <summary>
    /// Events for global settings updated.
    /// </summary>
    public class GlobalSettings : IMessagePayload
    {
        /// <summary>
        /// This property is ignored so it is not shown in the event object.
        /// </summary>
        [JsonIgnore]
        public string Event { get => "GlobalSettings"; }
    }
}
