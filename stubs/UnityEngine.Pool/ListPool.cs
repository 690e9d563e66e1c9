// Stand-in for the engine's UnityEngine.Pool collection pools: ListPool<T> hands out cleared lists and takes them back.
using System.Collections.Generic;

namespace UnityEngine.Pool;

public static class ListPool<T>
{
    static readonly Stack<List<T>> pool = new();
    public static List<T> Get() { lock (pool) return pool.Count > 0 ? pool.Pop() : new List<T>(); }
    public static void Release(List<T> toRelease) { toRelease.Clear(); lock (pool) pool.Push(toRelease); }
}
