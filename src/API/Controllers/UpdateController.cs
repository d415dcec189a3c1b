/*
 * Accepts uploaded update files and activation requests for a target given by id, and reports
 * update status for a list of extender ids. Each call is forwarded to the update service, with the
 * caller from GetUserOfRequest for the sending and activating actions. The constructor gives the
 * service the web host environment before any action runs.
 */
using API.Helpers;
using API.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;

namespace API.Controllers
{
    [Authorize]
    [Route("[controller]")]
    [ApiController]
    public class UpdateController : KVMControllerBase
    {
        private IUpdateService _updateService;

        public UpdateController(IWebHostEnvironment webHostEnvironment, IUpdateService updateService)
        {
            _updateService = updateService;
            // The hosting environment is handed to the service in the constructor, so it is set
            // before any upload call.
            _updateService.WebHostEnvironment = webHostEnvironment;
        }

        /// <summary>
        /// Both the files and the id come from form fields, so clients must post multipart form
        /// data rather than JSON.
        /// </summary>
        [HttpPost("sendandactivateupdate")]
        public IActionResult SendAndActivateUpdate([FromForm] FileUploadApi files, [FromForm] string id)
        {
            IActionResult result = _updateService.SendAndActivateUpdate(files, id, GetUserOfRequest());
            
            return result;
        }

        [HttpPost("sendupdate")]
        public IActionResult SendUpdate([FromForm] FileUploadApi files, [FromForm] string id)
        {
            IActionResult result = _updateService.SendUpdate(files, id, GetUserOfRequest());

            return result;
        }

        [HttpPost("activateupdate")]
        public IActionResult ActivateUpdate([FromForm] string id)
        {
            IActionResult result = _updateService.ActivateUpdate(id, GetUserOfRequest());

            return result;
        }

        /// <summary>
        /// The body must be a JSON array of strings, for example ["1","2"]. No caller identity is
        /// passed for status queries.
        /// </summary>
        [HttpPost("status")]
        public IActionResult Status([FromBody] string[] extenderIds)
        {
            IActionResult result = _updateService.Status(extenderIds);
            
            return result;
        }
    }
}
