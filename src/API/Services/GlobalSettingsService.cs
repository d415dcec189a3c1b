/*
 * Exposes the KVM stack's GlobalSettings through the GlobalSettingsAPI model, copying properties
 * by name with reflection in both directions. Setting skips null values, turns the given interface
 * address into an interface id, then saves once. It also lists the host's network interfaces with
 * their IPv4 addresses and runs the stack's switch test.
 */
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using API.Interfaces;
using API.Models;
using KVM.Protocol;
using log4net;
using Microsoft.AspNetCore.Mvc;

namespace API.Services
{
    /// <summary>
    /// The global settings of the KVM stack
    /// </summary>
    public class GlobalSettingsService : IGlobalSettingsService
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public IActionResult GetSettings()
        {
            var settings = new GlobalSettingsAPI();
            foreach (var property in typeof(GlobalSettingsAPI).GetProperties())
            {
                // Each GlobalSettingsAPI property needs a GlobalSettings property of the same name
                // and a compatible type; otherwise GetProperty returns null or SetValue fails, and
                // the call throws.
                property.SetValue(settings, typeof(GlobalSettings).GetProperty(property.Name).GetValue(GlobalSettings.Current));
            }
            return new OkObjectResult(settings);
        }

        /// <summary>
        /// Changes each setting that is given and saves them
        /// </summary>
        public IActionResult SetSettings(GlobalSettingsAPI newSettings, string username)
        {
            foreach (var property in typeof(GlobalSettingsAPI).GetProperties())
            {
                object value = property.GetValue(newSettings);
                if (property.Name == nameof(GlobalSettingsAPI.NetworkInterfaceName))
                {
                    // The client sends an IP address here, which UDPWraper.GetInterfaceIDFromIP
                    // turns into an interface id; a missing or unparsable value becomes null.
                    value = IPAddress.TryParse((string)value, out IPAddress ip) ? UDPWraper.GetInterfaceIDFromIP(ip) : null;
                }
                // Null means not given, so a partial update leaves the other settings as they are,
                // and no setting can be set to null this way.
                if (value != null)
                {
                    typeof(GlobalSettings).GetProperty(property.Name).SetValue(GlobalSettings.Current, value);
                }
            }
            GlobalSettings.Current.Save();
            _logger.Debug($"User: {username}, changed the global settings");
            return new OkResult();
        }

        public IActionResult GetInterfaces()
        {
            var interfaces = NetworkInterface.GetAllNetworkInterfaces().Select(x => new
            {
                x.Id,
                x.Name,
                Addresses = x.GetIPProperties().UnicastAddresses.Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork).Select(a => a.Address.ToString()).ToList()
            });
            return new OkObjectResult(interfaces.ToList());
        }

        public IActionResult SwitchTest()
        {
            return new OkObjectResult(KvmProtocol.SwitchTest());
        }
    }
}
