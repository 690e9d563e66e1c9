// Stand-in for the engine's input system: InputSystem.actions (the project-wide action asset, set by the stand-in host),
// InputActionAsset.FindAction, InputAction (ReadValue, IsPressed, started/performed/canceled) and its CallbackContext.
// Drive(value) is the stand-in's device: it sets the action's value and raises the callbacks a device change would.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.InputSystem;

public enum InputActionPhase { Disabled, Waiting, Started, Performed, Canceled }

public static class InputSystem
{
    public static InputActionAsset actions { get; set; }
}

public class InputActionAsset : ScriptableObject
{
    readonly List<InputAction> list = new();
    public IEnumerable<InputAction> actions => list;

    /// <summary>Stand-in: adds an action named <paramref name="name"/> to the asset.</summary>
    public InputAction AddAction(string name) { var action = new InputAction(name); list.Add(action); return action; }

    public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
    {
        string name = actionNameOrId?.Split('/').Last();
        var action = list.FirstOrDefault(a => string.Equals(a.name, name, StringComparison.OrdinalIgnoreCase));
        if (action == null && throwIfNotFound) throw new ArgumentException($"No action '{actionNameOrId}' in '{this.name}'");
        return action;
    }
}

public sealed class InputAction
{
    object value;
    bool pressed;

    public InputAction(string name = null) { this.name = name ?? ""; }
    public string name { get; }
    public InputActionPhase phase { get; private set; } = InputActionPhase.Waiting;

    public event Action<CallbackContext> started, performed, canceled;

    public TValue ReadValue<TValue>() where TValue : struct => value is TValue v ? v : default;
    public object ReadValueAsObject() => value;
    public bool IsPressed() => pressed;

    /// <summary>Stand-in device input: a bool, float or vector value; actuation of 0.5 or more presses the action.</summary>
    public void Drive(object newValue)
    {
        value = newValue;
        float actuation = newValue switch { bool b => b ? 1f : 0f, float f => Math.Abs(f), Vector2 v => v.magnitude, Vector3 v => v.magnitude, _ => 0f };
        bool now = actuation >= 0.5f || newValue is Vector2 or Vector3 && actuation > 0f;
        if (now)
        {
            if (!pressed) { pressed = true; phase = InputActionPhase.Started; started?.Invoke(new CallbackContext(this)); }
            phase = InputActionPhase.Performed; performed?.Invoke(new CallbackContext(this));
        }
        else if (pressed)
        {
            pressed = false; phase = InputActionPhase.Canceled; canceled?.Invoke(new CallbackContext(this));
            phase = InputActionPhase.Waiting;
        }
    }

    public readonly struct CallbackContext
    {
        readonly InputAction source;
        readonly InputActionPhase at;
        public CallbackContext(InputAction action) { source = action; at = action?.phase ?? InputActionPhase.Disabled; }
        public InputAction action => source;
        public InputActionPhase phase => at;
        public bool started => at == InputActionPhase.Started;
        public bool performed => at == InputActionPhase.Performed;
        public bool canceled => at == InputActionPhase.Canceled;
        public double time => Time.unscaledTime;
        public TValue ReadValue<TValue>() where TValue : struct => source != null ? source.ReadValue<TValue>() : default;
        public bool ReadValueAsButton() => source != null && source.IsPressed();
    }
}
