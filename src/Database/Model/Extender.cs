/*
 * Entity of a known extender; the context stores its Id as given rather than generating it.
 */
using System.Collections.Generic;

namespace Database.Model
{
    public class Extender
    {
        public ulong Id { get; set; }
        public string Name { get; set; }
        public ICollection<Group> Groups { get; set; } = new HashSet<Group>();
    }
}
