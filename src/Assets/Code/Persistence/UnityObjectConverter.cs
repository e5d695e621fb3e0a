using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Assets.Code.Utility;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Assets.Code.Persistence
{
    /// <summary>
    /// A reference to a scene object (a GameObject with an Identifier) is written as that Identifier's ID and read back,
    /// in the loader's data pass, as the object recreated with that ID; one to a component of it, as ComponentConverter
    /// writes and reads it (the CommandQueue of a Kin's command set). A prefab the object tracker knows (a plant to plant)
    /// is written as its prefab ID and read back as that prefab. Any other reference (an asset) is not save data: it is
    /// written as null, and so is an array or list holding no scene object, and the loader leaves null fields as the scene
    /// or prefab set them.
    /// </summary>
    public class UnityObjectConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return typeof(UnityEngine.Object).IsAssignableFrom(objectType) || ElementType(objectType) != null;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value is Component)
            {
                new ComponentConverter().WriteJson(writer, value, serializer);
                return;
            }
            var list = value as IList;
            if (list == null)
            {
                WriteReference(writer, value as GameObject);
                return;
            }
            if (!list.Cast<object>().Any(o => SceneID(o as GameObject) != null))
            {
                writer.WriteNull();
                return;
            }
            writer.WriteStartArray();
            foreach (var item in list)
            {
                WriteReference(writer, item as GameObject);
            }
            writer.WriteEndArray();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null) return existingValue;
            if (typeof(Component).IsAssignableFrom(objectType)) return new ComponentConverter().ReadJson(reader, objectType, existingValue, serializer);
            var token = JToken.Load(reader);
            var elementType = ElementType(objectType);
            if (elementType == null)
            {
                return token.Type == JTokenType.Object && objectType.IsAssignableFrom(typeof(GameObject)) ? Read(token) : existingValue;
            }
            if (token.Type != JTokenType.Array) return existingValue;
            var items = token.Select(t => t.Type == JTokenType.Object ? Read(t) : null).ToArray();
            if (objectType.IsArray)
            {
                var array = Array.CreateInstance(elementType, items.Length);
                for (int i = 0; i < items.Length; i++) array.SetValue(items[i], i);
                return array;
            }
            var result = (IList)Activator.CreateInstance(objectType);
            foreach (var item in items) result.Add(item);
            return result;
        }

        /// <summary>The element type of an array or list of Unity objects, else null.</summary>
        private static Type ElementType(Type type)
        {
            var element = type.IsArray ? type.GetElementType()
                : type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>) ? type.GetGenericArguments()[0] : null;
            return element != null && typeof(UnityEngine.Object).IsAssignableFrom(element) ? element : null;
        }

        /// <summary>The ID of a scene object; null for an asset or prefab (no Identifier, or a prefab's own).</summary>
        private static string SceneID(GameObject go)
        {
            var identifier = go != null ? go.GetComponent<Identifier>() : null;
            return identifier != null && !identifier.IsPrefab && !string.IsNullOrEmpty(identifier.ID) ? identifier.ID : null;
        }

        /// <summary>The prefab ID of a prefab the object tracker knows by it; null for anything else.</summary>
        private static string PrefabID(GameObject go)
        {
            var identifier = go != null ? go.GetComponent<Identifier>() : null;
            return identifier != null && identifier.IsPrefab && !string.IsNullOrEmpty(identifier.PrefabID)
                && Engine.ObjectTracker.GetPrefabFromIdentifier(identifier.PrefabID) == go ? identifier.PrefabID : null;
        }

        private static void WriteReference(JsonWriter writer, GameObject go)
        {
            var id = SceneID(go);
            var prefabID = PrefabID(go);
            if (id != null)
            {
                new JObject { { "id", id } }.WriteTo(writer);
            }
            else if (prefabID != null)
            {
                new JObject { { "prefab", prefabID } }.WriteTo(writer);
            }
            else
            {
                writer.WriteNull();
            }
        }

        /// <summary>The object a written reference names: a prefab by its prefab ID, else a scene object by its ID.</summary>
        private static GameObject Read(JToken token)
        {
            var prefabID = token.Value<string>("prefab");
            return prefabID != null ? Engine.ObjectTracker.GetPrefabFromIdentifier(prefabID) : Find(token.Value<string>("id"));
        }

        /// <summary>The object of that ID: among those the loader recreated, else in the scene.</summary>
        internal static GameObject Find(string id)
        {
            var loader = UnityEngine.Object.FindObjectOfType<LoadGame>();
            Identifier identifier;
            if (loader != null && loader.Identifiers != null && loader.Identifiers.TryGetValue(id, out identifier) && identifier != null)
            {
                return identifier.gameObject;
            }
            identifier = UnityEngine.Object.FindObjectsOfType<Identifier>().FirstOrDefault(i => i.ID == id);
            return identifier != null ? identifier.gameObject : null;
        }
    }
}
