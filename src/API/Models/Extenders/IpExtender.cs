namespace API.Models.Extenders
{
    /// <summary>
    /// IP address of an extender
    /// </summary>
    public class IpExtender
    {
        /// <summary>
        /// Both values are set once here and are read-only afterwards. They are kept as plain
        /// strings.
        /// </summary>
        public IpExtender(string extenderID, string ip)
        {
            ExtenderID = extenderID;
            IP = ip;
        }

        public string ExtenderID { get; }
        public string IP { get; }
    }
}
