/*
 * Advanced-mode set requests: all but the parameterless SetRequest take the same flat SetRequest
 * model. Program registers SetRequestService per request.
 */
using API.Models;
using Microsoft.AspNetCore.Mvc;

namespace API.Interfaces
{
    public interface ISetRequestService
    {
        IActionResult SetRequest();
        IActionResult SetRequestDestination(SetRequest setRequest);
        IActionResult SetRequestLogin(SetRequest setRequest);
        IActionResult SetRequestShareList(SetRequest setRequest);
        IActionResult SetRequestSetting(SetRequest setRequest);
        IActionResult SetRequestMvcSetup(SetRequest setRequest);
        IActionResult SetRequestMgsSetup(SetRequest setRequest);
    }
}
