/*
 * Exposes HTTP GET endpoints under the GetRequest route for authenticated callers. Each action
 * hands its query parameter to the injected IGetRequestService and returns that service's
 * IActionResult unchanged, so the service decides the status codes and bodies.
 */
using System;
using API.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace API.Controllers
{
    [Authorize]
    [Route("[controller]")]
    [ApiController]
    public class GetRequestController: ControllerBase
    {
        /// <summary>
        /// Supplied through the constructor by dependency injection; every action only forwards to
        /// it.
        /// </summary>
        private IGetRequestService _getRequestService;

        public GetRequestController(IGetRequestService getRequestService)
        {
            _getRequestService = getRequestService;
        }

        [HttpGet]
        public IActionResult GetRequest()
        {
            IActionResult iar = _getRequestService.GetRequest();
            return iar;
        }

        /// <summary>
        /// The id is bound from the query string as an unsigned 64-bit number. With
        /// [ApiController], a value such as ?id=-1 or ?id=abc fails binding and gets a 400 response
        /// before the service is called.
        /// </summary>
        [HttpGet("status")]
        public IActionResult GetRequestStatus([FromQuery] UInt64 id)
        {
            IActionResult iar = _getRequestService.GetRequestStatus(id);
            return iar;
        }

        [HttpGet("destination")]
        public IActionResult GetRequestDestination([FromQuery] string id)
        {
            IActionResult iar = _getRequestService.GetRequestDestination(id);
            return iar;
        }


        [HttpGet("get_request_mvc_setup")]
        public IActionResult GetRequestMVCSetup([FromQuery] string id)
        {
            IActionResult iar = _getRequestService.GetRequestMVCSetup(id);
            return iar;
        }

        [HttpGet("get_request_mgs_setup")]
        public IActionResult GetRequestMGSSetup([FromQuery] string id)
        {
            IActionResult iar = _getRequestService.GetRequestMGSSetup(id);
            return iar;
        }

        [HttpGet("get_request_Setting")]
        public IActionResult GetRequestSetting([FromQuery] string id)
        {
            IActionResult iar = _getRequestService.GetRequestSetting(id);
            return iar;

        }
    }
}
