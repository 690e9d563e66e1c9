// Stand-in for small host game types that src/ names: causes of death, screen shake kinds, the quick menu,
// the breaker box, the company cruiser's back door and the AI search routine.
using System.Collections.Generic;
using UnityEngine;

public enum CauseOfDeath { Unknown, Bludgeoning, Gravity, Blast, Strangulation, Suffocation, Mauling, Gunshots, Crushing, Drowning, Abandoned, Electrocution }

public enum ScreenShakeType { Small, Big, Long, VeryStrong }

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
}

public class BreakerBox : MonoBehaviour
{
    public bool isPowerOn = true;
}

public class VehicleController : MonoBehaviour
{
    public bool backDoorOpen;
}

/// <summary>One search over a set of AI nodes (EnemyAI.StartSearch / StopSearch).</summary>
public class AISearchRoutine
{
    public bool inProgress;
    public bool loopSearch = true;
    public float searchWidth = 200f;
    public Vector3 currentSearchStartPosition;
    public GameObject currentTargetNode;
    public List<GameObject> unsearchedNodes = new();
}

/// <summary>A scrap spawn point inside the facility (RoundManager.SpawnScrapInLevel).</summary>
public class RandomScrapSpawn : MonoBehaviour
{
    public float itemSpawnRange = 1f;
    public bool spawnUsed;
}
