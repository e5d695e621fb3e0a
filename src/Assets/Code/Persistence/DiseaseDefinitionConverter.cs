using System;
using Assets.Code.Disease;
using Assets.Code.Utility;
using Newtonsoft.Json;

namespace Assets.Code.Persistence
{
    /// <summary>
    /// Writes a disease's definition (a prefab the disease register holds) as its name,
    /// and reads it back as the register's definition of that name.
    /// </summary>
    public class DiseaseDefinitionConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(DiseaseDefinition);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteValue(((DiseaseDefinition)value).Name);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            return Engine.DiseaseRegister[(string)reader.Value];
        }
    }
}
