// Stand-in for the host game's holdable item (GrabbableObject): follows the hand that holds it, falls to its target
// floor position when dropped (positions in its parent's space, as the game keeps them), and carries a scrap value.
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public bool grabbable = true;
    public bool isHeld;
    public bool isPocketed;
    public bool heldByPlayerOnServer;
    public PlayerControllerB playerHeldBy;
    public Transform parentObject;
    public bool isInFactory;
    public bool isInElevator;
    public bool isInShipRoom;
    public int scrapValue;

    public Vector3 startFallingPosition;
    public Vector3 targetFloorPosition;
    public float fallTime = 1f;
    public int floorYRot = -1;
    public bool hasHitGround;
    public bool reachedFloorTarget;

    /// <summary>A copy that went live on the network comes to life here too (prefab copies start switched off).</summary>
    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();
        if (!enabled) StockLevels.Activate(gameObject);
        // A client's copy joins the props container where the host's copy lives, and rests where it appeared.
        var container = StartOfRound.Instance != null ? StartOfRound.Instance.propsContainer : null;
        if (!IsServer && transform.parent == null && container != null)
        {
            transform.SetParent(container, true);
            startFallingPosition = targetFloorPosition = transform.localPosition;
            fallTime = 1f;
        }
    }

    public virtual void Start()
    {
        if (!isHeld && fallTime >= 1f)
        {
            // A placed item rests where it is.
            targetFloorPosition = startFallingPosition = transform.localPosition;
            reachedFloorTarget = hasHitGround = true;
        }
    }

    public virtual void Update()
    {
        if (isHeld || parentObject != null || fallTime >= 1f) return;
        fallTime = Mathf.Clamp01(fallTime + Time.deltaTime * 4f);
        transform.localPosition = Vector3.Lerp(startFallingPosition, targetFloorPosition, fallTime);
        if (fallTime >= 1f)
        {
            reachedFloorTarget = hasHitGround = true;
            if (floorYRot >= 0 && floorYRot <= 360) transform.rotation = Quaternion.Euler(0f, floorYRot, 0f);
        }
    }

    public virtual void LateUpdate()
    {
        if (parentObject == null) return;
        transform.rotation = parentObject.rotation;
        transform.position = parentObject.position;
    }

    /// <summary>World point on the floor below the item (or below startPosition), lifted by the item's offset.</summary>
    public Vector3 GetItemFloorPosition(Vector3 startPosition = default)
    {
        if (startPosition == Vector3.zero) startPosition = transform.position + Vector3.up * 0.15f;
        int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : Physics.DefaultRaycastLayers;
        float offset = itemProperties != null ? itemProperties.verticalOffset : 0.1f;
        if (Physics.Raycast(startPosition, Vector3.down, out RaycastHit hit, 80f, mask, QueryTriggerInteraction.Ignore))
            return hit.point + Vector3.up * (0.04f + offset);
        return startPosition;
    }

    /// <summary>Starts a fall from where the item is to the floor below it.</summary>
    public void FallToGround(bool randomizeRotation = false)
    {
        Transform parent = transform.parent;
        fallTime = 0f;
        reachedFloorTarget = false;
        Vector3 floor = GetItemFloorPosition();
        startFallingPosition = parent != null ? parent.InverseTransformPoint(transform.position) : transform.position;
        targetFloorPosition = parent != null ? parent.InverseTransformPoint(floor) : floor;
    }

    public void EnablePhysics(bool enable)
    {
        foreach (var collider in GetComponentsInChildren<Collider>(true)) collider.enabled = enable;
    }

    public void SetScrapValue(int setValueTo) => scrapValue = setValueTo;
}
