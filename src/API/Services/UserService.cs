/*
 * Signs users in against the Users table of SwitchingManagerContext and issues an HMAC-SHA256
 * signed JWT carrying the user id and role. Passwords are stored as PBKDF2 strings: Authenticate
 * checks with VerifyPassword and turns a stored plain password into the hashed form on a
 * successful sign-in before it builds the token. SigningKey and HashPassword are also used by
 * Program, for token validation and for the seeded admin, so both sides read the same Jwt:Key.
 */
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Reflection;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using API.Interfaces;
using API.Models;
using AutoMapper;
using Database;
using log4net;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.Tokens;

namespace API.Services
{
    /// <summary>
    /// Signs users in with a JWT
    /// </summary>
    public class UserService : IUserService
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Marks a hashed value, stored as PBKDF2$salt$hash with both parts in Base64; a stored
        /// value without it counts as plain text.
        /// </summary>
        private const string HashPrefix = "PBKDF2$";
        private readonly IConfiguration _configuration;

        public UserService(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        public IMapper Mapper { get; set; }

        /// <summary>
        /// Returns null both for an unknown user and for a wrong password, with the same log line
        /// for each.
        /// </summary>
        public AuthenticateResponse Authenticate(AuthenticateRequest authenticateRequest)
        {
            using (var context = new SwitchingManagerContext())
            {
                Database.Model.User user = context.Users.FirstOrDefault(x => x.Username == authenticateRequest.Username);
                if (user == null || !VerifyPassword(user.Password, authenticateRequest.Password))
                {
                    _logger.Info($"Sign in of {authenticateRequest.Username} refused");
                    return null;
                }
                // Runs only after the plain password was verified, so the value being hashed is
                // the one the user just gave.
                if (!user.Password.StartsWith(HashPrefix))
                {
                    // a password stored before passwords were hashed is kept hashed from now on
                    user.Password = HashPassword(authenticateRequest.Password);
                    context.SaveChanges();
                }

                // The token carries the user id and the Role string, and expires after Jwt:Hours
                // hours; for example 8 gives a token valid 8 hours from now.
                var descriptor = new SecurityTokenDescriptor
                {
                    Subject = new ClaimsIdentity(new[]
                    {
                        new Claim(ClaimTypes.NameIdentifier, user.Id.ToString()),
                        new Claim(ClaimTypes.Role, user.Role)
                    }),
                    Expires = DateTime.UtcNow.AddHours(_configuration.GetValue<double>("Jwt:Hours")),
                    SigningCredentials = new SigningCredentials(SigningKey(_configuration), SecurityAlgorithms.HmacSha256Signature)
                };
                var handler = new JwtSecurityTokenHandler();
                string token = handler.WriteToken(handler.CreateToken(descriptor));
                _logger.Info($"User {user.Username} signed in");
                // Mapper must be set before the call, since it maps the database user to the API
                // model.
                return new AuthenticateResponse(Mapper.Map<Models.Users.User>(user), token);
            }
        }

        /// <summary>
        /// The form a password is stored in: PBKDF2 of it with a random salt; no password stays null
        /// </summary>
        public static string HashPassword(string password)
        {
            if (password == null)
            {
                return null;
            }
            // A fresh 16-byte salt makes two hashes of the same password differ.
            byte[] salt = RandomNumberGenerator.GetBytes(16);
            return HashPrefix + Convert.ToBase64String(salt) + "$" + Convert.ToBase64String(Pbkdf2(password, salt));
        }

        /// <summary>
        /// Whether the password is the stored one; a password stored before passwords were hashed is compared as it is
        /// </summary>
        public static bool VerifyPassword(string storedPassword, string password)
        {
            if (storedPassword == null || !storedPassword.StartsWith(HashPrefix))
            {
                return storedPassword == password;
            }
            // Example: PBKDF2$abc$def splits into the salt abc and the hash def.
            string[] parts = storedPassword.Substring(HashPrefix.Length).Split('$');
            // Compares in time that does not depend on where the bytes differ.
            return CryptographicOperations.FixedTimeEquals(Pbkdf2(password, Convert.FromBase64String(parts[0])), Convert.FromBase64String(parts[1]));
        }

        private static byte[] Pbkdf2(string password, byte[] salt)
        {
            // 100000 iterations of SHA-512 giving 32 bytes; changing any of these makes every
            // stored hash fail to verify.
            return Rfc2898DeriveBytes.Pbkdf2(password, salt, 100000, HashAlgorithmName.SHA512, 32);
        }

        /// <summary>
        /// The key the tokens are signed with, from the settings
        /// </summary>
        public static SymmetricSecurityKey SigningKey(IConfiguration configuration)
        {
            // The UTF-8 bytes of Jwt:Key serve both for signing and, in Program, for validating
            // tokens.
            return new SymmetricSecurityKey(Encoding.UTF8.GetBytes(configuration["Jwt:Key"]));
        }
    }
}
