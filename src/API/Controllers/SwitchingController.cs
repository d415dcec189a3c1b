/*
 * Exposes switching operations by forwarding each request to the switching service and returning
 * its IActionResult unchanged. These cover connections, crossover, video sharing, channel links,
 * MGS virtual monitor layouts, gateway-to-virtual-machine links and scalable configurations.
 * Twelve of the sixteen actions pass the caller from GetUserOfRequest in the base class.
 * Connections, ConnectionsCrossover and ConnectVideoSharing also pass GetUserRoleOfRequest.
 * ConnectChannels, Preview, GetMgsConfig and GetScalableConfigsForExtender pass no caller data.
 * The class-level attribute makes every action require an authenticated caller.
 */
using System.Collections.Generic;
using API.Helpers;
using API.Interfaces;
using API.Models;
using API.Services.MvcModel;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace API.Controllers
{
    [Authorize]
    [Route("[controller]")]
    [ApiController]
    public class SwitchingController : KVMControllerBase
    {
        private ISwitchingService _switchingService;
        
        public SwitchingController(ISwitchingService switchingService)
        {
            _switchingService = switchingService;
        }

        [HttpPost("connections")]
        public IActionResult Connections([FromBody] ConnectionsJson connections)
        {
            // Both the caller and the caller's role go to the service, which decides the outcome.
            IActionResult result = _switchingService.Connections(connections, GetUserOfRequest(), GetUserRoleOfRequest());
            
            return result;
        }
        
        [HttpPost("connections_crossover")]
        public IActionResult ConnectionsCrossover([FromBody] ConnectionsJson connections)
        {
            IActionResult result = _switchingService.ConnectionsCrossover(connections, GetUserOfRequest(), GetUserRoleOfRequest());
            
            return result;
        }

        [HttpPost("connectChannels")]
        public IActionResult ConnectChannels([FromBody] ConnectChannelsJson connectChannels)
        {
            
            // Unlike the other connection actions, this one passes neither the caller nor a role.
            IActionResult result = _switchingService.ConnectChannels(connectChannels);
            
            return result;
        }

        [HttpPost("connectVideoSharing")]
        public IActionResult ConnectVideoSharing([FromBody] ConnectionsJson connections)
        {
            
            IActionResult result = _switchingService.ConnectVideoSharing(connections, GetUserOfRequest(), GetUserRoleOfRequest());
            
            return result;
        }
        
        /// <summary>
        /// mgsId and name come from the query string and the monitor list from the JSON body, so
        /// one request carries all three.
        /// </summary>
        [HttpPost("mgs")]
        public IActionResult Mgs([FromQuery] string mgsId, [FromQuery] string name, [FromBody] List<MgsVirtualMonitor> virtualMonitors)
        {
            IActionResult result = _switchingService.Mgs(mgsId, name, virtualMonitors, GetUserOfRequest());
            

            return result;
        }

        [HttpPost("disconnect")]
        public IActionResult Disconnect([FromBody] ConnectionsJson connections)
        {
            // Disconnect takes the same ConnectionsJson as Connections but passes only the caller,
            // not the role.
            IActionResult result = _switchingService.Disconnect(connections, GetUserOfRequest());

            return result;
        }

        /// <summary>
        /// With no route template, this action answers POST to the controller's base route,
        /// Switching, itself.
        /// </summary>
        [HttpPost]
        public IActionResult Preview()
        {
            IActionResult result = _switchingService.Preview();

            return result;
        }

        [HttpGet("get_mgs_config")]
        public IActionResult GetMgsConfig()
        {
            IActionResult result = _switchingService.GetMgsConfig();
            
            return result;
        }


        [HttpPost("delete_mgs_config")]
        public IActionResult DeleteMgsConfig([FromQuery] string mgsId)
        {
            IActionResult result = _switchingService.DeleteMgsConfig(mgsId, GetUserOfRequest());
            
            return result;
        }

        /// <summary>
        /// Under ApiController these unattributed simple parameters are bound from the query
        /// string.
        /// </summary>
        [HttpPost("connectGwToVirtualMachine")]
        public IActionResult ConnectGwToVirtualMachine(string extenderID, string virtualMachineName)
        {
            IActionResult result = _switchingService.ConnectGwToVirtualMachine(extenderID, virtualMachineName, GetUserOfRequest());

            return result;
        } 

        [HttpPost("disconnectGwAndVirtualMachine")]
        public IActionResult DisconnectGwAndVirtualMachine(string virtualMachineName)
        {
            IActionResult result = _switchingService.DisconnectGwAndVirtualMachine(virtualMachineName, GetUserOfRequest());

            return result;
        }

        [HttpPost("disconnectAllVirtualMonitors")]
        public IActionResult DisconnectAllVirtualMonitors(string extenderID)
        {
            IActionResult result = _switchingService.DisconnectAllVirtualMonitors(extenderID, GetUserOfRequest());

            return result;
        }

        /// <summary>
        /// This reads configurations but is mapped to POST, with extenderId taken from the query
        /// string.
        /// </summary>
        [HttpPost("getScalableConfigs")]
        public IActionResult GetScalableConfigsForExtender([FromQuery] string extenderId)
        {
            IActionResult result = _switchingService.GetScalableConfigsForExtender(extenderId);
            
            return result;
        }

        /// <summary>
        /// FromQuery on a complex type binds each of its properties from query-string keys instead
        /// of from a body.
        /// </summary>
        [HttpPost("renameScalableConfig")]
        public IActionResult RenameScalableConfiguration([FromQuery] ScalableConfigurationJson configuration)
        {
            IActionResult result = _switchingService.RenameScalableConfiguration(configuration, GetUserOfRequest());

            return result;
        }

        /// <summary>
        /// extenderId and index come from the query string. A non-numeric index fails binding, and
        /// under ApiController that returns 400 before the service is called.
        /// </summary>
        [HttpPost("applyScalabeConfiguration")]
        public IActionResult ApplyScalableConfiguration(string extenderId, int index)
        {
            IActionResult result = _switchingService.ApplyScalableConfiguration(extenderId, index, GetUserOfRequest());
            
            return result;
        }

        [HttpPost("deleteScalabeConfiguration")]
        public IActionResult DeleteScalableConfiguration(string extenderId, int index)
        {
            IActionResult result = _switchingService.DeleteScalableConfiguration(extenderId, index, GetUserOfRequest());

            return result;
        }
    }
}
