using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Net;

namespace API.Serialization
{
    /// <summary>
    /// Writes an endpoint as an object with Address and Port, and reads the same object shape back.
    /// </summary>
    public class IPEndPointConverter : JsonConverter
    {
        /// <summary>
        /// Method to check if the converter is convertable for the selected object type
        /// </summary>
        /// <param name="objectType">Object type you want to convert</param>
        /// <returns>TRUE: IP endpoint - FALSE: not an IP endpoint</returns>
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(IPEndPoint);
        }

        /// <summary>
        /// Converting an IPEndpoint object to a string
        /// </summary>
        /// <param name="writer">JSONWrtiter</param>
        /// <param name="value">Datavalue to get converted</param>
        /// <param name="serializer">JSONSerializer</param>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            IPEndPoint ep = (IPEndPoint)value;
            JObject jo = new JObject();
            jo.Add("Address", JToken.FromObject(ep.Address, serializer));
            jo.Add("Port", ep.Port);
            jo.WriteTo(writer);
        }
        /// <summary>
        /// Converting a string to an IPEndpoint object
        /// </summary>
        /// <param name="reader">IPEndpoint as string</param>
        /// <param name="objectType">Datatype of desired result</param>
        /// <param name="existingValue">Object</param>
        /// <param name="serializer">JSONSerializer</param>
        /// <returns>IPEndpoint as IPEndoint object</returns>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // A JSON null is handled before JObject.Load, which expects an object.
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }
            JObject jo = JObject.Load(reader);
            // A missing Address or Port key throws. A port outside 0–65535 makes the IPEndPoint
            // constructor throw ArgumentOutOfRangeException.
            IPAddress address = jo["Address"].ToObject<IPAddress>(serializer);
            int port = (int)jo["Port"];
            return new IPEndPoint(address, port);
        }
    }
}
