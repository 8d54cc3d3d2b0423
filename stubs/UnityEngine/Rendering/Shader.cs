/* Stand-in for Unity's Shader: a named shader with the properties it declares, the property ids
   and the global shader values. The host makes shaders with a stand-in-only constructor, since in
   Unity they come from the build. */
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> _ids = new Dictionary<string, int>();
        private static readonly Dictionary<int, Vector4> _globalVectors = new Dictionary<int, Vector4>();
        private readonly HashSet<int> _properties = new HashSet<int>();

        // Stand-in only: Material.HasProperty answers from the properties named here.
        public Shader(string name, params string[] properties)
        {
            this.name = name;
            foreach (string property in properties) _properties.Add(PropertyToID(property));
        }

        internal bool Declares(int nameID) => _properties.Contains(nameID);

        // One id per name for the whole session, as in Unity.
        public static int PropertyToID(string name)
        {
            if (!_ids.TryGetValue(name, out int id))
            {
                id = _ids.Count + 1;
                _ids[name] = id;
            }
            return id;
        }

        // Only shaders that are loaded (live, not destroyed) can be found.
        public static Shader Find(string name) =>
            Array.Find(Resources.FindObjectsOfTypeAll<Shader>(), s => s.name == name);

        public static void SetGlobalVector(int nameID, Vector4 value) => _globalVectors[nameID] = value;

        public static Vector4 GetGlobalVector(int nameID) =>
            _globalVectors.TryGetValue(nameID, out Vector4 value) ? value : default;

        public static Vector4 GetGlobalVector(string name) => GetGlobalVector(PropertyToID(name));

        // Ids stay, as they would for the rest of a Unity session.
        internal static void ResetGlobals() => _globalVectors.Clear();
    }
}
