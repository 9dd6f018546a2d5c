/*
 * Lets a JSON property hold either one value or an array and always yields a List<T>: an array
 * token converts as a whole, any other token is converted as one T and wrapped in a new list, and
 * writing is switched off so serialization falls back to Json.NET's default handling.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace SolnoLor.Common.Json
{
    /// <summary>
    /// Used to convert json values, which are either single objects or n-Tupels.
    /// </summary>
    class SingleOrArrayConverter<T> : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(List<T>);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var token = JToken.Load(reader);

            if (token.Type == JTokenType.Array)
            {
                return token.ToObject<List<T>>();
            }

            // A non-array token such as 5 with T = int gives a list holding just 5.
            return new List<T> { token.ToObject<T>() };
        }

        public override bool CanWrite
        {
            get
            {
                return false;
            }
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
}
