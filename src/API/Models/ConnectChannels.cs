using KVM.Protocol.EnumCollection;

namespace API.Models
{
    /// <summary>
    /// ConnectChannelsJson
    /// </summary>
    public class ConnectChannelsJson
    {
        /// <summary>
        /// ID of the extender
        /// </summary>
        public string ExtenderId { get; set; }
        /// <summary>
        /// Inet address of the remote extender
        /// </summary>
        public string Address { get; set; }
        /// <summary>
        /// Needed Channels for connection between local and remote extender
        /// </summary>
        public DestinationChannel Channel { get; set; }
    }
}
