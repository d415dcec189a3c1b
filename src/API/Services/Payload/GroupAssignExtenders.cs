using API.Interfaces;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace API.Services.Payload
{
    /// <summary>
    /// Event when extenders are assigned to a group.
    /// </summary>
    public class GroupAssignExtenders : IMessagePayload
    {
        /// <summary>
        /// The id of the group that gets extenders added
        /// </summary>
        public string GroupId { get; set; }

        /// <summary>
        /// List of ids of all extenders that were assigned
        /// </summary>
        public List<string> ExtenderIds { get; set; }

        /// <summary>
        /// This property is ignored so it is not shown in the event object.
        /// </summary>
        [JsonIgnore]
        public string Event { get => "GroupAssignExtenders"; }
    }
}
