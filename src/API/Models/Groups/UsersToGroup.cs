/*
 * Request body: user ids for one group.
 */
using System.Collections.Generic;

namespace API.Models.Groups
{
    public class UsersToGroup
    {
        /// <summary>
        /// Starts empty, so an omitted list stays empty.
        /// </summary>
        public List<long> UserIDs { get; set; } = new List<long>();
        public long GroupID { get; set; }
    }
}
