/*
 * Contract for authenticating a user, with the AutoMapper instance set from outside.
 */
using API.Models;
using AutoMapper;

namespace API.Interfaces
{
    public interface IUserService
    {
        IMapper Mapper { get; set; }
        AuthenticateResponse Authenticate(AuthenticateRequest authenticateRequest);
    }
}
