using System;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Reflection;
using System.Security.Claims;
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
        private readonly IConfiguration _configuration;

        public UserService(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        public IMapper Mapper { get; set; }

        public AuthenticateResponse Authenticate(AuthenticateRequest authenticateRequest)
        {
            using (var context = new SwitchingManagerContext())
            {
                Database.Model.User user = context.Users.FirstOrDefault(x => x.Username == authenticateRequest.Username && x.Password == authenticateRequest.Password);
                if (user == null)
                {
                    _logger.Info($"Sign in of {authenticateRequest.Username} refused");
                    return null;
                }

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
                return new AuthenticateResponse(Mapper.Map<Models.Users.User>(user), token);
            }
        }

        /// <summary>
        /// The key the tokens are signed with, from the settings
        /// </summary>
        public static SymmetricSecurityKey SigningKey(IConfiguration configuration)
        {
            return new SymmetricSecurityKey(Encoding.UTF8.GetBytes(configuration["Jwt:Key"]));
        }
    }
}
