// Stand-in for the engine's script attributes that the code uses.
using System;

namespace UnityEngine;

[AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }

// Lower orders run their Update/LateUpdate/FixedUpdate first (EngineLoop keeps behaviours sorted by it).
[AttributeUsage(AttributeTargets.Class)]
public sealed class DefaultExecutionOrder : Attribute { public int order { get; } public DefaultExecutionOrder(int order) => this.order = order; }
