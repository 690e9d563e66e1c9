// Stand-in for the engine's input system: InputSystem.actions (the project-wide action asset, set by the stand-in host),
// InputActionAsset.FindAction, InputAction (ReadValue, IsPressed, performed) and its CallbackContext.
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

    public string name { get; }

    public event Action<CallbackContext> performed;

    public TValue ReadValue<TValue>() where TValue : struct => value is TValue v ? v : default;
    public bool IsPressed() => pressed;

    public readonly struct CallbackContext
    {
    }
}
