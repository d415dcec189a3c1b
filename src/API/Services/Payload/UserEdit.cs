using API.Interfaces;
using Newtonsoft.Json;

namespace API.Services.Payload
{
    /// <summary>
    /// Event when a user is edited.
    /// </summary>
    public class UserEdit : IMessagePayload
    {
        /// <summary>
        /// The user id that got edited
        /// </summary>
        public string UserId { get; set; }

        /// <summary>
        /// This property is ignored so it is not shown in the event object.
        /// </summary>
        [JsonIgnore]
        public string Event { get => "UserEdit"; }
    }
}
