using API.Interfaces;
using Newtonsoft.Json;

namespace API.Services.Payload
{
    /// <summary>
    /// Event when two extenders connect.
    /// </summary>
    public class ExtendersConnected : IMessagePayload
    {
        /// <summary>
        /// The extender that started the connection / that is connected to
        /// </summary>
        public string LocalExtenderId { get; set; }

        /// <summary>
        /// The extender that the connection leads to
        /// </summary>
        public string RemoteExtenderId { get; set; }

        /// <summary>
        /// This property is ignored so it is not shown in the event object.
        /// </summary>
        [JsonIgnore]
        public string Event { get => "ExtendersConnected"; }
    }
}
