/*
 * Entity of a saved scenario owned by a user id, keyed by a string Id unlike the other entities;
 * the context makes each ScenarioConnection require its scenario.
 */
using System.Collections.Generic;

namespace Database.Model
{
    public class Scenario
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public long UserId { get; set; }
        public List<ScenarioConnection> Connections { get; set; } = new List<ScenarioConnection>();
    }

    /// <summary>
    /// A connection kept in a scenario
    /// </summary>
    public class ScenarioConnection
    {
        public ulong Id { get; set; }
        public ulong LocalExtenderId { get; set; }
        public ulong RemoteExtenderId { get; set; }
        public string Channels { get; set; }
        public bool ViewOnly { get; set; }
    }
}
