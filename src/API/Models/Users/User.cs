namespace API.Models.Users
{
    /// <summary>
    /// Bound from the body by createuser and editUser. editUser needs an Id that already exists.
    /// </summary>
    public class User
    {
        public long Id { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        /// <summary>
        /// Name of a Database.RoleType
        /// </summary>
        public string Role { get; set; }
    }
}
