/* Stand-in for Unity's GameObject, Component, Behaviour and MonoBehaviour: objects with components
 * and a transform hierarchy, AddComponent (calling Awake), lookups and Destroy. Nothing here makes
 * an object inactive, so every object is active. */
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();
        private bool _dying;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
        }

        public Transform transform { get; }
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";


        // Unity makes components through the engine; here any constructor, public or not, will do.
        public T AddComponent<T>() where T : Component
        {
            var component = (T)Activator.CreateInstance(typeof(T), nonPublic: true);
            Attach(component);
            if (component is MonoBehaviour behaviour) FrameLoop.Send(behaviour, "Awake");
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in _components) if (c is T t) return t;
            return default;
        }

        // Unity clears the list first; with every object active, includeInactive changes nothing.
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            Collect(result);
        }

        private void Collect<T>(List<T> result)
        {
            foreach (Component c in _components) if (c is T t) result.Add(t);
            for (int i = 0; i < transform.childCount; i++) transform.GetChild(i).gameObject.Collect(result);
        }

        private void Attach(Component component)
        {
            component.Owner = this;
            _components.Add(component);
        }

        // Children first, then this object's components.
        internal void DestroyHierarchy()
        {
            if (_dying) return;
            _dying = true;
            foreach (Transform child in transform.Children()) child.gameObject.DestroyHierarchy();
            foreach (Component c in _components.ToArray()) if (!(c is Transform)) RemoveComponent(c);
            transform.SetParent(null, false);
            _components.Clear();
            transform.Kill();
            Kill();
        }

        // Unity refuses to destroy a Transform on its own.
        internal void RemoveComponent(Component component)
        {
            if (component is Transform || !_components.Remove(component)) return;
            if (component is MonoBehaviour b) FrameLoop.Send(b, "OnDestroy");
            component.Kill();
        }
    }

    public class Component : Object
    {
        internal GameObject Owner;

        public GameObject gameObject => Owner;
        public Transform transform => Owner.transform;

        internal override Object NameOwner => Owner is null ? this : Owner;

        public T GetComponent<T>() => Owner.GetComponent<T>();

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) =>
            Owner.GetComponentsInChildren(includeInactive, result);
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled;
    }

    public class MonoBehaviour : Behaviour
    {
    }
}
