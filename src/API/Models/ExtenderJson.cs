using System;
using System.Collections.Generic;

namespace API.Models
{
    /// <summary>
    /// ExtenderJson
    /// </summary>
    public class ExtenderJson
    {
        /// <summary>
        /// DeviceID
        /// </summary>
        public string DeviceId { get; set; }

        /// <summary>
        /// Device Info
        /// </summary>
        public Dictionary<string, Object> Info { get; set; } = new Dictionary<string, object>();

        /// <summary>
        /// Device Settings
        /// </summary>
        public Dictionary<string, Object> Settings { get; set; } = new Dictionary<string, object>();
    }
}
