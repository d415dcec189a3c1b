/*
 * Exposes one GET endpoint at the InformRequest route that returns whatever
 * IInformRequestService.Get produces. The class carries no [Authorize] attribute of its own.
 */
using API.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.VisualBasic;

namespace API.Controllers
{
    [Route("[controller]")]
    [ApiController]
    public class InformRequestController: ControllerBase
    {
        private IInformRequestService _informRequestService;

        public InformRequestController(IInformRequestService informRequestService)
        {
            _informRequestService = informRequestService;
        }

        [HttpGet]
        public IActionResult Get()
        {
            IActionResult iar = _informRequestService.Get();
            return iar;
        }
    }
}
