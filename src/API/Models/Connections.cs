namespace API.Models
{
    /// <summary>
    /// ConnectionsJson
    /// </summary>
    public class ConnectionsJson
    {
        /// <summary>
        /// Construct
        /// </summary>
        public ConnectionsJson()
        {
        }

        /// <summary>
        /// ServerId
        /// </summary>
        public string sourceId { get; set; }

        /// <summary>
        /// ClientID
        /// </summary>
        public string[] destinationIds { get; set; }

        /// <summary>
        /// Channel
        /// </summary>
        public string[] channels { get; set; }

        /// <summary>
        /// MonitorID
        /// </summary>
        public string[] monitorIds { get; set; }

        /// <summary>
        /// AccessMode
        /// </summary>
        public int accessMode { get; set; }
    }
}
