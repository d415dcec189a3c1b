// Stand-in for the KVM protocol library (the maker's library is not available here):
// the requests of the advanced mode, as commands that the stand-in extender applies to its state.
using System.Collections.Generic;
using System.Net;
using KVM.OSD.FeatureExtender.Uvx;
using KVM.Protocol.EnumCollection;
using KVM.Protocol.Modes.UvxExtended;

namespace KVM.Protocol.Classes.Extender.UVX
{
    /// <summary>A set request (stores Value, under Key where given) or a get request</summary>
    public class KvmCommand : ITransceiveable
    {
        public KvmCommand(string request, bool isGet, string key = null, object value = null)
        {
            Request = request;
            IsGet = isGet;
            Key = key;
            Value = value;
        }

        public string Request { get; }
        public bool IsGet { get; }
        public string Key { get; }
        public object Value { get; }
    }

    public class CommandFactory
    {
        public ITransceiveable MakeSetRequestDestinationCommand(uint ip, DestinationChannel channel)
        {
            return new KvmCommand("Destination", false, null, new { Ip = new IPAddress(ip).ToString(), Channel = channel.ToString() });
        }

        public ITransceiveable MakeSetRequestLoginCommand(bool isLoggedIn, string username)
        {
            return new KvmCommand("Login", false, null, new { IsLoggedIn = isLoggedIn, Username = username });
        }

        public ITransceiveable MakeSetRequestMGSSetupCommand(uint index, VirtualMonitor virtualMonitor, bool apply)
        {
            return new KvmCommand("MgsSetup", false, index.ToString(), virtualMonitor);
        }

        public ITransceiveable MakeSetRequestMVCSetupCommand(byte id, uint videoIp, uint usbDestIp)
        {
            return new KvmCommand("MvcSetup", false, null, new { Id = id, VideoIp = videoIp, UsbDestIp = usbDestIp });
        }

        public ITransceiveable MakeSetRequestSettingCommand(string key, UvxGeneralSettingsDataType type, object value)
        {
            return new KvmCommand("Setting", false, key, value);
        }

        public ITransceiveable MakeSetRequestShareListCommand(uint pageNo, uint pageMax, uint length, string[] names, int count, IEnumerable<string> next)
        {
            return new KvmCommand("ShareList", false, null, new { PageNo = pageNo, PageMax = pageMax, Length = length, Names = names });
        }

        public ITransceiveable MakeGetRequestStatusCommand() => new KvmCommand("Status", true);

        public ITransceiveable MakeGetRequestDestinationCommand() => new KvmCommand("Destination", true);

        public ITransceiveable MakeGetRequestMVCSetupCommand() => new KvmCommand("MvcSetup", true);

        public ITransceiveable MakeGetRequestMGSSetupCommand() => new KvmCommand("MgsSetup", true);

        public ITransceiveable MakeGetRequestSettingCommand() => new KvmCommand("Setting", true);
    }
}
