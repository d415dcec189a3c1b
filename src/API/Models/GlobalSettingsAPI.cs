/*
 * Every setting except the strings is a nullable value type, so each can be left unset. The only
 * property with logic is NetworkInterfaceName. It stores an interface identifier internally but
 * exposes that interface's IP address as text. The setter turns an IP string into an interface ID
 * through UDPWraper, and the getter turns the stored ID back into an address the same way.
 */
using KVM.Protocol;
using System;
using System.Net;

namespace API.Models
{
    public class GlobalSettingsAPI
    {
        /// <summary>
        /// Holds either the interface ID found for an IP that was written, or the written text
        /// as-is when it did not parse as an IP.
        /// </summary>
        private string _networkInterfaceName;

        public bool? ExtenderAutoAdd { get; set; }
        public int? ExtenderTTLTimerIntervall { get; set; }
        public int? ExtenderTTL { get; set; }
        public string NetworkInterfaceName
        {
            get
            {
                // A null or empty stored value reads back as an empty string without calling
                // UDPWraper.
                if (_networkInterfaceName == null || _networkInterfaceName == String.Empty)
                {
                    return String.Empty;
                }
                else
                {
                    var ip = UDPWraper.GetIPFromInterface(_networkInterfaceName);
                    // When the lookup returns null, the getter also returns an empty string, so
                    // this case reads the same as an unset value.
                    if (ip == null) return String.Empty;
                    else return ip.ToString();
                }
            }
            set
            {
                var isIP = IPAddress.TryParse(value, out var ip);
                if (isIP) _networkInterfaceName = UDPWraper.GetInterfaceIDFromIP(ip);
                else _networkInterfaceName = value;
            }
        }

        public bool? RestoreLastConnection { get; set; }
        public bool? EnableUSBHIDSharing { get; set; }
        public bool? EnableUSB2Sharing { get; set; }
        public string ProtocolBuildVersion { get; set; }
        public string FailoverPeer { get; set; }
        public string MultiCastGroupStartAddress { get; set; }
        public string MultiCastGroupEndAddress { get; set; }
        public string MgsMultiCastGroupStartAddress { get; set; }
        public string MgsMultiCastGroupEndAddress { get; set; }
        public bool? UserSystemEnabled { get; set; }
        public bool? AutoMgsLoginEnabled { get; set; }
        public int? LoginTTL { get; set; }
        public string ActiveDirectoryDomain { get; set; }
        public string FallbackScenarioName { get; set; }
        public bool? DhcpOnly { get; set; }
        public bool? EnableUsb2Mode { get; set; }
        public int? BackupTimeHour { get; set; }
        public int? BackupTimeMinute { get; set; }
        public int? MaxBackupFileCountDatabase { get; set; }
        public int? MaxBackupFileCountSettings { get; set; }
    }
}
