/*
 * Returns the inform requests collected by KvmProtocol through TakeAll, or 409 Conflict when the
 * advanced API mode is off; the mode is checked before anything is taken.
 */
using API.Interfaces;
using KVM.Protocol;
using Microsoft.AspNetCore.Mvc;

namespace API.Services
{
    /// <summary>
    /// What the extenders sent unasked (advanced mode)
    /// </summary>
    public class InformRequestService : IInformRequestService
    {
        public IActionResult Get()
        {
            if (!GlobalSettings.Current.APIAdvancedMode)
            {
                return new ConflictObjectResult("ApiAdvancedmode is disabled");
            }
            return new OkObjectResult(KvmProtocol.TakeAll(KvmProtocol.InformRequests));
        }
    }
}
