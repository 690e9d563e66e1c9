// Stand-in for the engine's ScriptableObject: data assets created with CreateInstance (Awake and OnEnable run).
using System;

namespace UnityEngine;

public class ScriptableObject : Object
{
    public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
    public static ScriptableObject CreateInstance(Type type)
    {
        var so = (ScriptableObject)Activator.CreateInstance(type, true);
        EngineLoop.Call(so, "Awake");
        EngineLoop.Call(so, "OnEnable");
        return so;
    }
}
