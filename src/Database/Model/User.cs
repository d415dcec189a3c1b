/*
 * Entity of a login user; Role holds a RoleType name as text, which the import check of the
 * database counts on.
 */
using System.Collections.Generic;

namespace Database.Model
{
    public class User
    {
        public ulong Id { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string Role { get; set; }
        public ICollection<Group> Groups { get; set; } = new HashSet<Group>();
    }
}
