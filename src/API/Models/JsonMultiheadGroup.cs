using System.Collections.Generic;

namespace API.Models
{
    /// <summary>
    /// Multi-head or split-head group as the client sends and gets it
    /// </summary>
    public class JsonMultiheadGroup
    {
        /// <summary>
        /// Guid of the group, empty for a new group
        /// </summary>
        public string id { get; set; }
        /// <summary>
        /// Display name of the group, as sent and returned.
        /// </summary>
        public string name { get; set; }
        /// <summary>
        /// ControlHub or VideoHub
        /// </summary>
        public string type { get; set; }
        /// <summary>
        /// Alignment of the monitors, 2 is quad view
        /// </summary>
        public int alignment { get; set; }
        /// <summary>
        /// Starts empty, so a group sent without this field has no extenders rather than null.
        /// </summary>
        public List<string> extenders { get; set; } = new List<string>();
    }
}
