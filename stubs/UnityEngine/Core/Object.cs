/* Stand-in for Unity's Object, HideFlags, FindObjectsSortMode and Resources: every object made is
 * kept in a live list until Destroy, which the Find calls search; a destroyed object compares
 * equal to null, as Unity's == does. */
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        DontUnloadUnusedAsset = 32,
    }

    public enum FindObjectsSortMode
    {
        None,
    }

    public class Object
    {
        // Creation order, so searches return objects in a stable order.
        private static readonly List<Object> _live = new List<Object>();
        private static int _nextId;
        private readonly int _id = ++_nextId;
        private string _name = "";
        private bool _destroyed;

        public Object()
        {
            _live.Add(this);
        }

        // A component's name is its GameObject's, so the name lives on the object NameOwner gives.
        public string name
        {
            get => NameOwner._name;
            set => NameOwner._name = value ?? "";
        }

        public HideFlags hideFlags { get; set; }

        internal virtual Object NameOwner => this;

        internal static IEnumerable<Object> Live => _live;


        // Unity destroys at the end of the frame; here it happens at once, which the plug-in's
        // null checks handle the same way.
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject gameObject) gameObject.DestroyHierarchy();
            else if (obj is Component component) component.gameObject.RemoveComponent(component);
            else obj.Kill();
        }

        // Unity throws when a script writes through a reference to a destroyed object.
        internal void ThrowIfDestroyed()
        {
            if (_destroyed)
                throw new MissingReferenceException($"The object of type '{GetType().Name}' has been destroyed but you are still trying to access it.");
        }

        internal void Kill()
        {
            _destroyed = true;
            _live.Remove(this);
        }

        // For FrameLoop.Reset: whatever survived its Destroy pass is dropped and reads as null.
        internal static void ForgetAll()
        {
            foreach (Object o in _live) o._destroyed = true;
            _live.Clear();
        }

        // Components (disabled Behaviours included) and GameObjects, but no assets.
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            var found = new List<T>();
            foreach (Object o in _live) if (o is T t && (o is Component || o is GameObject)) found.Add(t);
            return found.ToArray();
        }

        public static T FindAnyObjectByType<T>() where T : Object
        {
            T[] found = FindObjectsByType<T>(FindObjectsSortMode.None);
            return found.Length > 0 ? found[0] : null;
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a._destroyed;
            bool bNull = b is null || b._destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        // As Unity's: live objects by reference, a destroyed one equal to null.
        public override bool Equals(object other)
        {
            if (other != null && !(other is Object)) return false;
            return this == (Object)other;
        }

        public override int GetHashCode() => _id;
    }

    public static class Resources
    {
        // Every live object of the type, whether or not its GameObject is active, assets included.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var found = new List<T>();
            foreach (Object o in Object.Live) if (o is T t) found.Add(t);
            return found.ToArray();
        }
    }

    public class MissingReferenceException : Exception
    {
        public MissingReferenceException(string message) : base(message) { }
    }
}
