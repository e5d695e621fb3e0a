// Stand-in for UnityEngine.Material, MaterialGlobalIlluminationFlags and Shader (Unity engine; not available here). Keeps the values set on it.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum MaterialGlobalIlluminationFlags
    {
        None = 0,
        RealtimeEmissive = 1,
        BakedEmissive = 2,
        EmissiveIsBlack = 4,
        AnyEmissive = 3
    }

    /// <summary>
    /// Find never gives null here, even for a name no shader has, where Unity's Shader.Find returns
    /// null.
    /// </summary>
    public class Shader : Object
    {
        // No shaders are compiled here: Find gives a shader that only carries its name.
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        private Dictionary<string, object> _properties = new Dictionary<string, object>();
        private HashSet<string> _keywords = new HashSet<string>();
        private Dictionary<string, string> _tags = new Dictionary<string, string>();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : "";
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            globalIlluminationFlags = source.globalIlluminationFlags;
            _properties = new Dictionary<string, object>(source._properties);
            _keywords = new HashSet<string>(source._keywords);
            _tags = new Dictionary<string, string>(source._tags);
        }

        internal Material() : this((Shader)null) { }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = -1;
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;

        public Color color
        {
            get { return GetColor("_Color"); }
            set { SetColor("_Color", value); }
        }

        public Texture mainTexture
        {
            get { return GetTexture("_MainTex"); }
            set { SetTexture("_MainTex", value); }
        }

        private T Get<T>(string name, T fallback)
        {
            object v;
            return _properties.TryGetValue(name, out v) && v is T ? (T)v : fallback;
        }

        // A property counts as present once it has been set (there is no shader source to ask).
        public bool HasProperty(string name) => _properties.ContainsKey(name);

        public void SetColor(string name, Color value) { _properties[name] = (Vector4)value; }
        public Color GetColor(string name) => Get(name, (Vector4)Color.white);
        public void SetVector(string name, Vector4 value) { _properties[name] = value; }
        public Vector4 GetVector(string name) => Get(name, new Vector4());
        public void SetFloat(string name, float value) { _properties[name] = value; }
        public void SetInt(string name, int value) { _properties[name] = (float)value; }
        public void SetTexture(string name, Texture value) { _properties[name] = value; }
        public Texture GetTexture(string name) => Get<Texture>(name, null);

        public void EnableKeyword(string keyword) { _keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { _keywords.Remove(keyword); }

        public void SetOverrideTag(string tag, string val) { _tags[tag] = val; }
    }
}
