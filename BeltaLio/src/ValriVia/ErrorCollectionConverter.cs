/*
 * Reads a JSON error payload into a KeyedErrorCollection, mapping each property name of one nested
 * object to a list of KeyError. Writing throws, and CanConvert returns false, so the converter
 * must be applied explicitly.
 */
using Log = Serilog.Log;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using Serilog;
using RalmevikAPIDataTypes;

namespace ValriVia
{
    public class ErrorCollectionConverter : JsonConverter
    {
        private static ILogger Log = Serilog.Log.ForContext<ErrorCollectionConverter>();

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) { throw new NotSupportedException(); }
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var ret = new KeyedErrorCollection();
            try
            {
                // Expects exactly one top-level property whose value is an object of keyed arrays;
                // any other shape makes Single throw.
                var vals = JObject.Load(reader).Children().Single();
                foreach (var val in vals.Children().Single().Children())
                {
                    var Key = ((JProperty)val).Name;
                    var Value = val.Children().Single().ToObject<List<KeyError>>();
                    ret.AddedErrors(Key, Value);
                }
            }
            catch (Exception ex)
            {
                // Failures are logged instead of rethrown, so keys added before the failure stay
                // in the returned collection.
                Log.Error(ex, "Unexpected Json structure for ErrorCollection. Errors are likely incomplete.");
            }
            return ret;
        }
        public override bool CanConvert(Type objectType) { return false; }
    }
}
