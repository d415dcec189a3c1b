using System.Collections.Generic;
using Database.Model;

namespace API.Models
{
    /// <summary>
    /// Scenario: named set of connections
    /// </summary>
    public class JsonScenario
    {
        /// <summary>
        /// Held as text, matching the string id that apply and delete take.
        /// </summary>
        public string Id { get; set; }
        public string Name { get; set; }
        public List<ScenarioConnection> Connections { get; set; } = new List<ScenarioConnection>();
    }
}
