/*
 * Contract for sending get requests to single extenders; the status request takes a numeric id,
 * the others a string id.
 */
using Microsoft.AspNetCore.Mvc;

namespace API.Interfaces
{
    public interface IGetRequestService
    {
        IActionResult GetRequest();
        IActionResult GetRequestStatus(ulong id);
        IActionResult GetRequestDestination(string id);
        IActionResult GetRequestMVCSetup(string id);
        IActionResult GetRequestMGSSetup(string id);
        IActionResult GetRequestSetting(string id);
    }
}
