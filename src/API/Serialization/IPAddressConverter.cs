using Newtonsoft.Json;
using System;
using System.Net;

namespace API.Serialization
{
    /// <summary>
    /// Serialization class for an IP address going into the database
    /// </summary>
    public class IPAddressConverter : JsonConverter
    {
        /// <summary>
        /// Method to check if the converter is convertable for the selected object type
        /// </summary>
        /// <param name="objectType">Object type you want to convert</param>
        /// <returns>TRUE: IP address - FALSE: not an IP address</returns>
        public override bool CanConvert(Type objectType)
        {
            // Matches only the exact IPAddress type.
            return objectType == typeof(IPAddress);
        }

        /// <summary>
        /// Converting an IP address to a string
        /// </summary>
        /// <param name="writer">JSONWrtiter</param>
        /// <param name="value">Datavalue to get converted</param>
        /// <param name="serializer">JSONSerializer</param>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteValue(value.ToString());
        }

        /// <summary>
        /// Converting a string to an IP address
        /// </summary>
        /// <param name="reader">IP address as string</param>
        /// <param name="objectType">Datatype of desired result</param>
        /// <param name="existingValue">Object</param>
        /// <param name="serializer">JSONSerializer</param>
        /// <returns>IP address as IPAddress object</returns>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // A JSON null gives null. A non-string token throws on the cast, and malformed text
            // throws FormatException from IPAddress.Parse.
            return reader.TokenType == JsonToken.Null ? null : IPAddress.Parse((string)reader.Value);
        }
    }
}
