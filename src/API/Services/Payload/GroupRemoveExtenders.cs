using API.Interfaces;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace API.Services.Payload
{
    /// <summary>
    /// Event when extenders are removed from a group.
    /// </summary>
    public class GroupRemoveExtenders : IMessagePayload
    {
        /// <summary>
        /// The group id where the extenders get removed
        /// </summary>
        public string GroupId { get; set; }

        /// <summary>
        /// List of extender ids that were removed from the group
        /// </summary>
        public List<string> ExtenderIds { get; set; }

        /// <summary>
        /// This property is ignored so it is not shown in the event object.
        /// </summary>
        [JsonIgnore]
        public string Event { get => "GroupRemoveExtenders"; }
    }
}
