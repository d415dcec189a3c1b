// Stand-in for the KVM protocol library (the maker's library is not available here):
// the enums and event arguments that the API uses.
using System;

namespace KVM.Protocol.EnumCollection
{
    public enum DestinationChannel { Video, Video1, USBHID, USB2, Audio, Serial }

    public enum DDCSetting { Auto, Off, On }

    public enum DataWidth { unset, Seven, Eight }

    public enum Baudrate { unset, Baud9600, Baud19200, Baud115200 }

    public enum ProductType { UVX, VHD160, VHD161, Gateway }

    /// <summary>Result of a library call; Success/Ok and Error/InternalServerError are the same value.</summary>
    public enum ServiceResultType
    {
        Success = 0,
        Ok = 0,
        Error = 1,
        InternalServerError = 1,
        Conflict,
        NotFound,
        BadRequest
    }

    public enum UDPPort { KVROverUDPProtocolPort }
}

namespace KVM.Protocol.Session
{
    public enum SessionCloseReasonType { AdminCommand }
}

namespace KVM.Protocol.Modes.UvxExtended
{
    /// <summary>A monitor of an MGS setup as the extender gets it</summary>
    public class VirtualMonitor
    {
        public byte active { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        public int W { get; set; }
        public int H { get; set; }
        public uint monitor_mac { get; set; }
        public uint usb_dst_ip { get; set; }
    }
}

namespace KVM.OSD.FeatureExtender.Uvx
{
    public enum UvxGeneralSettingsDataType { Bool, Int, String, Array }
}

namespace KVM.Protocol.EventArguments
{
    using KVM.Protocol.Classes.Extender;

    public class ApiRedundancyChangedEventArgs : EventArgs
    {
        public bool DisableWebsocket { get; set; }
    }

    public class LocalRemoteExtenderEventArgs : EventArgs
    {
        public ExtenderId localExtenderID { get; set; }
        public ExtenderId remoteExtenderID { get; set; }
    }

    public class MessageFromExtenderEventArgs : EventArgs
    {
        public string Message { get; set; }
    }

    public class ScenarioEventArgs : EventArgs
    {
        public string ScenarioId { get; set; }
    }
}
