/*
 * Exposes extender management over HTTP to authenticated callers. Each action binds its query or
 * body input, hands it to the injected extender service and returns that service's result
 * unchanged, so status codes and payloads are decided there. Several actions that change data,
 * such as group changes, reboots and deletions, also pass the caller's username, which the base
 * class resolves from the identity claim. A settings change additionally pushes a notification
 * through the WebSocket service after the service call.
 */
using System;
using System.Collections.Generic;
using System.Security.Claims;
using System.Text.Json;
using API.Helpers;
using API.Interfaces;
using API.Models;
using API.Services.Payload;
using log4net;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace API.Controllers
{
    /// <summary>
    /// Authorize covers every action here, so unauthenticated requests are rejected before any
    /// action runs; ApiController turns invalid bound models into automatic 400 responses, and the
    /// route resolves to the controller name without its suffix.
    /// </summary>
    [Authorize]
    [Route("[controller]")]
    [ApiController]
    public class ExtendersController: KVMControllerBase
    {
        /// <summary>
        /// Both services arrive through constructor injection and are only read afterwards; the
        /// controller keeps no state of its own between requests.
        /// </summary>
        private readonly IExtenderService _extenderService;
        private readonly IWebSocketService _webSocketService;

        public ExtendersController(IExtenderService extenderService, IWebSocketService webSocketService)
        {
            _extenderService = extenderService;
            _webSocketService = webSocketService;
        }

        [HttpGet]
        public IActionResult Get()
        {
            return _extenderService.GetAllExtenders();
        }

        [HttpGet("getextendersforuser")]
        public IActionResult GetExtendersForUser()
        {
            // If the claim is absent the value is null and Convert.ToInt64 turns it into 0, while
            // a non-numeric value throws FormatException.
            var id = User.FindFirst(ClaimTypes.NameIdentifier)?.Value;
            var iId =Convert.ToInt64(id);
            IActionResult iar = _extenderService.GetExtendersForUser(iId);
            return iar;
        }
        
        [HttpGet("getExtenderInfo")]
        public IActionResult GetExtenderInfo([FromQuery] string id)
        {
            IActionResult iar = _extenderService.GetExtenderInfo(id);
            return iar;
        }

        [HttpGet("getIpForExtenders")]
        public IActionResult GetIpForExtenders()
        {
            IActionResult iar = _extenderService.GetIpForExtenders();
            return iar;
        }
        
        [HttpPost("getExtenderProperties")]
        public IActionResult GetExtenderProperties([FromQuery] string id, [FromBody] List<string> propertyNames)
        {
            IActionResult iar = _extenderService.GetExtenderProperties(id, propertyNames);
            return iar;
        }
        
        [HttpPost("changesettings")]
        public IActionResult ChangeSettings([FromQuery] string id, [FromBody] JsonElement settings)
        {
            // The service call runs first and its result is returned, but the notification,
            // carrying only the extender id, is sent whatever result the service produced.
            IActionResult iar = _extenderService.ChangeExtenderSettings(id, settings, GetUserOfRequest());
            _webSocketService.InformClients(new ExtenderSettings() {ExtenderId = id});
            return iar;
        }

        [HttpGet("getmultiheadgroups")]
        public IActionResult GetMultiheadGroups()
        {
            IActionResult iar = _extenderService.GetMultiheadGroups();
            return iar;
        }

        [HttpPost("addmultiheadgroup")]
        public IActionResult AddMultiheadGroup([FromBody] JsonMultiheadGroup multiheadGroup)
        {
            // The username comes from a database lookup made on every call, alongside the posted
            // group.
            IActionResult iar = _extenderService.AddMultiheadGroup(multiheadGroup, GetUserOfRequest());
            return iar;
        }

        [HttpPost("removemultiheadgroup")]
        public IActionResult RemoveMultiheadgroup([FromQuery] string id)
        {
            IActionResult iar = _extenderService.RemoveMultiheadGroup(id, GetUserOfRequest());
            return iar;
        }

        [HttpGet("getSplittedMhGroups")]
        public IActionResult GetSplitheadGroups()
        {
            IActionResult iar = _extenderService.GetSplitheadGroups();
            return iar;
        }

        /// <summary>
        /// Splitted groups reuse the JsonMultiheadGroup body shape; only the service method differs
        /// from the multihead endpoints.
        /// </summary>
        [HttpPost("addSplittedMhGroup")]
        public IActionResult AddSplitheadGroup([FromBody] JsonMultiheadGroup splitheadGroup)
        {
            IActionResult iar = _extenderService.AddSplitheadGroup(splitheadGroup, GetUserOfRequest());
            return iar;
        }

        [HttpPost("removeSplittedMhGroup")]
        public IActionResult RemoveSplitheadgroup([FromQuery] string id)
        {
            IActionResult iar = _extenderService.RemoveSplitheadGroup(id, GetUserOfRequest());
            return iar;
        }
        
        [HttpPost("startBlinking")]
        public IActionResult StartBlinkingExtenders([FromBody]ExtenderListJson extenderList)
        {
            // Only the ExtenderIDs list of the body reaches the service, and blinking takes no
            // username, unlike the reboot endpoint below.
            IActionResult iar = _extenderService.StartBlinkExtenders(extenderList.ExtenderIDs);
            return iar;
        }
        [HttpPost("stopBlinking")]
        public IActionResult StopBlinkingExtenders([FromBody]ExtenderListJson extenderList)
        {
            IActionResult iar = _extenderService.StopBlinkExtenders(extenderList.ExtenderIDs );
            return iar;
        }
        [HttpPost("rebootExtenders")]
        public IActionResult ReboteExtenders([FromBody] ExtenderListJson extenderList)
        {
            IActionResult iar = _extenderService.RebootExtenders(extenderList.ExtenderIDs, GetUserOfRequest());
            return iar;
        }
        /// <summary>
        /// Ids here bind as ulong from the query string, whereas other endpoints take string ids; a
        /// non-numeric value fails model binding and yields a 400 response.
        /// </summary>
        [HttpGet("getdeleteextenderinfo")]
        public IActionResult GetDeleteExtenderInfo([FromQuery] ulong id)
        {
            IActionResult iar = _extenderService.GetDeleteExtenderInfo(id);
            return iar;
        }

        [HttpPost("deleteById")]
        public IActionResult DeleteById([FromQuery] ulong id)
        {
            IActionResult iar = _extenderService.DeleteById(id, GetUserOfRequest());
            return iar;
        }

        [HttpPost("deleteAllOfflineExtenders")]
        public IActionResult DeleteAllOfflineExtenders([FromQuery] bool remote)
        {
            IActionResult iar = _extenderService.DeleteAllOfflineExtenders(remote, GetUserOfRequest());
            return iar;
        }
        
        [HttpGet("getDataBaseNameById")]
        public IActionResult GetDataBaseNameById([FromQuery] ulong id)
        {
            IActionResult iar = _extenderService.GetDataBaseName(id);
            return iar;
        }

        [HttpGet("getMCGroups")]
        public IActionResult getMCGroups()
        {
            IActionResult iar = _extenderService.GetMCGroup();
            return iar;
        }

        [HttpGet("getMSGConfigs")]
        public IActionResult GetMSGConfigs()
        {
            IActionResult iar = _extenderService.GetMSGConfigs();
            return iar;
        }

        [HttpPost("sendMessageToExtender")]
        public IActionResult SendMessageToExtender([FromQuery] string id, [FromQuery] string message)
        {
            // Both id and message come from the query string, so the caller must URL-encode the
            // message text.
            IActionResult iar = _extenderService.SendMessageToExtender(id, message);
            return iar;
        }

        [HttpPost("extenderLogin")]
        public IActionResult ExtenderLogin([FromBody]ExtenderLoginJson loginCredentials)
        {
            // Credentials arrive in the body and go to the service as they are; the caller must
            // still be authenticated because of the class-level attribute.
            IActionResult iar = _extenderService.ExtenderLogin(loginCredentials);
            return iar;
        }

        [HttpPost("extenderLogout")]
        public IActionResult ExtenderLogout([FromQuery] ulong id)
        {
            IActionResult iar = _extenderService.ExtenderLogout(id);
            return iar;
        }

        [HttpPost("extenderPreview")]
        public IActionResult ExtenderPreview([FromBody] ExtenderPreviewJson extenderPreviewData)
        {
            IActionResult iar = _extenderService.ExtenderPreview(extenderPreviewData);
            return iar;
        }
    }
}
