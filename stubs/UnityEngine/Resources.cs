// Stand-in for the engine's Resources: there are no resource files, only the objects that exist.
using System.Linq;

namespace UnityEngine;

public static class Resources
{
    public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Find(typeof(T), true).Cast<T>().ToArray();
}
