/*
 * Service contract; Program registers InformRequestService for it per request.
 */
using Microsoft.AspNetCore.Mvc;

namespace API.Interfaces
{
    public interface IInformRequestService
    {
        IActionResult Get();
    }
}
