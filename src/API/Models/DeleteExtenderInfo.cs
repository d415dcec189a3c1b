using System.Collections.Generic;

namespace API.Models
{
    /// <summary>
    /// Info about deleting specific extender
    /// </summary>
    public class DeleteExtenderInfoJson
    {

        /// <summary>
        /// Id of extender to remove
        /// </summary>
        public ulong ExtenderID { get; set; }

        /// <summary>
        /// List of group names which extender belongs to
        /// </summary>
        public List<string> GroupNamesList { get; set; } = new List<string>();
        /// <summary>
        /// Name of setup - existing only if grouped into multihead group
        /// </summary>
        public string MultiheadGroupName { get; set; }

        /// <summary>
        /// Name of setup - existing only if grouped into Mgs group
        /// </summary>
        public string MgsGroupName { get; set; }
    }
}
