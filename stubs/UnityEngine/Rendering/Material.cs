/* Stand-in for Unity's Material: a shader plus the values, keywords, override tags and render
   queue set on it. Values are kept per material; one never set reads as Unity's zero value
   (texture scale one). */
using System.Collections.Generic;

namespace UnityEngine
{
    public class Material : Object
    {
        private readonly Dictionary<int, Color> _colors;
        private readonly Dictionary<int, float> _floats;
        private readonly Dictionary<int, Texture> _textures;
        private readonly Dictionary<int, Vector2> _scales;
        private readonly Dictionary<int, Vector2> _offsets;
        private readonly HashSet<string> _keywords;
        private readonly Dictionary<string, string> _tags;
        // -1 means "the shader's queue", which is Geometry (2000) for every stand-in shader.
        private int _renderQueue = -1;

        public Material(Shader shader)
        {
            this.shader = shader;
            _colors = new Dictionary<int, Color>();
            _floats = new Dictionary<int, float>();
            _textures = new Dictionary<int, Texture>();
            _scales = new Dictionary<int, Vector2>();
            _offsets = new Dictionary<int, Vector2>();
            _keywords = new HashSet<string>();
            _tags = new Dictionary<string, string>();
        }

        // A copy that shares nothing with the source afterwards.
        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            _colors = new Dictionary<int, Color>(source._colors);
            _floats = new Dictionary<int, float>(source._floats);
            _textures = new Dictionary<int, Texture>(source._textures);
            _scales = new Dictionary<int, Vector2>(source._scales);
            _offsets = new Dictionary<int, Vector2>(source._offsets);
            _keywords = new HashSet<string>(source._keywords);
            _tags = new Dictionary<string, string>(source._tags);
            _renderQueue = source._renderQueue;
        }

        // Changing the shader keeps every value, so switching back finds them again.
        public Shader shader { get; set; }

        public int renderQueue
        {
            // In Unity an unset queue gives the shader's own queue, so a shader tagged
            // Queue=Transparent gives 3000 there; this stub gives 2000 whatever the shader, and
            // does so for any value below zero.
            get => _renderQueue >= 0 ? _renderQueue : 2000;
            set => _renderQueue = value;
        }

        public bool HasProperty(int nameID) => shader != null && shader.Declares(nameID);
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));

        public Color GetColor(int nameID) => _colors.TryGetValue(nameID, out Color value) ? value : default;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public void SetColor(int nameID, Color value) => _colors[nameID] = value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);

        public float GetFloat(int nameID) => _floats.TryGetValue(nameID, out float value) ? value : 0f;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public void SetFloat(int nameID, float value) => _floats[nameID] = value;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);

        public Texture GetTexture(int nameID) => _textures.TryGetValue(nameID, out Texture value) ? value : null;
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public void SetTexture(int nameID, Texture value) => _textures[nameID] = value;
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);

        public Vector2 GetTextureScale(int nameID) => _scales.TryGetValue(nameID, out Vector2 value) ? value : Vector2.one;
        public void SetTextureScale(int nameID, Vector2 value) => _scales[nameID] = value;
        public void SetTextureScale(string name, Vector2 value) => SetTextureScale(Shader.PropertyToID(name), value);

        public Vector2 GetTextureOffset(int nameID) => _offsets.TryGetValue(nameID, out Vector2 value) ? value : Vector2.zero;
        public void SetTextureOffset(int nameID, Vector2 value) => _offsets[nameID] = value;

        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);

        // An empty value removes the override, as in Unity.
        public void SetOverrideTag(string tag, string val)
        {
            if (string.IsNullOrEmpty(val)) _tags.Remove(tag);
            else _tags[tag] = val;
        }
    }
}
