// Stand-in for the host game's player controller (GameNetcodeStuff.PlayerControllerB): walking and falling through a
// CharacterController, jump/crouch input, footstep noise, fall damage, health and death, teleporting, and holding,
// dropping and throwing items. RPCs go through NetworkBehaviour.RpcRunsHere.
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace GameNetcodeStuff;

/// <summary>
/// Moves the owning peer's player each frame by easing walkForce toward the input and integrating
/// fall speed, then sends its position every 0.1 s so the other peers ease toward it. Damage,
/// death, grabs and drops run on the owner first, then pass through a server RPC that repeats them
/// to the other clients, where the owner skips them. Animations, hurt sounds, stamina and dead
/// bodies are left out, unlike the game's player.
/// </summary>
public class PlayerControllerB : NetworkBehaviour
{
    public ulong playerClientId;
    public ulong actualClientId;
    public bool isPlayerControlled;
    public bool isPlayerDead;
    public int health = 100;
    public CauseOfDeath causeOfDeath;

    public CharacterController thisController;
    public Camera gameplayCamera;
    public Transform localVisor;
    public Transform localVisorTargetPoint;
    public Transform localItemHolder;
    public Transform serverItemHolder;
    public QuickMenuManager quickMenuManager;
    public PlayerControllerB spectatedPlayerScript;

    // Where the player is.
    public bool isInsideFactory;
    public bool isInElevator;
    public bool isInHangarShipRoom;
    public Transform physicsParent;
    public Transform lastSyncedPhysicsParent;
    public Vector3 serverPlayerPosition;

    // Movement.
    public Vector2 moveInputVector;
    public float movementSpeed = 4.6f;
    public float sprintMultiplier = 2.25f;
    public float jumpForce = 13f;
    public float carryWeight = 1f;
    public Vector3 walkForce;
    public Vector3 externalForces;
    public float fallValue;
    public float fallValueUncapped;
    public bool takingFallDamage;
    public bool isJumping;
    public bool isFallingFromJump;
    public bool isSprinting;
    public bool isCrouching;
    public bool disableMoveInput;
    public float footstepTimer;

    // States src/ checks before moving the player itself.
    public bool inSpecialInteractAnimation;
    public EnemyAI inAnimationWithEnemy;
    public bool inVehicleAnimation;
    public bool isClimbingLadder;
    public bool isFreeCamera;
    public bool jetpackControls;
    public bool disablingJetpackControls;
    public bool isSinking;
    public bool isUnderwater;
    public bool isTypingChat;
    public bool inTerminalMenu;

    // Items.
    public GrabbableObject[] ItemSlots = new GrabbableObject[4];
    public int currentItemSlot;
    public GrabbableObject currentlyHeldObjectServer;
    public bool isHoldingObject;
    public bool twoHanded;

    private float positionSyncTimer;
    private InputAction jumpAction, crouchAction;

    private void OnEnable()
    {
        var actions = InputSystem.actions;
        jumpAction = actions?.FindAction("Jump", false);
        crouchAction = actions?.FindAction("Crouch", false);
        if (jumpAction != null) jumpAction.performed += Jump_performed;
        if (crouchAction != null) crouchAction.performed += Crouch_performed;
    }

    private void OnDisable()
    {
        if (jumpAction != null) jumpAction.performed -= Jump_performed;
        if (crouchAction != null) crouchAction.performed -= Crouch_performed;
        jumpAction = crouchAction = null;
    }

    /// <summary>Makes this player object the one this process plays (the game calls it when its client takes the object).</summary>
    public void ConnectClientToPlayerObject()
    {
        isPlayerControlled = true;
        actualClientId = NetworkManager != null ? NetworkManager.LocalClientId : 0;
        if (GameNetworkManager.Instance != null) GameNetworkManager.Instance.localPlayerController = this;
        var start = StartOfRound.Instance;
        if (start != null)
        {
            start.localPlayerController = this;
            if (gameplayCamera != null) start.activeCamera = gameplayCamera;
        }
        if (thisController != null) thisController.enabled = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (!IsOwner)
        {
            // Other peers' players follow the position their owner last sent.
            if (isPlayerControlled && !isPlayerDead && IsSpawned)
                transform.position = Vector3.Lerp(transform.position, serverPlayerPosition, 12f * Time.deltaTime);
            return;
        }
        if (!isPlayerControlled || isPlayerDead || thisController == null || !thisController.enabled) return;

        var start = StartOfRound.Instance;
        if (start != null && start.shipBounds != null)
            isInHangarShipRoom = isInElevator = !isInsideFactory && start.shipBounds.bounds.Contains(transform.position);
        ReadMoveInput();
        Vector3 wish = Vector3.zero;
        if (!disableMoveInput && !inSpecialInteractAnimation && !isTypingChat && !inTerminalMenu)
        {
            wish = Vector3.ClampMagnitude(transform.right * moveInputVector.x + transform.forward * moveInputVector.y, 1f);
            wish *= movementSpeed / Mathf.Max(1f, carryWeight) * (isSprinting ? sprintMultiplier : 1f) * (isCrouching ? 0.5f : 1f);
        }
        walkForce = Vector3.MoveTowards(walkForce, wish, 30f * Time.deltaTime);

        if (thisController.isGrounded && !isJumping)
        {
            if (fallValueUncapped < -38f) LandFromFall();
            fallValue = -7f;
            fallValueUncapped = -7f;
            isFallingFromJump = false;
        }
        else
        {
            // The three fall steps: a lighter pull while a jump is rising, the full pull otherwise, and the
            // clamped speed that actually moves the player.
            if (isFallingFromJump)
                fallValueUncapped -= 26f * Time.deltaTime;
            else
                fallValueUncapped -= 38f * Time.deltaTime;
            fallValue = Mathf.Clamp(fallValue - 38f * Time.deltaTime, -150f, fallValueUncapped);
            if (fallValue < 0f) isJumping = false;
        }

        thisController.Move((walkForce + externalForces + Vector3.up * fallValue) * Time.deltaTime);
        externalForces = Vector3.zero;

        if (thisController.isGrounded && walkForce.magnitude > 1f)
        {
            footstepTimer -= Time.deltaTime;
            if (footstepTimer <= 0f)
            {
                footstepTimer = isSprinting ? 0.25f : 0.4f;
                PlayFootstepSound();
            }
        }

        positionSyncTimer -= Time.deltaTime;
        if (positionSyncTimer <= 0f && IsSpawned)
        {
            positionSyncTimer = 0.1f;
            UpdatePlayerPositionServerRpc(transform.position, isInElevator, isInHangarShipRoom, isInsideFactory);
        }
    }

    private void ReadMoveInput()
    {
        var actions = InputSystem.actions;
        if (actions == null) return;
        var move = actions.FindAction("Move", false);
        if (move != null) moveInputVector = move.ReadValue<Vector2>();
        var sprint = actions.FindAction("Sprint", false);
        // Sprinting lasts here for as long as the key is held. The game's player also drains a
        // stamina meter while sprinting and stops when it runs out.
        if (sprint != null) isSprinting = sprint.IsPressed();
    }

    /// <summary>Footsteps are heard by enemies: noise id 6, louder and farther while sprinting.</summary>
    public void PlayFootstepSound()
    {
        StartOfRound start = StartOfRound.Instance;
        RoundManager.Instance?.PlayAudibleNoise(transform.position, isSprinting ? 22f : 17f, isSprinting ? 0.6f : 0.4f, 0,
            isInHangarShipRoom && start != null && start.hangarDoorsClosed, 6);
    }

    private void LandFromFall()
    {
        if (fallValueUncapped < -48.5f) DamagePlayer(100, true, true, CauseOfDeath.Gravity, 0, true);
        else if (fallValueUncapped < -45f) DamagePlayer(80, true, true, CauseOfDeath.Gravity, 0, true);
        else if (fallValueUncapped < -40f) DamagePlayer(50, true, true, CauseOfDeath.Gravity, 0, true);
        else DamagePlayer(20, true, true, CauseOfDeath.Gravity, 0, true);
    }

    public void ResetFallGravity()
    {
        takingFallDamage = false;
        fallValue = 0f;
        fallValueUncapped = 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Jump_performed(InputAction.CallbackContext context)
    {
        if (!IsOwner || !isPlayerControlled || isPlayerDead || disableMoveInput || inSpecialInteractAnimation) return;
        if (thisController == null || !thisController.isGrounded || isJumping) return;
        isCrouching = false;
        isJumping = true;
        isFallingFromJump = true;
        fallValue = jumpForce;
        fallValueUncapped = jumpForce;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Crouch_performed(InputAction.CallbackContext context)
    {
        if (!IsOwner || !isPlayerControlled || isPlayerDead || inSpecialInteractAnimation) return;
        if (thisController == null || !thisController.isGrounded) return;
        isCrouching = !isCrouching;
    }

    [ServerRpc]
    public void UpdatePlayerPositionServerRpc(Vector3 newPos, bool inElevator, bool inShipRoom, bool insideFactory)
    {
        if (!RpcRunsHere(nameof(UpdatePlayerPositionServerRpc), newPos, inElevator, inShipRoom, insideFactory)) return;
        UpdatePlayerPositionClientRpc(newPos, inElevator, inShipRoom, insideFactory);
    }

    [ClientRpc]
    public void UpdatePlayerPositionClientRpc(Vector3 newPos, bool inElevator, bool inShipRoom, bool insideFactory)
    {
        if (!RpcRunsHere(nameof(UpdatePlayerPositionClientRpc), newPos, inElevator, inShipRoom, insideFactory)) return;
        if (IsOwner) return;
        serverPlayerPosition = newPos;
        isInElevator = inElevator;
        isInHangarShipRoom = inShipRoom;
        isInsideFactory = insideFactory;
    }

    // ---- Health ----

    public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown,
        int deathAnimation = 0, bool fallDamage = false, Vector3 force = default)
    {
        if (!IsOwner || isPlayerDead || !isPlayerControlled) return;
        health = Mathf.Clamp(health - damageNumber, 0, 100);
        // hasDamageSFX has no effect in this stub, unlike the game, which plays a hurt sound when
        // it is true.
        if (fallDamage) takingFallDamage = true;
        Debug.Log($"[Game] Player {playerClientId} took {damageNumber} damage ({causeOfDeath}), health {health}.");
        if (health <= 0)
        {
            KillPlayer(force, true, causeOfDeath, deathAnimation);
            return;
        }
        if (callRPC) DamagePlayerServerRpc(damageNumber, health);
    }

    [ServerRpc]
    public void DamagePlayerServerRpc(int damageNumber, int newHealthAmount)
    {
        if (!RpcRunsHere(nameof(DamagePlayerServerRpc), damageNumber, newHealthAmount)) return;
        DamagePlayerClientRpc(damageNumber, newHealthAmount);
    }

    [ClientRpc]
    public void DamagePlayerClientRpc(int damageNumber, int newHealthAmount)
    {
        if (!RpcRunsHere(nameof(DamagePlayerClientRpc), damageNumber, newHealthAmount)) return;
        if (!IsOwner) health = newHealthAmount;
    }

    public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown,
        int deathAnimation = 0, Vector3 positionOffset = default)
    {
        if (!IsOwner || isPlayerDead || !isPlayerControlled) return;
        MarkDead(causeOfDeath);
        Debug.Log($"[Game] Player {playerClientId} died ({causeOfDeath}).");
        // spawnBody and bodyVelocity are only passed along. No peer spawns a body in this stub,
        // unlike the game, which spawns a dead body when spawnBody is true.
        KillPlayerServerRpc((int)playerClientId, spawnBody, bodyVelocity, (int)causeOfDeath, deathAnimation);
    }

    private void MarkDead(CauseOfDeath cause)
    {
        DropAllHeldItems();
        isPlayerDead = true;
        isPlayerControlled = false;
        health = 0;
        causeOfDeath = cause;
        walkForce = Vector3.zero;
        ResetFallGravity();
        inAnimationWithEnemy = null;
        inSpecialInteractAnimation = false;
    }

    [ServerRpc]
    public void KillPlayerServerRpc(int playerId, bool spawnBody, Vector3 bodyVelocity, int causeOfDeath, int deathAnimation)
    {
        if (!RpcRunsHere(nameof(KillPlayerServerRpc), playerId, spawnBody, bodyVelocity, causeOfDeath, deathAnimation)) return;
        KillPlayerClientRpc(playerId, spawnBody, bodyVelocity, causeOfDeath, deathAnimation);
    }

    [ClientRpc]
    public void KillPlayerClientRpc(int playerId, bool spawnBody, Vector3 bodyVelocity, int causeOfDeath, int deathAnimation)
    {
        if (!RpcRunsHere(nameof(KillPlayerClientRpc), playerId, spawnBody, bodyVelocity, causeOfDeath, deathAnimation)) return;
        if (!IsOwner && !isPlayerDead) MarkDead((CauseOfDeath)causeOfDeath);
    }

    /// <summary>Puts the player back on its feet (the game does this for everyone when a round ends).</summary>
    public void RevivePlayer(Vector3 position)
    {
        isPlayerDead = false;
        isPlayerControlled = true;
        health = 100;
        causeOfDeath = CauseOfDeath.Unknown;
        isInsideFactory = false;
        inSpecialInteractAnimation = false;
        inAnimationWithEnemy = null;
        isSinking = isUnderwater = false;
        TeleportPlayer(position);
    }

    // ---- Position ----

    public void TeleportPlayer(Vector3 pos, bool withRotation = false, float rot = 0f, bool allowInteractTrigger = false, bool enableController = true)
    {
        bool wasEnabled = thisController != null && thisController.enabled;
        if (thisController != null) thisController.enabled = false;
        transform.position = pos;
        if (withRotation) transform.rotation = Quaternion.Euler(0f, rot, 0f);
        serverPlayerPosition = pos;
        if (thisController != null) thisController.enabled = enableController || wasEnabled;
        ResetFallGravity();
        walkForce = Vector3.zero;
        Physics.SyncTransforms();
    }

    // ---- Items ----

    /// <summary>Picks up the item (the game finds it with a ray from the camera; the stand-in is told which).</summary>
    public void BeginGrabObject(GrabbableObject target)
    {
        if (!IsOwner || target == null || target.isHeld || !target.grabbable || isPlayerDead) return;
        int slot = FirstEmptyItemSlot();
        if (slot < 0) return;
        currentItemSlot = slot;
        TakeItem(target, slot, localItemHolder);
        if (target.IsSpawned) GrabObjectServerRpc(target.NetworkObject);
    }

    private int FirstEmptyItemSlot()
    {
        if (ItemSlots[currentItemSlot] == null) return currentItemSlot;
        for (int i = 0; i < ItemSlots.Length; i++) if (ItemSlots[i] == null) return i;
        return -1;
    }

    private void TakeItem(GrabbableObject item, int slot, Transform holder)
    {
        ItemSlots[slot] = item;
        currentlyHeldObjectServer = item;
        isHoldingObject = true;
        twoHanded = item.itemProperties != null && item.itemProperties.twoHanded;
        carryWeight += Mathf.Clamp((item.itemProperties?.weight ?? 1f) - 1f, 0f, 10f);
        item.parentObject = holder != null ? holder : transform;
        item.playerHeldBy = this;
        item.isHeld = true;
        item.isPocketed = false;
        item.hasHitGround = false;
        item.isInFactory = isInsideFactory;
        item.EnablePhysics(false);
    }

    [ServerRpc]
    public void GrabObjectServerRpc(NetworkObjectReference grabbedObject)
    {
        if (!RpcRunsHere(nameof(GrabObjectServerRpc), grabbedObject)) return;
        bool valid = grabbedObject.TryGet(out NetworkObject obj) && obj.GetComponentInChildren<GrabbableObject>() is { } item && !item.heldByPlayerOnServer;
        if (valid) obj.GetComponentInChildren<GrabbableObject>().heldByPlayerOnServer = true;
        GrabObjectClientRpc(valid, grabbedObject);
    }

    [ClientRpc]
    public void GrabObjectClientRpc(bool grabValidated, NetworkObjectReference grabbedObject)
    {
        if (!RpcRunsHere(nameof(GrabObjectClientRpc), grabValidated, grabbedObject)) return;
        if (!grabbedObject.TryGet(out NetworkObject obj)) return;
        var item = obj.GetComponentInChildren<GrabbableObject>();
        if (item == null) return;
        if (IsOwner)
        {
            // The owner already holds it; a refused grab is dropped again.
            if (!grabValidated && item.playerHeldBy == this) SetObjectAsNoLongerHeld(isInElevator, isInHangarShipRoom, item.transform.localPosition, item);
            return;
        }
        if (!grabValidated) return;
        int slot = FirstEmptyItemSlot();
        if (slot < 0) slot = currentItemSlot;
        currentItemSlot = slot;
        TakeItem(item, slot, serverItemHolder);
    }

    /// <summary>Drops the held item to the floor below it (placeObject: sets it at placePosition instead).</summary>
    public void DiscardHeldObject(bool placeObject = false, NetworkObject parentObjectTo = null, Vector3 placePosition = default, bool matchRotationOfParent = true)
    {
        var item = currentlyHeldObjectServer;
        if (!IsOwner || item == null) return;
        var start = StartOfRound.Instance;
        Transform container = isInElevator && start.elevatorTransform != null ? start.elevatorTransform : start.propsContainer;
        // parentObjectTo and matchRotationOfParent are ignored here, so a placed item always goes
        // to the elevator or the props container. The game parents a placed item to the given
        // object instead.
        Vector3 floor = placeObject ? placePosition : item.GetItemFloorPosition();
        Vector3 targetFloorPosition = container != null ? container.InverseTransformPoint(floor) : floor;
        int floorYRot = (int)Mathf.Repeat(transform.eulerAngles.y, 360f);
        SetObjectAsNoLongerHeld(isInElevator, isInHangarShipRoom, targetFloorPosition, item, floorYRot);
        if (item.IsSpawned) ThrowObjectServerRpc(item.NetworkObject, isInElevator, isInHangarShipRoom, targetFloorPosition, floorYRot);
    }

    [ServerRpc, MethodImpl(MethodImplOptions.NoInlining)]
    public void ThrowObjectServerRpc(NetworkObjectReference grabbedObject, bool droppedInElevator, bool droppedInShipRoom, Vector3 targetFloorPosition, int floorYRot)
    {
        if (!RpcRunsHere(nameof(ThrowObjectServerRpc), grabbedObject, droppedInElevator, droppedInShipRoom, targetFloorPosition, floorYRot)) return;
        if (grabbedObject.TryGet(out NetworkObject obj) && obj.GetComponentInChildren<GrabbableObject>() is { } item) item.heldByPlayerOnServer = false;
        ThrowObjectClientRpc(droppedInElevator, droppedInShipRoom, targetFloorPosition, grabbedObject, floorYRot);
    }

    [ClientRpc]
    public void ThrowObjectClientRpc(bool droppedInElevator, bool droppedInShipRoom, Vector3 targetFloorPosition, NetworkObjectReference grabbedObject, int floorYRot)
    {
        if (!RpcRunsHere(nameof(ThrowObjectClientRpc), droppedInElevator, droppedInShipRoom, targetFloorPosition, grabbedObject, floorYRot)) return;
        if (IsOwner) return;
        if (grabbedObject.TryGet(out NetworkObject obj) && obj.GetComponentInChildren<GrabbableObject>() is { } item)
            SetObjectAsNoLongerHeld(droppedInElevator, droppedInShipRoom, targetFloorPosition, item, floorYRot);
    }

    /// <summary>Lets go of the item: it is parented to the ship or the props container and falls to targetFloorPosition
    /// (in that parent's space).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetObjectAsNoLongerHeld(bool droppedInElevator, bool droppedInShipRoom, Vector3 targetFloorPosition, GrabbableObject dropObject, int floorYRot = -1)
    {
        if (dropObject == null) return;
        for (int i = 0; i < ItemSlots.Length; i++) if (ItemSlots[i] == dropObject) ItemSlots[i] = null;
        var start = StartOfRound.Instance;
        Transform parent = droppedInElevator && start.elevatorTransform != null ? start.elevatorTransform : start.propsContainer;
        dropObject.parentObject = null;
        dropObject.transform.SetParent(parent, true);
        dropObject.isInElevator = droppedInElevator;
        dropObject.isInShipRoom = droppedInShipRoom;
        dropObject.EnablePhysics(true);
        dropObject.isHeld = false;
        dropObject.isPocketed = false;
        dropObject.playerHeldBy = null;
        dropObject.startFallingPosition = parent != null ? parent.InverseTransformPoint(dropObject.transform.position) : dropObject.transform.position;
        dropObject.targetFloorPosition = targetFloorPosition;
        dropObject.floorYRot = floorYRot;
        dropObject.fallTime = 0f;
        if (currentlyHeldObjectServer == dropObject)
        {
            currentlyHeldObjectServer = null;
            isHoldingObject = false;
            twoHanded = false;
        }
        carryWeight = Mathf.Max(1f, carryWeight - Mathf.Clamp((dropObject.itemProperties?.weight ?? 1f) - 1f, 0f, 10f));
    }

    /// <summary>Every item the player carries falls where the player stands.</summary>
    public void DropAllHeldItems(bool itemsFall = true, bool disconnecting = false)
    {
        var start = StartOfRound.Instance;
        for (int i = 0; i < ItemSlots.Length; i++)
        {
            var item = ItemSlots[i];
            if (item == null) continue;
            ItemSlots[i] = null;
            Transform parent = isInElevator && start.elevatorTransform != null ? start.elevatorTransform : start.propsContainer;
            item.parentObject = null;
            item.transform.SetParent(parent, true);
            item.isInElevator = isInElevator;
            item.isInShipRoom = isInHangarShipRoom;
            item.isInFactory = isInsideFactory;
            item.heldByPlayerOnServer = false;
            item.EnablePhysics(true);
            item.isHeld = false;
            item.isPocketed = false;
            item.playerHeldBy = null;
            if (itemsFall) item.FallToGround();
        }
        currentlyHeldObjectServer = null;
        isHoldingObject = false;
        twoHanded = false;
        carryWeight = 1f;
    }
}
