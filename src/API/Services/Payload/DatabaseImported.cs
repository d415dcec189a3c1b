using API.Interfaces;
using Newtonsoft.Json;

namespace API.Services.Payload
{
    /// <summary>
    /// Event when database was imported.
    /// </summary>
    public class DatabaseImported : IMessagePayload
    {
        /// <summary>
        /// This property is ignored so it is not shown in the event object.
        /// </summary>
        [JsonIgnore]
        public string Event { get => "DatabaseImported"; }
    }
}
