// Stand-in for the engine's input system: InputSystem.actions (the project-wide action asset, set by the stand-in host),
// InputActionAsset.AddAction/FindAction, InputAction (ReadValue, IsPressed, performed) and its CallbackContext; Drive
// stands in for a device.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.InputSystem;

public static class InputSystem
{
    public static InputActionAsset actions { get; set; }
}

public class InputActionAsset : ScriptableObject
{
    readonly List<InputAction> list = new();

    public InputAction AddAction(string name)
    {
        var action = new InputAction(name);
        list.Add(action);
        return action;
    }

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

    public InputAction(string name) => this.name = name;

    public string name { get; }

    public event Action<CallbackContext> performed;

    public TValue ReadValue<TValue>() where TValue : struct => value is TValue v ? v : default;
    public bool IsPressed() => pressed;

    /// <summary>What a device does: sets the value and the press; a new press performs the action.</summary>
    public void Drive(object value, bool press)
    {
        bool performs = press && !pressed;
        this.value = value;
        pressed = press;
        if (performs) performed?.Invoke(default);
    }

    public readonly struct CallbackContext
    {
    }
}
