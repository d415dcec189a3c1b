/*
 * Sends get-request commands to single extenders while the advanced API mode is on. Each public
 * request method passes SendGetRequest an id and a factory call; SendGetRequest finds the
 * extender, builds the command with that extender's CommandFactory and sends it over UDP. No
 * answer is returned here; only the send is reported.
 */
using System;
using System.Reflection;
using API.Helpers;
using API.Interfaces;
using KVM.Protocol;
using KVM.Protocol.Classes.Extender;
using KVM.Protocol.Classes.Extender.UVX;
using KVM.Protocol.EnumCollection;
using log4net;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace API.Services
{
    /// <summary>
    /// Get requests to the extenders (advanced mode); the answers are read with the ResponseService
    /// </summary>
    public class GetRequestService : IGetRequestService
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public IActionResult GetRequest()
        {
            // Returns OK without sending anything and without checking the advanced mode.
            return new OkResult();
        }

        public IActionResult GetRequestStatus(ulong id)
        {
            // The numeric id is turned into text so it is matched the same way as the string ids
            // of the other requests.
            return SendGetRequest(id.ToString(), x => x.MakeGetRequestStatusCommand());
        }

        public IActionResult GetRequestDestination(string id)
        {
            return SendGetRequest(id, x => x.MakeGetRequestDestinationCommand());
        }

        public IActionResult GetRequestMVCSetup(string id)
        {
            return SendGetRequest(id, x => x.MakeGetRequestMVCSetupCommand());
        }

        public IActionResult GetRequestMGSSetup(string id)
        {
            return SendGetRequest(id, x => x.MakeGetRequestMGSSetupCommand());
        }

        public IActionResult GetRequestSetting(string id)
        {
            return SendGetRequest(id, x => x.MakeGetRequestSettingCommand());
        }

        private IActionResult SendGetRequest(string id, Func<CommandFactory, ITransceiveable> makeCommand)
        {
            // Checked first, so with advanced mode off no lookup or send happens and the caller
            // gets 409 Conflict.
            if (!GlobalSettings.Current.APIAdvancedMode)
            {
                return new ConflictObjectResult("ApiAdvancedmode is disabled");
            }
            try
            {
                BaseKvmExtender extender = KvmHelpers.FindExtender(id);
                if (extender == null)
                {
                    return new NotFoundResult();
                }
                // Sent to the extender's ExtenderID on the KVR-over-UDP port; an unknown id has
                // already given 404, and any exception from lookup or send is logged and gives
                // 500.
                KvmProtocol.Send(extender.ExtenderID, makeCommand(extender.CommandFactory), UDPPort.KVROverUDPProtocolPort);
            }
            catch (Exception e)
            {
                _logger.Error(e);
                return new StatusCodeResult(StatusCodes.Status500InternalServerError);
            }
            return new OkResult();
        }
    }
}
