/*
 * Forwards authenticated POST requests to the set-request service, one action for each kind of
 * setting, and returns the service's IActionResult as is. Every action except "get" binds a
 * SetRequest from the JSON body and passes it on untouched. All validation and responses therefore
 * come from the service.
 */
using System.Text.Json;
using API.Interfaces;
using API.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace API.Controllers
{
    [Authorize]
    [Route("[controller]")]
    [ApiController]
    public class SetRequestController : ControllerBase
    {

        /// <summary>
        /// This is the only dependency. The controller keeps no state of its own between requests.
        /// </summary>
        private ISetRequestService _setRequestService;



        public SetRequestController(ISetRequestService setRequestService)
        {
            _setRequestService = setRequestService;
        }

        /// <summary>
        /// Despite the route name "get", this action accepts only POST and takes no input.
        /// </summary>
        [HttpPost("get")]
        public IActionResult SetRequest()
        {
            IActionResult result = _setRequestService.SetRequest();
            
            return result;
        }

        /// <summary>
        /// The [controller] token gives the route prefix SetRequest, so clients call paths such as
        /// SetRequest/set_request_destination exactly.
        /// </summary>
        [HttpPost("set_request_destination")]
        public IActionResult SetRequestDestination([FromBody] SetRequest setRequest)
        {
            IActionResult result = _setRequestService.SetRequestDestination(setRequest);

            return result;
        }

        [HttpPost("set_request_login")]
        public IActionResult SetRequestLogin([FromBody] SetRequest setRequest)
        {
            IActionResult result = _setRequestService.SetRequestLogin(setRequest);
            
            return result;
        }

        [HttpPost("set_request_share_list")]
        public IActionResult SetRequestShareList([FromBody] SetRequest setRequest)
        {
            IActionResult result = _setRequestService.SetRequestShareList(setRequest);

            return result;
        }

        [HttpPost("set_request_setting")]
        public IActionResult SetRequestSetting([FromBody] SetRequest setRequest)
        {
            IActionResult result = _setRequestService.SetRequestSetting(setRequest);
            
            
            return result;
        }

        [HttpPost("set_request_mvc_setup")]
        public IActionResult SetRequestMvcSetup([FromBody] SetRequest setRequest) 
        {
            IActionResult result = _setRequestService.SetRequestMvcSetup(setRequest);
            
            return result;
        }

        [HttpPost("set_request_mgs_setup")]
        public IActionResult SetRequestMgsSetup([FromBody] SetRequest setRequest)
        {
            IActionResult result = _setRequestService.SetRequestMgsSetup(setRequest);

            return result;
        }
    }
}
