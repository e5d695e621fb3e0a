using System;
using Newtonsoft.Json;

namespace Assets.Code.Persistence
{
    /// <summary>
    /// A reference to a scene object or asset is not save data: it is written as null, and the loader leaves
    /// null fields as the scene or prefab set them.
    /// </summary>
    public class UnityObjectConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return typeof(UnityEngine.Object).IsAssignableFrom(objectType);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteNull();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            reader.Skip();
            return existingValue;
        }
    }
}
