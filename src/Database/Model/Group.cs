/*
 * Entity of a user group, linked many-to-many to users and extenders through the context's model
 * setup.
 */
using System.Collections.Generic;

namespace Database.Model
{
    public class Group
    {
        public ulong Id { get; set; }
        public string Name { get; set; }
        public bool ViewOnly { get; set; }
        public ICollection<User> Users { get; set; } = new HashSet<User>();
        public ICollection<Extender> Extenders { get; set; } = new HashSet<Extender>();
    }
}
