// Stand-in for the engine's Font: a named font (a file path when made from one), kept as given.
namespace UnityEngine;

public sealed class Font : Object
{
    public Font() { }
    public Font(string name) { this.name = name; }
}
