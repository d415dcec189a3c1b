using API.Interfaces;
using Newtonsoft.Json;

namespace API.Services.Payload
{
    /// <summary>
    /// Event for when a group is remove.
    /// </summary>
    public class GroupRemove : IMessagePayload
    {
        /// <summary>
        /// The group id that gets removed
        /// </summary>
        public string GroupId { get; set; }

        /// <summary>
        /// This property is ignored so it is not shown in the event object.
        /// </summary>
        [JsonIgnore]
        public string Event { get => "GroupRemove"; }
    }
}
