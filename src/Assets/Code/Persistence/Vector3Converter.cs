/*
 * Converts Unity's small value types to and from JSON objects of named floats: x, y, z and w for
 * vectors and quaternions, and r, g, b and a for colours. WriteJson chooses the fields by the
 * runtime type of the value, while ReadJson chooses them by the requested type. The two therefore
 * cover the same five types that CanConvert admits.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Assets.Code.Persistence
{
    /// <summary>
    /// Writes Unity's vector types, quaternions and colours as their plain components.
    /// </summary>
    public class Vector3Converter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(Vector2) || objectType == typeof(Vector3) || objectType == typeof(Vector4)
                || objectType == typeof(Quaternion) || objectType == typeof(Color);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var o = new JObject();
            if (value is Vector2)
            {
                var v = (Vector2)value;
                o["x"] = v.x; o["y"] = v.y;
            }
            else if (value is Vector3)
            {
                var v = (Vector3)value;
                o["x"] = v.x; o["y"] = v.y; o["z"] = v.z;
            }
            else if (value is Vector4)
            {
                var v = (Vector4)value;
                o["x"] = v.x; o["y"] = v.y; o["z"] = v.z; o["w"] = v.w;
            }
            else if (value is Quaternion)
            {
                var q = (Quaternion)value;
                o["x"] = q.x; o["y"] = q.y; o["z"] = q.z; o["w"] = q.w;
            }
            else
            {
                // Any value not matched above is cast to Color. CanConvert admits only these five
                // types, so the cast holds for values this converter is given.
                var c = (Color)value;
                o["r"] = c.r; o["g"] = c.g; o["b"] = c.b; o["a"] = c.a;
            }
            o.WriteTo(writer);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var o = JObject.Load(reader);
            // A field absent from the JSON reads as 0. For example, {"x": 1} loaded as a Vector3
            // gives (1, 0, 0), and a colour saved without "a" loads fully transparent.
            Func<string, float> f = n => o[n] != null ? o[n].Value<float>() : 0f;
            if (objectType == typeof(Vector2)) return new Vector2(f("x"), f("y"));
            if (objectType == typeof(Vector3)) return new Vector3(f("x"), f("y"), f("z"));
            if (objectType == typeof(Vector4)) return new Vector4(f("x"), f("y"), f("z"), f("w"));
            if (objectType == typeof(Quaternion)) return new Quaternion(f("x"), f("y"), f("z"), f("w"));
            // Color is the one accepted type left once the four checks above fail.
            return new Color(f("r"), f("g"), f("b"), f("a"));
        }
    }
}
