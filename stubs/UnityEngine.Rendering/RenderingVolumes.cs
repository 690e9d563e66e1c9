// Stand-in for the engine's volume framework: VolumeParameter<T>, VolumeComponent, VolumeProfile (Add/Has),
// Volume, VolumeStack and VolumeManager, whose Update evaluates enabled volumes on the mask's layers in priority order
// (overridden parameters of active components win; weights are taken as full).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;

namespace UnityEngine.Rendering;

public abstract class VolumeParameter
{
    public virtual bool overrideState { get; set; }
    internal abstract void SetFrom(VolumeParameter other);
}

public class VolumeParameter<T> : VolumeParameter
{
    public VolumeParameter() { }
    public VolumeParameter(T value, bool overrideState = false) { this.value = value; this.overrideState = overrideState; }
    public virtual T value { get; set; }
    public void Override(T x) { overrideState = true; value = x; }
    internal override void SetFrom(VolumeParameter other) => value = ((VolumeParameter<T>)other).value;
    public override string ToString() => $"{value} ({overrideState})";
}

public class BoolParameter : VolumeParameter<bool> { public BoolParameter(bool value, bool overrideState = false) : base(value, overrideState) { } }
public class IntParameter : VolumeParameter<int> { public IntParameter(int value, bool overrideState = false) : base(value, overrideState) { } }
public class FloatParameter : VolumeParameter<float> { public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { } }
public class ColorParameter : VolumeParameter<Color> { public ColorParameter(Color value, bool overrideState = false) : base(value, overrideState) { } }

public class VolumeComponent : ScriptableObject
{
    public bool active = true;
    ReadOnlyCollection<VolumeParameter> parameterList;

    public ReadOnlyCollection<VolumeParameter> parameters => parameterList ??= GetType()
        .GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
        .Where(f => typeof(VolumeParameter).IsAssignableFrom(f.FieldType)).OrderBy(f => f.MetadataToken)
        .Select(f => (VolumeParameter)f.GetValue(this)).Where(p => p != null).ToList().AsReadOnly();

    public void SetAllOverridesTo(bool state) { foreach (var p in parameters) p.overrideState = state; }

    /// <summary>Writes this component's overridden parameters into the stack component <paramref name="state"/>.</summary>
    public virtual void Override(VolumeComponent state, float interpFactor)
    {
        // interpFactor is ignored, and each overridden value is copied whole; Unity's
        // VolumeComponent blends the stack's value toward this one by that factor.
        for (int i = 0; i < parameters.Count; i++)
            if (parameters[i].overrideState) { state.parameters[i].overrideState = true; state.parameters[i].SetFrom(parameters[i]); }
    }

    internal VolumeComponent Copy()
    {
        var copy = (VolumeComponent)CreateInstance(GetType());
        copy.active = active; copy.name = name;
        for (int i = 0; i < parameters.Count; i++) { copy.parameters[i].SetFrom(parameters[i]); copy.parameters[i].overrideState = parameters[i].overrideState; }
        return copy;
    }
}

public sealed class VolumeProfile : ScriptableObject
{
    public List<VolumeComponent> components = new();

    public T Add<T>(bool overrides = false) where T : VolumeComponent => (T)Add(typeof(T), overrides);
    public VolumeComponent Add(Type type, bool overrides = false)
    {
        if (Has(type)) throw new InvalidOperationException("Component already exists in the volume");
        var component = (VolumeComponent)CreateInstance(type);
        component.SetAllOverridesTo(overrides);
        components.Add(component);
        return component;
    }
    public bool Has(Type type) => components.Any(c => c != null && c.GetType() == type);
}

public class Volume : MonoBehaviour
{
    public bool isGlobal = true;
    public float priority;
    public float weight = 1f;
    public VolumeProfile sharedProfile;
    VolumeProfile instance;

    // Reading profile gives this volume its own copy of the shared profile, as the engine does.
    public VolumeProfile profile
    {
        get
        {
            if (instance != null) return instance;
            instance = ScriptableObject.CreateInstance<VolumeProfile>();
            if (sharedProfile != null)
            {
                instance.name = sharedProfile.name + " (Instance)";
                foreach (var c in sharedProfile.components) if (c != null) instance.components.Add(c.Copy());
            }
            return instance;
        }
        set => instance = value;
    }
    public bool HasInstantiatedProfile() => instance != null;
}

public sealed class VolumeStack : IDisposable
{
    internal readonly Dictionary<Type, VolumeComponent> components = new();
    public T GetComponent<T>() where T : VolumeComponent => (T)GetComponent(typeof(T));
    public VolumeComponent GetComponent(Type type)
    {
        // A component is created the first time its type is asked for; Unity's stack holds one
        // component for every VolumeComponent type from the moment it is created.
        if (!components.TryGetValue(type, out var c) || c == null) components[type] = c = (VolumeComponent)ScriptableObject.CreateInstance(type);
        return c;
    }
    public void Dispose() { foreach (var c in components.Values) Object.Destroy(c); components.Clear(); }
}

public sealed class VolumeManager
{
    public static VolumeManager instance { get; } = new();
    readonly Dictionary<Type, VolumeComponent> defaults = new();

    public VolumeStack CreateStack() => new();
    public void DestroyStack(VolumeStack stack) => stack?.Dispose();

    public void Update(VolumeStack stack, Transform trigger, LayerMask layerMask)
    {
        foreach (var (type, component) in stack.components)
        {
            if (!defaults.TryGetValue(type, out var fresh) || fresh == null) defaults[type] = fresh = (VolumeComponent)ScriptableObject.CreateInstance(type);
            for (int i = 0; i < component.parameters.Count; i++) { component.parameters[i].SetFrom(fresh.parameters[i]); component.parameters[i].overrideState = false; }
        }
        var volumes = Object.FindObjectsByType<Volume>(FindObjectsSortMode.None)
            .Where(v => v.isActiveAndEnabled && v.weight > 0f && (layerMask.value & (1 << v.gameObject.layer)) != 0)
            .OrderBy(v => v.priority);
        foreach (var volume in volumes)
        {
            var profile = volume.HasInstantiatedProfile() ? volume.profile : volume.sharedProfile;
            if (profile == null) continue;
            // A local volume counts only when the trigger lies inside an enabled collider's
            // bounding box; Unity measures distance to the collider itself and blends the volume
            // in over its blendDistance.
            if (!volume.isGlobal && (trigger == null || !volume.GetComponents<Collider>().Any(c => c.enabled && c.bounds.Contains(trigger.position))))
                continue;
            foreach (var component in profile.components)
                if (component != null && component.active) component.Override(stack.GetComponent(component.GetType()), volume.weight);
        }
    }
}
