using API.Interfaces;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace API.Services.Payload
{
    /// <summary>
    /// Event for when users are assigned to a group.
    /// </summary>
    public class GroupAssignUsers : IMessagePayload
    {
        /// <summary>
        /// The group id where users get added
        /// </summary>
        public string GroupId { get; set; }

        /// <summary>
        /// List of all user ids that were added
        /// </summary>
        public List<string> UserIds { get; set; }

        /// <summary>
        /// This property is ignored so it is not shown in the event object.
        /// </summary>
        [JsonIgnore]
        public string Event { get => "GroupAssignUsers"; }
    }
}
