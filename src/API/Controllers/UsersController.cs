/*
 * Answers sign-in requests and hands out random numbers. Neither action has an Authorize attribute
 * here, so both can be called before the caller is authenticated.
 */
using System.Security.Cryptography;
using API.Interfaces;
using API.Models;
using Database.Repositories;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace API.Controllers
{
    [ApiController]
    [Route("[controller]")]
    public class UsersController : ControllerBase
    {
        private IUserService _userService;

        public UsersController(IUserService userService, AutoMapper.IMapper mapper)
        {
            _userService = userService;
            _userService.Mapper = mapper;
        }

        [HttpPost("authenticate")]
        public IActionResult Authenticate([FromBody] AuthenticateRequest authenticateRequest)
        {
            AuthenticateResponse response = _userService.Authenticate(authenticateRequest);

            // A null response from the service becomes 401 with no body.
            if (response == null)
            {
                return new UnauthorizedResult();
            }
            return new OkObjectResult(response);
        }

        [HttpGet("getAuthenticationNumber")]
        public IActionResult GetAuthenticationNumber()
        {
            // Uses the cryptographic generator. The upper bound is exclusive, so results range
            // from 100 to 999999, and the number is not stored by this action.
            int number = RandomNumberGenerator.GetInt32(100, 1000000);

            return new OkObjectResult(number);
        }
    }
}
