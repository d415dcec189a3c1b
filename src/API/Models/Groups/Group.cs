/*
 * Group with member users and allowed extenders.
 */
using System.Collections.Generic;

namespace API.Models.Groups
{
    public class Group
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public bool ViewOnly { get; set; }
        /// <summary>
        /// Both id lists start empty; user ids are long, extender ids ulong.
        /// </summary>
        public List<long> UserIDs { get; set; } = new List<long>();
        public List<ulong> ExtenderIDs { get; set; } = new List<ulong>();
    }
}
