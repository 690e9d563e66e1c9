// Stand-in for the engine's Component, Behaviour and MonoBehaviour (lifecycle calls, enabled, coroutines).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine;

public class Component : Object
{
    internal bool awoken;

    public Component()
    {
        if (GameObject.constructing is { } go) { gameObject = go; transform = go.transform; }
    }

    public GameObject gameObject { get; internal set; }
    public Transform transform { get; internal set; }
    internal override string GetName() => gameObject != null ? gameObject.name : base.GetName();
    internal override void SetName(string value) { if (gameObject != null) gameObject.name = value; else base.SetName(value); }

    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
    public T[] GetComponents<T>() => gameObject.GetComponents<T>();
    public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>(false);
    public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>(false);
    public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>(false);

    // Destroy(component): OnDisable, OnDestroy, then detached from its object.
    internal void DestroyComponent()
    {
        if (this is MonoBehaviour mb) EngineLoop.StopAll(mb);
        if (this is Behaviour b && b.onEnableCalled) { b.onEnableCalled = false; EngineLoop.Call(this, "OnDisable"); }
        if (awoken) EngineLoop.Call(this, "OnDestroy");
        destroyed = true;
        gameObject?.components.Remove(this);
    }
}

public class Behaviour : Component
{
    internal bool enabledField = true;
    internal bool onEnableCalled;

    public bool enabled
    {
        get => enabledField;
        set
        {
            if (enabledField == value) return;
            enabledField = value;
            if (destroyed || gameObject == null || !awoken || !gameObject.activeInHierarchy) return;
            if (value && !onEnableCalled) { onEnableCalled = true; EngineLoop.Call(this, "OnEnable"); }
            else if (!value && onEnableCalled) { onEnableCalled = false; EngineLoop.Call(this, "OnDisable"); }
        }
    }
    public bool isActiveAndEnabled => enabledField && gameObject != null && !destroyed && gameObject.activeInHierarchy;
}

public class MonoBehaviour : Behaviour
{
    internal bool started;
    internal readonly List<Coroutine> coroutines = new();

    public Coroutine StartCoroutine(IEnumerator routine)
    {
        if (routine == null) throw new NullReferenceException("routine is null");
        if (destroyed || gameObject == null || !gameObject.activeInHierarchy)
        {
            Debug.LogError($"Coroutine couldn't be started because the game object '{name}' is inactive!");
            return null;
        }
        var co = new Coroutine(this, routine);
        coroutines.Add(co);
        EngineLoop.StartRoutine(co);
        return co;
    }

    /// <summary>
    /// Only the Coroutine overload exists here. Unity also lets a coroutine be stopped by its
    /// IEnumerator or method name, and stops them all at once with StopAllCoroutines.
    /// </summary>
    public void StopCoroutine(Coroutine routine) { if (routine != null) routine.Stop(); }
}
