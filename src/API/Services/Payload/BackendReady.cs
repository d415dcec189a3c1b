using API.Interfaces;
using Newtonsoft.Json;

namespace API.Services.Payload
{
    /// <summary>
    /// This event is sent after the KVM API was connected to the KVM stack.
    /// At this point we can be sure the API and stack is ready to use.
    /// </summary>
    public class BackendReady : IMessagePayload
    {
        /// <summary>
        /// This property is ignored so it is not shown in the event object.
        /// </summary>
        [JsonIgnore]
        public string Event { get => "BackendReady"; }
    }
}
