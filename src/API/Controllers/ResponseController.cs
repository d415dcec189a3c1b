/*
 * Provides a single GET endpoint at the Response route whose result comes entirely from
 * IResponseService.Get. No [Authorize] attribute is applied to this class.
 */
using API.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace API.Controllers
{
    [Route("[controller]")]
    [ApiController]
    public class ResponseController : ControllerBase
    {
        private IResponseService _responseService;

        public ResponseController(IResponseService responseService)
        {
            _responseService = responseService;
        }

        [HttpGet]
        public IActionResult Get()
        {
            IActionResult iar = _responseService.Get();
            return iar;
        }
    }
}
