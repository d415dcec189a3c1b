using System;

namespace Database.Model
{
    /// <summary>
    /// Membership of an extender in a multi-head or split-head group
    /// </summary>
    public class ExtenderIndex
    {
        public ulong Id { get; set; }
        public ulong ExtenderId { get; set; }
        public int Index { get; set; }
        public Guid GroupGuid { get; set; }
        public string GroupName { get; set; }
        public string GroupType { get; set; }
        public int Alignment { get; set; }
        public bool SplitHead { get; set; }
    }
}
