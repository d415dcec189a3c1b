using API.Interfaces;
using Newtonsoft.Json;

namespace API.Services.Payload
{
    /// <summary>
    /// Events when extenders receive messages from their controllers
    /// </summary>
    public class ExtenderMessageReceived : IMessagePayload
    {
        /// <summary>
        /// Id of the extender who sends the message to the api
        /// </summary>
        public string ExtenderId { get; set; }

        /// <summary>
        /// Message the extender sent to the api
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// This property is ignored so it is not shown in the event object.
        /// </summary>
        [JsonIgnore]
        public string Event { get => "ExtenderMessageReceived"; }
    }
}
