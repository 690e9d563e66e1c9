// Stand-in for the engine's Animator: keeps its parameters; there are no clips to play.
using System.Collections.Generic;

namespace UnityEngine;

public class Animator : Behaviour
{
    readonly Dictionary<string, object> parameters = new();

    public bool isInitialized => awoken && !destroyed;

    public void SetBool(string name, bool value) => parameters[name] = value;
    public bool GetBool(string name) => parameters.TryGetValue(name, out var v) && v is bool b && b;
    public void SetFloat(string name, float value) => parameters[name] = value;
    public void SetTrigger(string name) => parameters[name] = true;
    public void Rebind() => parameters.Clear();
    public void Update(float deltaTime) { }
}
