using Newtonsoft.Json;

namespace API.WebSockets
{
    /// <summary>
    /// Message sent to the web socket clients
    /// </summary>
    public class SocketMessage<T>
    {
        public string Event { get; set; }
        public T Data { get; set; }

        public string ToJson()
        {
            // Newtonsoft defaults keep the names, for example {"Event":"id","Data":"WebClient3"}.
            return JsonConvert.SerializeObject(this);
        }
    }
}
