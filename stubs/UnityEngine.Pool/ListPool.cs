// Stand-in for the engine's UnityEngine.Pool collection pools: src/ only names the namespace (a using), so ListPool<T>
// stays empty.
namespace UnityEngine.Pool;

public static class ListPool<T>
{
}
