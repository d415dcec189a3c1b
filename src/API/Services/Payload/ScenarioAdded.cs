using API.Interfaces;
using Newtonsoft.Json;

namespace API.Services.Payload
{
    /// <summary>
    /// Event for when a scenario was added.
    /// </summary>
    public class ScenarioAdded : IMessagePayload
    {
        /// <summary>
        /// The id of the scenario that was added
        /// </summary>
        public string ScenarioId { get; set; }

        /// <summary>
        /// This property is ignored so it is not shown in the event object.
        /// </summary>
        [JsonIgnore]
        public string Event { get => "ScenarioAdded"; }
    }
}
