using API.Interfaces;
using Newtonsoft.Json;

namespace API.Services.Payload
{
    /// <summary>
    /// Event for when a user is created.
    /// </summary>
    public class UserCreate : IMessagePayload
    {
        /// <summary>
        /// The user id that gets created
        /// </summary>
        public string UserId { get; set; }

        /// <summary>
        /// This property is ignored so it is not shown in the event object.
        /// </summary>
        [JsonIgnore]
        public string Event { get => "UserCreate"; }
    }
}
