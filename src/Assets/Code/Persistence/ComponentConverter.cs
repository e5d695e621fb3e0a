using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Assets.Code.Persistence
{
    /// <summary>
    /// Writes a reference to a component as the ID of its object's Identifier and its type,
    /// and reads it back by finding that object in the scene.
    /// </summary>
    public class ComponentConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return typeof(Component).IsAssignableFrom(objectType);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var component = value as Component;
            var identifier = component != null ? component.GetComponentInParent<Identifier>() : null;
            if (identifier == null)
            {
                writer.WriteNull();
                return;
            }
            new JObject
            {
                { "id", identifier.ID },
                { "type", component.GetType().FullName }
            }.WriteTo(writer);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null) return null;
            var o = JObject.Load(reader);
            var id = o.Value<string>("id");
            var type = Type.GetType(o.Value<string>("type")) ?? objectType;
            var go = UnityObjectConverter.Find(id);
            return go != null ? go.GetComponentInChildren(type) : null;
        }
    }
}
