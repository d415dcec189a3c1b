using API.Models.Users;
using System.ComponentModel.DataAnnotations;

namespace API.Models
{
    /// <summary>
    /// AuthenticateRequest
    /// </summary>
    public class AuthenticateRequest
    {
        /// <summary>
        /// Username
        /// </summary>
        [Required]
        public string Username { get; set; }
        /// <summary>
        /// Password
        /// </summary>
        [Required]
        public string Password { get; set; }
        /// <summary>
        /// Base number to prevent guessing Dictionary Passwords
        /// </summary>
        public int BaseNumber { get; set; }
        /// <summary>
        /// Api Key for aut without password
        /// </summary>
        public string ApiKey { get; set; }
    }

    /// <summary>
    /// AuthenticateResponse
    /// </summary>
    public class AuthenticateResponse
    {
        /// <summary>
        /// User ID
        /// </summary>
        public long Id { get; set; }
        /// <summary>
        /// User role
        /// </summary>
        public string UserRole { get; set; }
        /// <summary>
        /// Username
        /// </summary>
        public string Username { get; set; }
        /// <summary>
        ///Token
        /// </summary>
        public string Token { get; set; }

        /// <summary>
        /// Construct for AthenticateResponse
        /// </summary>
        /// <param name="user">User</param>
        /// <param name="token">Token</param>
        public AuthenticateResponse(User user, string token)
        {
            // Copies only the id, name and role from the user, so no other user data reaches the
            // response. The user must not be null, because its members are read without a check.
            Id = user.Id;
            Username = user.Username;
            UserRole = user.Role;
            // The token is stored exactly as passed, with no validation.
            Token = token;
        }
    }
}
