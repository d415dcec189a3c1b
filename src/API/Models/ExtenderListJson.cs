using System.Collections.Generic;

namespace API.Models
{
    /// <summary>
    /// ExtenderListJson
    /// </summary>
    public class ExtenderListJson
    {
        /// <summary>
        /// Extender IDs
        /// </summary>
        public List<ulong> ExtenderIDs { get; set; }
    }
}
