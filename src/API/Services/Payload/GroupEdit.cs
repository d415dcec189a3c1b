using API.Interfaces;
using Newtonsoft.Json;

namespace API.Services.Payload
{
    /// <summary>
    /// Event for when a group was edited.
    /// </summary>
    public class GroupEdit : IMessagePayload
    {
        /// <summary>
        /// The group id that was edited
        /// </summary>
        public string GroupId { get; set; }

        /// <summary>
        /// This property is ignored so it is not shown in the event object.
        /// </summary>
        [JsonIgnore]
        public string Event { get => "GroupEdit"; }
    }
}
