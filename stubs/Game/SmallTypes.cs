// Stand-in for small host game types that src/ names: causes of death, screen shake kinds, the quick menu,
// the breaker box, the company cruiser's back door and the AI search routine.
using System.Collections.Generic;
using UnityEngine;

public enum CauseOfDeath { Unknown, Gravity = 2, Strangulation = 4, Mauling = 6, Drowning = 9, Abandoned }

public enum ScreenShakeType { Small }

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
    public bool spawnUsed;
}
