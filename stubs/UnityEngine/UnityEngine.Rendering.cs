// Stand-in for UnityEngine.Rendering (core render pipeline: RenderPipelineManager's camera events, volumes,
// profiles and their parameters) and UnityEngine.Rendering.Universal (URP's camera data and the post-processing
// volume components the plug-in sets). Nothing is drawn: the engine fires beginCameraRendering and
// endCameraRendering around each enabled camera every frame; a VolumeProfile keeps the components added to it and
// each parameter keeps its value and override state.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
    }

    /// <summary>Passed to the camera events; there is nothing to render into.</summary>
    public struct ScriptableRenderContext
    {
    }

    public static class RenderPipelineManager
    {
        public static Il2CppSystem.Action<ScriptableRenderContext, Camera> beginCameraRendering { get; set; }

        public static Il2CppSystem.Action<ScriptableRenderContext, Camera> endCameraRendering { get; set; }

        /// <summary>One camera's render: the begin handlers, then (nothing drawn) the end handlers.</summary>
        internal static void RenderCamera(Camera camera)
        {
            var context = new ScriptableRenderContext();
            Il2CppSystem.Action<ScriptableRenderContext, Camera> begin = beginCameraRendering;
            Engine.Invoke("RenderPipelineManager.beginCameraRendering", () => begin?.Invoke(context, camera));
            Il2CppSystem.Action<ScriptableRenderContext, Camera> end = endCameraRendering;
            Engine.Invoke("RenderPipelineManager.endCameraRendering", () => end?.Invoke(context, camera));
        }
    }

    public sealed class Volume : MonoBehaviour
    {
        internal Volume() { }

        public bool isGlobal { get; set; }

        public float priority { get; set; }

        public float weight { get; set; } = 1f;

        public VolumeProfile sharedProfile { get; set; }
    }

    /// <summary>A set of volume components, at most one of each type.</summary>
    public sealed class VolumeProfile : ScriptableObject
    {
        private readonly List<VolumeComponent> _components = new List<VolumeComponent>();

        internal VolumeProfile() { }

        /// <summary>Adds a new component of the type; with <paramref name="overrides"/> every parameter starts
        /// overridden. A type already in the profile throws InvalidOperationException.</summary>
        public VolumeComponent Add(Il2CppSystem.Type type, bool overrides)
        {
            ThrowIfDestroyed();
            Type t = type?.Underlying ?? throw new ArgumentNullException(nameof(type));
            if (!typeof(VolumeComponent).IsAssignableFrom(t) || t.IsAbstract)
                throw new ArgumentException("Type " + t.FullName + " is not a volume component");
            foreach (VolumeComponent c in _components)
                if (c.GetType() == t) throw new InvalidOperationException("Component already exists in the volume");
            var component = (VolumeComponent)Engine.CreateScriptableObject(t);
            if (component == null) throw new InvalidOperationException("Could not create a volume component of type " + t.FullName);
            if (overrides) component.SetAllOverrides(true);
            _components.Add(component);
            return component;
        }

        /// <summary>Takes the component of the type out of the profile; a type it does not hold is ignored.</summary>
        public void Remove(Il2CppSystem.Type type)
        {
            ThrowIfDestroyed();
            _components.RemoveAll(c => c.GetType() == type.Underlying);
        }

        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            ThrowIfDestroyed();
            foreach (VolumeComponent c in _components)
            {
                if (c.GetType() == typeof(T) && c != null)
                {
                    component = (T)c;
                    return true;
                }
            }
            component = null;
            return false;
        }
    }

    /// <summary>Base of the post-processing components; its parameters are its public VolumeParameter properties.</summary>
    public class VolumeComponent : ScriptableObject
    {
        protected VolumeComponent() { }

        internal void SetAllOverrides(bool state)
        {
            foreach (PropertyInfo p in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
                if (typeof(VolumeParameter).IsAssignableFrom(p.PropertyType) && p.GetValue(this) is VolumeParameter parameter)
                    parameter.overrideState = state;
        }
    }

    public abstract class VolumeParameter
    {
        private protected VolumeParameter(bool overrideState)
        {
            this.overrideState = overrideState;
        }

        /// <summary>Whether this volume's value takes effect.</summary>
        public bool overrideState { get; set; }
    }

    public class VolumeParameter<T> : VolumeParameter
    {
        private T _value;

        private protected VolumeParameter(T value, bool overrideState) : base(overrideState)
        {
            _value = value;
        }

        public T value
        {
            get => _value;
            set => _value = Accept(value);
        }

        /// <summary>Sets the value and marks it overridden.</summary>
        public void Override(T x)
        {
            overrideState = true;
            value = x;
        }

        private protected virtual T Accept(T value) => value;
    }

    public class FloatParameter : VolumeParameter<float>
    {
        internal FloatParameter(float value) : base(value, false) { }
    }

    /// <summary>A float kept within [min, max].</summary>
    public class ClampedFloatParameter : FloatParameter
    {
        private readonly float _min;
        private readonly float _max;

        internal ClampedFloatParameter(float value, float min, float max) : base(value)
        {
            _min = min;
            _max = max;
        }

        private protected override float Accept(float value) => Mathf.Clamp(value, _min, _max);
    }

    public class ColorParameter : VolumeParameter<Color>
    {
        internal ColorParameter(Color value) : base(value, false) { }
    }

    public class BoolParameter : VolumeParameter<bool>
    {
        internal BoolParameter(bool value) : base(value, false) { }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public enum FilmGrainLookup
    {
        Thin1 = 0,
        Medium3 = 4,
    }

    public sealed class FilmGrainLookupParameter : VolumeParameter<FilmGrainLookup>
    {
        internal FilmGrainLookupParameter(FilmGrainLookup value) : base(value, false) { }
    }

    /// <summary>URP's per-camera settings; the game puts one on its main camera.</summary>
    public sealed class UniversalAdditionalCameraData : MonoBehaviour
    {
        internal UniversalAdditionalCameraData() { }

        public bool renderPostProcessing { get; set; }
    }

    public sealed class ColorAdjustments : VolumeComponent
    {
        private ColorAdjustments() { }

        public FloatParameter postExposure { get; } = new FloatParameter(0f);

        public ClampedFloatParameter contrast { get; } = new ClampedFloatParameter(0f, -100f, 100f);

        public ColorParameter colorFilter { get; } = new ColorParameter(new Color(1f, 1f, 1f, 1f));

        public ClampedFloatParameter hueShift { get; } = new ClampedFloatParameter(0f, -180f, 180f);

        public ClampedFloatParameter saturation { get; } = new ClampedFloatParameter(0f, -100f, 100f);
    }

    public sealed class Vignette : VolumeComponent
    {
        private Vignette() { }

        public ColorParameter color { get; } = new ColorParameter(new Color(0f, 0f, 0f, 1f));

        public ClampedFloatParameter intensity { get; } = new ClampedFloatParameter(0f, 0f, 1f);

        public ClampedFloatParameter smoothness { get; } = new ClampedFloatParameter(0.2f, 0.01f, 1f);

        public BoolParameter rounded { get; } = new BoolParameter(false);
    }

    public sealed class FilmGrain : VolumeComponent
    {
        private FilmGrain() { }

        public FilmGrainLookupParameter type { get; } = new FilmGrainLookupParameter(FilmGrainLookup.Thin1);

        public ClampedFloatParameter intensity { get; } = new ClampedFloatParameter(0f, 0f, 1f);
    }

    public sealed class ChromaticAberration : VolumeComponent
    {
        private ChromaticAberration() { }

        public ClampedFloatParameter intensity { get; } = new ClampedFloatParameter(0f, 0f, 1f);
    }

    public sealed class LensDistortion : VolumeComponent
    {
        private LensDistortion() { }

        public ClampedFloatParameter intensity { get; } = new ClampedFloatParameter(0f, -1f, 1f);

        public ClampedFloatParameter scale { get; } = new ClampedFloatParameter(1f, 0.01f, 5f);
    }
}
