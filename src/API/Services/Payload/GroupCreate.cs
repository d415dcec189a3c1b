using API.Interfaces;
using Newtonsoft.Json;

namespace API.Services.Payload
{
    /// <summary>
    /// Event when a group was created.
    /// </summary>
    public class GroupCreate : IMessagePayload
    {
        /// <summary>
        /// The id of the group that was created
        /// </summary>
        public string GroupId { get; set; }

        /// <summary>
        /// This property is ignored so it is not shown in the event object.
        /// </summary>
        [JsonIgnore]
        public string Event { get => "GroupCreate"; }
    }
}
