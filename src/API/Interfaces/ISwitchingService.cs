/*
 * Contract of the switching operations: connecting and disconnecting extenders, channel
 * connections, mouse glide and switch configurations, virtual machine links, virtual monitors and
 * scalable configurations, each answered with an IActionResult.
 */
using System.Collections.Generic;
using API.Models;
using API.Services.MvcModel;
using Database;
using Microsoft.AspNetCore.Mvc;

namespace API.Interfaces
{
    public interface ISwitchingService
    {
        /// <summary>
        /// Connections, ConnectionsCrossover and ConnectVideoSharing also receive the caller's
        /// RoleType, which Disconnect does not.
        /// </summary>
        IActionResult Connections(ConnectionsJson connections, string username, RoleType role);
        IActionResult ConnectionsCrossover(ConnectionsJson connections, string username, RoleType role);
        IActionResult ConnectChannels(ConnectChannelsJson connectChannels);
        IActionResult ConnectVideoSharing(ConnectionsJson connections, string username, RoleType role);
        /// <summary>
        /// An MGS configuration is given as its id, a name and the monitors, each with an extender
        /// id, position and size.
        /// </summary>
        IActionResult Mgs(string mgsId, string name, List<MgsVirtualMonitor> virtualMonitors, string username);
        IActionResult Disconnect(ConnectionsJson connections, string username);
        IActionResult Preview();
        IActionResult GetMgsConfig();
        IActionResult DeleteMgsConfig(string mgsId, string username);
        IActionResult ConnectGwToVirtualMachine(string extenderID, string virtualMachineName, string username);
        IActionResult DisconnectGwAndVirtualMachine(string virtualMachineName, string username);
        IActionResult DisconnectAllVirtualMonitors(string extenderID, string username);
        IActionResult GetScalableConfigsForExtender(string extenderId);
        IActionResult RenameScalableConfiguration(ScalableConfigurationJson configuration, string username);
        /// <summary>
        /// Scalable configurations are addressed by the extender id and an int index, not by a
        /// configuration id of their own.
        /// </summary>
        IActionResult ApplyScalableConfiguration(string extenderId, int index, string username);
        IActionResult DeleteScalableConfiguration(string extenderId, int index, string username);
    }
}
