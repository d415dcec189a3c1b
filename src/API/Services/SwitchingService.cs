/*
 * Connects and disconnects pairs of one local and one remote extender through
 * KvmProtocol.ExtenderManager, after resolving every id with KvmHelpers.FindExtender and returning
 * 404 for the first one that is unknown. Connect checks all destinations and the permissions of
 * the user through ViewOnlyFor before it connects any pair. MGS configurations go through
 * KvmProtocol.MgsConfigManager, while gateway and scalable configuration calls go to the extender
 * itself, and their ServiceResult is turned into a response by
 * ExtenderService.ConvertServiceResultToActionResult. Each change is logged at debug level with
 * the user's name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using API.Helpers;
using API.Interfaces;
using API.Models;
using API.Services.MvcModel;
using Database;
using KVM.Protocol;
using KVM.Protocol.Classes;
using KVM.Protocol.Classes.Extender;
using KVM.Protocol.PermissionSystem;
using log4net;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace API.Services
{
    /// <summary>
    /// Connections between local and remote extenders, MGS configurations, gateways and scalable configurations
    /// </summary>
    public class SwitchingService : ISwitchingService
    {
        /// <summary>
        /// The accessMode value of ConnectionsJson that asks for view only; any other value leaves
        /// the choice to ViewOnlyFor.
        /// </summary>
        private const int ViewOnlyAccessMode = 1;
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Only a local source is accepted, and the channels come from the request.
        /// </summary>
        public IActionResult Connections(ConnectionsJson connections, string username, RoleType role)
        {
            return Connect(connections, username, role, false, false);
        }

        /// <summary>
        /// Like Connections, but the source may also be a remote extender, to be connected to the local destinations
        /// </summary>
        public IActionResult ConnectionsCrossover(ConnectionsJson connections, string username, RoleType role)
        {
            return Connect(connections, username, role, true, false);
        }

        /// <summary>
        /// The local extender's video to several remote extenders, view only
        /// </summary>
        public IActionResult ConnectVideoSharing(ConnectionsJson connections, string username, RoleType role)
        {
            return Connect(connections, username, role, false, true);
        }

        /// <summary>
        /// Shared by the three public connect methods: crossover lets the source be remote, and
        /// videoSharing replaces the requested channels with Video and forces view only. Errors
        /// come back in the order found: 404 for an unknown extender, 400 for a wrong kind, 403
        /// when the user may not connect a pair.
        /// </summary>
        private IActionResult Connect(ConnectionsJson connections, string username, RoleType role, bool crossover, bool videoSharing)
        {
            BaseKvmExtender source = KvmHelpers.FindExtender(connections.sourceId);
            if (source == null)
            {
                return new NotFoundObjectResult("Extender not found: " + connections.sourceId);
            }
            // Without crossover a remote source is refused; with crossover a source of either kind
            // passes.
            if (source.IsRemote && !crossover)
            {
                return new BadRequestObjectResult("Source is no local extender: " + connections.sourceId);
            }

            // One channel set is used for every pair, so in video sharing the requested channels
            // are ignored.
            string[] channels = videoSharing ? new[] { "Video" } : connections.channels;
            var pairs = new List<ExtenderConnection>();
            // A null destination list is treated as empty: nothing is connected, yet the result is
            // still 200.
            foreach (string id in connections.destinationIds ?? new string[0])
            {
                BaseKvmExtender destination = KvmHelpers.FindExtender(id);
                if (destination == null)
                {
                    return new NotFoundObjectResult("Extender not found: " + id);
                }
                // Each pair needs one local and one remote extender; for example a local source
                // with a local destination is refused.
                if (destination.IsRemote == source.IsRemote)
                {
                    return new BadRequestObjectResult("Extenders of the same kind can't be connected: " + id);
                }
                // The pair is put in local, remote order whatever the direction of the request,
                // because ExtenderManager.Connect takes the local extender first.
                var local = source.IsRemote ? destination : source;
                var remote = source.IsRemote ? source : destination;
                bool? viewOnly = ViewOnlyFor(username, role, local, remote);
                if (viewOnly == null)
                {
                    return new ObjectResult("User " + username + " may not connect " + local.Id + " and " + remote.Id) { StatusCode = StatusCodes.Status403Forbidden };
                }
                // View only if any one of three holds. Example: a UniversalAdmin gets false from
                // ViewOnlyFor, but with accessMode 1 the pair is still view only.
                pairs.Add(new ExtenderConnection(local, remote, channels, viewOnly.Value || videoSharing || connections.accessMode == ViewOnlyAccessMode));
            }

            // Runs only after every destination passed its checks, so any error returns before a
            // single connection has changed.
            foreach (var pair in pairs)
            {
                KvmProtocol.ExtenderManager.Connect(pair.Local, pair.Remote, channels, pair.ViewOnly);
            }
            // Lists the other side of each pair: the local extenders for a remote source, else the
            // remote ones, with view-only pairs marked.
            _logger.Debug($"User: {username}, connected {connections.sourceId} with {string.Join(",", pairs.Select(x => (source.IsRemote ? x.Local.Id : x.Remote.Id) + (x.ViewOnly ? " (view only)" : "")))}");
            return new OkResult();
        }

        /// <summary>
        /// An admin may connect any extenders, another user those that one of its groups allows: view only
        /// where each such group is view only or the user is a viewer. Null: not allowed.
        /// </summary>
        private static bool? ViewOnlyFor(string username, RoleType role, BaseKvmExtender local, BaseKvmExtender remote)
        {
            // A UniversalAdmin is never view only and needs no user lookup.
            if (role == RoleType.UniversalAdmin)
            {
                return false;
            }
            // The user is found by name; an unknown user leaves the groups null, so the pair is
            // refused.
            var user = Authority.GetUsers().FirstOrDefault(x => x.Username == username);
            // Only groups that allow both extenders of the pair count.
            var groups = user?.Groups.Where(x => x.AllowedExtenders.Contains(local) && x.AllowedExtenders.Contains(remote)).ToList();
            if (groups == null || groups.Count == 0)
            {
                return null;
            }
            // Example: a GroupAdmin in two matching groups, one view only and one not, gets full
            // control; a Viewer is view only in every case.
            return role == RoleType.Viewer || groups.All(x => x.ViewOnly);
        }

        /// <summary>
        /// Connects one channel between the extender and the extender at the address
        /// </summary>
        public IActionResult ConnectChannels(ConnectChannelsJson connectChannels)
        {
            // Takes no user or role and always connects with view only false; the other extender
            // is found by its IP address, not by id.
            BaseKvmExtender extender = KvmHelpers.FindExtender(connectChannels.ExtenderId);
            if (extender == null)
            {
                return new NotFoundObjectResult("Extender not found: " + connectChannels.ExtenderId);
            }
            if (!IPAddress.TryParse(connectChannels.Address, out IPAddress address))
            {
                return new BadRequestObjectResult("Not an address: " + connectChannels.Address);
            }
            // The first associated extender whose address equals the parsed one is used.
            BaseKvmExtender other = KvmProtocol.ExtenderManager.AssociatedExtenders.FirstOrDefault(x => x.IPAddress.Equals(address));
            if (other == null)
            {
                return new NotFoundObjectResult("No extender at " + connectChannels.Address);
            }
            if (other.IsRemote == extender.IsRemote)
            {
                return new BadRequestObjectResult("Extenders of the same kind can't be connected");
            }
            // Puts the local extender first whichever side was named, and connects only the single
            // channel given.
            KvmProtocol.ExtenderManager.Connect(extender.IsRemote ? other : extender, extender.IsRemote ? extender : other, new[] { connectChannels.Channel.ToString() }, false);
            return new OkResult();
        }

        /// <summary>
        /// Ends the connections of the destinations (with the source, where one is given)
        /// </summary>
        public IActionResult Disconnect(ConnectionsJson connections, string username)
        {
            // An empty sourceId means no source filter; a given but unknown sourceId is 404.
            BaseKvmExtender source = string.IsNullOrEmpty(connections.sourceId) ? null : KvmHelpers.FindExtender(connections.sourceId);
            if (source == null && !string.IsNullOrEmpty(connections.sourceId))
            {
                return new NotFoundObjectResult("Extender not found: " + connections.sourceId);
            }
            // FindExtenders gives the first unknown id; a null list yields no extenders, so
            // nothing is disconnected and the result is 200.
            var extenders = KvmHelpers.FindExtenders(connections.destinationIds, out string unknownId);
            if (unknownId != null)
            {
                return new NotFoundObjectResult("Extender not found: " + unknownId);
            }
            foreach (var extender in extenders)
            {
                // Ends each connection that touches the destination and, when a source is given,
                // also touches it. Example: with D connected to S1 and S2 and source S1, only D–S1
                // ends. The matches are copied into a list before any Disconnect runs.
                KvmProtocol.ExtenderManager.GetConnections()
                    .Where(x => (x.Remote == extender || x.Local == extender) && (source == null || x.Local == source || x.Remote == source))
                    .ToList().ForEach(KvmProtocol.ExtenderManager.Disconnect);
            }
            _logger.Debug($"User: {username}, disconnected {string.Join(",", connections.destinationIds ?? new string[0])}");
            return new OkResult();
        }

        /// <summary>
        /// Asks for a preview of each active local extender
        /// </summary>
        public IActionResult Preview()
        {
            // The list is built once, so the extenders asked for a preview are the same ones whose
            // ids are returned.
            var extenders = KvmProtocol.ExtenderManager.AssociatedExtenders.Where(x => x.Active && !x.IsRemote).ToList();
            extenders.ForEach(x => KvmProtocol.PreviewManager.RequestPreview(x, 100));
            return new OkObjectResult(extenders.Select(x => x.Id).ToList());
        }

        /// <summary>
        /// Creates (no mgsId) or changes a mouse glide and switch configuration
        /// </summary>
        public IActionResult Mgs(string mgsId, string name, List<MgsVirtualMonitor> virtualMonitors, string username)
        {
            // A null guid makes SaveConfiguration create a new configuration; a non-empty id that
            // is not a Guid is 400.
            Guid? guid = null;
            if (!string.IsNullOrEmpty(mgsId))
            {
                if (!Guid.TryParse(mgsId, out Guid parsed))
                {
                    return new BadRequestObjectResult("Not an MGS configuration id: " + mgsId);
                }
                guid = parsed;
            }
            var monitors = new List<Database.Model.VirtualMonitor>();
            // A null monitor list saves a configuration with no monitors. Each monitor stores the
            // numeric ExtenderID.Value of the extender, and the first unknown extender returns 404
            // before anything is saved.
            foreach (var monitor in virtualMonitors ?? new List<MgsVirtualMonitor>())
            {
                BaseKvmExtender extender = KvmHelpers.FindExtender(monitor.ExtenderId);
                if (extender == null)
                {
                    return new NotFoundObjectResult("Extender not found: " + monitor.ExtenderId);
                }
                monitors.Add(new Database.Model.VirtualMonitor { ExtenderId = extender.ExtenderID.Value, X = monitor.X, Y = monitor.Y, Width = monitor.Width, Height = monitor.Height });
            }
            var configuration = KvmProtocol.MgsConfigManager.SaveConfiguration(guid, name, monitors);
            // A null result from SaveConfiguration is reported as 404 with the id that was given.
            if (configuration == null)
            {
                return new NotFoundObjectResult("MGS configuration not found: " + mgsId);
            }
            _logger.Debug($"User: {username}, saved MGS configuration {configuration.Name}");
            // The guid of the saved configuration, which for a new one is the first time the
            // client sees it.
            return new OkObjectResult(configuration.Guid.ToString());
        }

        /// <summary>
        /// Returns the configurations as MgsConfigManager gives them, with no user check or
        /// logging.
        /// </summary>
        public IActionResult GetMgsConfig()
        {
            return new OkObjectResult(KvmProtocol.MgsConfigManager.GetConfigurations());
        }

        /// <summary>
        /// A malformed id is 400; a well-formed id that DeleteConfiguration reports false for is
        /// 404.
        /// </summary>
        public IActionResult DeleteMgsConfig(string mgsId, string username)
        {
            if (!Guid.TryParse(mgsId, out Guid guid))
            {
                return new BadRequestObjectResult("Not an MGS configuration id: " + mgsId);
            }
            if (!KvmProtocol.MgsConfigManager.DeleteConfiguration(guid))
            {
                return new NotFoundObjectResult("MGS configuration not found: " + mgsId);
            }
            _logger.Debug($"User: {username}, deleted MGS configuration {mgsId}");
            return new OkResult();
        }

        /// <summary>
        /// Ends all connections of the extender through ExtenderManager.DisconnectAll, after only
        /// an id lookup.
        /// </summary>
        public IActionResult DisconnectAllVirtualMonitors(string extenderID, string username)
        {
            BaseKvmExtender extender = KvmHelpers.FindExtender(extenderID);
            if (extender == null)
            {
                return new NotFoundObjectResult("Extender not found: " + extenderID);
            }
            KvmProtocol.ExtenderManager.DisconnectAll(extender);
            _logger.Debug($"User: {username}, disconnected all virtual monitors of {extenderID}");
            return new OkResult();
        }

        /// <summary>
        /// Logged before the call, so a failed attempt is also logged; success and failure come
        /// from the extender's ServiceResult.
        /// </summary>
        public IActionResult ConnectGwToVirtualMachine(string extenderID, string virtualMachineName, string username)
        {
            BaseKvmExtender extender = KvmHelpers.FindExtender(extenderID);
            if (extender == null)
            {
                return new NotFoundObjectResult("Extender not found: " + extenderID);
            }
            _logger.Debug($"User: {username}, connects gateway {extenderID} to virtual machine {virtualMachineName}");
            return ExtenderService.ConvertServiceResultToActionResult(extender.ConnectVirtualMachine(virtualMachineName));
        }

        public IActionResult DisconnectGwAndVirtualMachine(string virtualMachineName, string username)
        {
            // The gateway is found by the name of the virtual machine it shows; extenders showing
            // none are skipped.
            BaseKvmExtender gateway = KvmProtocol.ExtenderManager.AssociatedExtenders.FirstOrDefault(x => x.VirtualMachine != null && x.VirtualMachine == virtualMachineName);
            if (gateway == null)
            {
                return new NotFoundObjectResult("No gateway shows virtual machine " + virtualMachineName);
            }
            gateway.DisconnectVirtualMachine();
            _logger.Debug($"User: {username}, disconnected virtual machine {virtualMachineName}");
            return new OkResult();
        }

        /// <summary>
        /// Returns the extender's scalable configurations as they are.
        /// </summary>
        public IActionResult GetScalableConfigsForExtender(string extenderId)
        {
            BaseKvmExtender extender = KvmHelpers.FindExtender(extenderId);
            if (extender == null)
            {
                return new NotFoundObjectResult("Extender not found: " + extenderId);
            }
            return new OkObjectResult(extender.ScalableConfigurations);
        }

        /// <summary>
        /// The rename is passed as a delegate and runs only once the extender has been found.
        /// </summary>
        public IActionResult RenameScalableConfiguration(ScalableConfigurationJson configuration, string username)
        {
            return ChangeScalableConfiguration(configuration.ExtenderId, username, x => x.RenameScalableConfiguration(configuration.Index, configuration.Name));
        }

        public IActionResult ApplyScalableConfiguration(string extenderId, int index, string username)
        {
            return ChangeScalableConfiguration(extenderId, username, x => x.ApplyScalableConfiguration(index));
        }

        public IActionResult DeleteScalableConfiguration(string extenderId, int index, string username)
        {
            return ChangeScalableConfiguration(extenderId, username, x => x.DeleteScalableConfiguration(index));
        }

        /// <summary>
        /// Shared by rename, apply and delete: find the extender, log, run the change, then convert
        /// its ServiceResult. A missing extender is 404 and the change never runs.
        /// </summary>
        private IActionResult ChangeScalableConfiguration(string extenderId, string username, Func<BaseKvmExtender, ServiceResult> change)
        {
            BaseKvmExtender extender = KvmHelpers.FindExtender(extenderId);
            if (extender == null)
            {
                return new NotFoundObjectResult("Extender not found: " + extenderId);
            }
            _logger.Debug($"User: {username}, changes the scalable configurations of {extenderId}");
            return ExtenderService.ConvertServiceResultToActionResult(change(extender));
        }
    }
}
