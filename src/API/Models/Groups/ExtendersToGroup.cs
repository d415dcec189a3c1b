/*
 * Request body: extender ids for one group.
 */
using System.Collections.Generic;

namespace API.Models.Groups
{
    public class ExtendersToGroup
    {
        /// <summary>
        /// Starts empty, so an omitted list stays empty.
        /// </summary>
        public List<ulong> ExtenderIDs { get; set; } = new List<ulong>();
        public long GroupID { get; set; }
    }
}
