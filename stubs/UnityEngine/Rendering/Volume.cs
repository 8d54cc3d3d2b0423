/* Stand-in for the volume framework of Unity's scriptable render pipelines: volumes, profiles,
   components and their parameters, holding the values and weights the plug-in sets. Nothing is
   blended or drawn. */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.Rendering
{
    public class Volume : Behaviour
    {
        public bool isGlobal = true;
        public float priority;
        public float weight = 1f;
        public VolumeProfile sharedProfile;
    }

    public sealed class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        // One component of each type; every parameter starts overridden or not as asked.
        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            if (components.Exists(c => c.GetType() == typeof(T)))
                throw new InvalidOperationException("Component already exists in the volume");
            var component = CreateInstance<T>();
            component.SetAllOverridesTo(overrides);
            components.Add(component);
            return component;
        }
    }

    public class VolumeComponent : ScriptableObject
    {
        // Unity finds a component's parameters among its fields, as here.
        public void SetAllOverridesTo(bool state)
        {
            const BindingFlags fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            foreach (FieldInfo field in GetType().GetFields(fields))
                if (field.GetValue(this) is VolumeParameter parameter) parameter.overrideState = state;
        }
    }

    public abstract class VolumeParameter
    {
        // Only an overridden parameter takes part in the blend.
        public bool overrideState { get; set; }
    }

    public class VolumeParameter<T> : VolumeParameter
    {
        protected T m_Value;

        protected VolumeParameter(T value, bool overrideState)
        {
            m_Value = value;
            this.overrideState = overrideState;
        }

        public virtual T value
        {
            get => m_Value;
            set => m_Value = value;
        }

        // Writes the field directly, as Unity does, so no clamp applies.
        public void Override(T x)
        {
            overrideState = true;
            m_Value = x;
        }
    }

    public class BoolParameter : VolumeParameter<bool>
    {
        public BoolParameter(bool value, bool overrideState = false) : base(value, overrideState)
        {
        }
    }

    public class FloatParameter : VolumeParameter<float>
    {
        public FloatParameter(float value, bool overrideState = false) : base(value, overrideState)
        {
        }
    }

    public class ClampedFloatParameter : FloatParameter
    {
        public float min;
        public float max;

        public ClampedFloatParameter(float value, float min, float max, bool overrideState = false)
            : base(value, overrideState)
        {
            this.min = min;
            this.max = max;
        }

        public override float value
        {
            get => m_Value;
            set => m_Value = Mathf.Clamp(value, min, max);
        }
    }

    public class ColorParameter : VolumeParameter<Color>
    {
        public ColorParameter(Color value, bool overrideState = false) : base(value, overrideState)
        {
        }
    }

    public class Vector2Parameter : VolumeParameter<Vector2>
    {
        public Vector2Parameter(Vector2 value, bool overrideState = false) : base(value, overrideState)
        {
        }
    }
}
