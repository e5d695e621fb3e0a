/*
 * Stores a block definition in JSON as its name only and reads it back by looking that name up in
 * Engine.BlockManager, so the result depends on the definitions loaded when reading. Reading
 * accepts either a JSON object or a string that holds one, and a JSON null gives null.
 */
using System;
using Assets.Code.BlockData;
using Assets.Code.Utility;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Assets.Code.Persistence
{
    public class BlockDefinitionConverter : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            BlockDefinition definition = (BlockDefinition) value;
            JObject o = new JObject
            {
                {"name", definition.Name}
            };
            serializer.Serialize(writer, o);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
                return null;

            JObject jo;
            // A string token is parsed as JSON text, so an object written as an escaped string
            // reads the same as a plain object.
            if (reader.TokenType == JsonToken.String)
            {
                var s = serializer.Deserialize<JValue>(reader);
                jo = JObject.Parse(s.ToString());
            }
            else
            {
                jo = serializer.Deserialize<JObject>(reader);
            }
            BlockDefinition definition = null;
            if (jo != null)
            {
                var name = jo.Value<string>("name");
                definition = Engine.BlockManager.GetDefinition(name, false);
            }

            return definition;
        }

        /// <summary>
        /// Matches the exact type only, so subclasses are not handled by this converter.
        /// </summary>
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(BlockDefinition);
        }
    }
}
