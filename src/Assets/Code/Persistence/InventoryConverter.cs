/*
 * Saves an inventory as a data array of block ID and count pairs and rebuilds it by creating a
 * Block from each ID. Json.NET writes each KeyValuePair as an object with Key and Value
 * properties, and ReadJson reads them back by those names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Assets.Code.Utility;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Assets.Code.Persistence
{
    public class InventoryConverter : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            Inventory inventory = (Inventory) value;

            // Only the block's ID is stored, so any other state on the Block key is not saved.
            var data = inventory.Select(i => new KeyValuePair<ushort, int>(i.Key.ID, i.Value)).ToArray();

            serializer.Serialize(writer, new JObject
            {
                {"data", JToken.FromObject(data, serializer)}
            });

        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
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

            var inventory = new Inventory();

            foreach (JToken item in (JArray) jsonObject["data"])
            {
                // Entries are added in stored order, one new Block per stored ID.
                inventory.Add(new Block(item.Value<ushort>("Key")), item.Value<int>("Value"));
            }

            return inventory;
        }

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof (Inventory);
        }
    }
}
