// Stand-in for the host game's item asset (Item): name, prefab, value range and carry weight.
using UnityEngine;

public class Item : ScriptableObject
{
    public GameObject spawnPrefab;
    public int minValue = 10;
    public int maxValue = 60;
    /// <summary>Carry weight as the game stores it: 1 is weightless, 1.1 adds ten percent.</summary>
    public float weight = 1f;
    public bool twoHanded;
    public float verticalOffset = 0.1f;
}
