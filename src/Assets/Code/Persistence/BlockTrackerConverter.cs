/*
 * Saves a block tracker as a JSON object with a changes array and restores it into a new tracker.
 * Nested values go through the same serializer, so any converters registered on it also apply to
 * each BlockChange.
 */
using System;
using Assets.Code.Entities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Assets.Code.Persistence
{
    public class BlockTrackerConverter : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            BlockTracker tracker = (BlockTracker)value;
            serializer.Serialize(writer, new JObject
            {
                {"changes", JToken.FromObject(tracker.GetChanges(), serializer)}
            });
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // A new tracker is always built; existingValue is not reused.
            BlockTracker tracker = new BlockTracker();
            JObject jsonObject;
            // Accepts the object either directly or as a string containing its JSON text.
            if (reader.TokenType == JsonToken.String)
            {
                var s = serializer.Deserialize<JValue>(reader);
                jsonObject = JObject.Parse(s.ToString());
            }
            else
            {
                jsonObject = serializer.Deserialize<JObject>(reader);
            }
            // The whole array is converted in one step and handed to SetChanges.
            var changes = (BlockChange[]) jsonObject["changes"].ToObject(typeof (BlockChange[]), serializer);
            tracker.SetChanges(changes);

            return tracker;
        }

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(BlockTracker);
        }
    }
}
