using System;
using System.Linq;
using Assets.Code.Commands;
using Assets.Code.Utility;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Assets.Code.Persistence
{
    /// <summary>
    /// Reads a saved command that the work allocator holds again (loaded first) as that same command, so its owner (a farm
    /// cell, a zone) and the allocator share it as before the save; any other command is read as a command of its own.
    /// </summary>
    public class CommandConverter : JsonConverter
    {
        public override bool CanWrite
        {
            get { return false; }
        }

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(Command);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null) return null;
            var json = JObject.Load(reader);
            var id = json["id"].ToObject<Guid>();
            var held = Engine.WorkAllocator.Commands.FirstOrDefault(c => c.ID == id);
            if (held != null) return held;
            var command = (Command)Activator.CreateInstance(typeof(Command), true);
            serializer.Populate(json.CreateReader(), command);
            return command;
        }
    }
}
