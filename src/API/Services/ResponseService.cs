using API.Interfaces;
using KVM.Protocol;
using Microsoft.AspNetCore.Mvc;

namespace API.Services
{
    /// <summary>
    /// Answers of the extenders to get requests (advanced mode)
    /// </summary>
    public class ResponseService : IResponseService
    {
        public IActionResult Get()
        {
            if (!GlobalSettings.Current.APIAdvancedMode)
            {
                return new ConflictObjectResult("ApiAdvancedmode is disabled");
            }
            return new OkObjectResult(KvmProtocol.TakeAll(KvmProtocol.Responses));
        }
    }
}
