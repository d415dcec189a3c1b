using API.Interfaces;
using Newtonsoft.Json;

namespace API.Services.Payload
{
    /// <summary>
    /// Event for when a scenario was edited.
    /// </summary>
    public class ScenarioModified : IMessagePayload
    {
        /// <summary>
        /// The id of the scenario that was modified
        /// </summary>
        public string ScenarioId { get; set; }

        /// <summary>
        /// This property is ignored so it is not shown in the event object.
        /// </summary>
        [JsonIgnore]
        public string Event { get => "ScenarioModified"; }
    }
}
