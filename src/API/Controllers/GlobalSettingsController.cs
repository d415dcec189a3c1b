/*
 * Serves the global settings endpoints for authenticated users. Reads, writes, interface listing
 * and the switch test all go through IGlobalSettingsService, and each POST to the root route also
 * pushes a GlobalSettings message to WebSocket clients.
 */
using API.Interfaces;
using API.Models;
using API.Services.Payload;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace API.Controllers
{
    [Authorize]
    [Route("[controller]")]
    [ApiController]
    public class GlobalSettingsController: KVMControllerBase
    {
        private IGlobalSettingsService _globalSettingsService;
        private IWebSocketService _webSocketService;

        public GlobalSettingsController(IGlobalSettingsService globalSettingsService, IWebSocketService webSocketService)
        {
            _globalSettingsService = globalSettingsService;
            _webSocketService = webSocketService;
        }

        [HttpGet]
        public IActionResult GetSettings()
        {
            IActionResult iar = _globalSettingsService.GetSettings();
            return iar;
        }

        [HttpPost]
        public IActionResult SetSettings([FromBody] GlobalSettingsAPI newSettings)
        {
            // The caller identity comes from GetUserOfRequest, inherited from KVMControllerBase,
            // and is passed along with the body.
            IActionResult iar = _globalSettingsService.SetSettings(newSettings, GetUserOfRequest());
            // Clients are notified after the service call whatever result it returned, because iar
            // is not inspected. The message is a new GlobalSettings instance, not newSettings.
            _webSocketService.InformClients(new GlobalSettings());
            return iar;
        }

        [HttpGet("interfaces")]
        public IActionResult GetInterfaces()
        {
            IActionResult iar = _globalSettingsService.GetInterfaces();
            return iar;
        }

        [HttpPost("switchTest")]
        public IActionResult SwitchTest()
        {
            IActionResult iar = _globalSettingsService.SwitchTest();
            return iar;
        }

    }
}
