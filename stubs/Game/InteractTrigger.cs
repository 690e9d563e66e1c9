// Stand-in for the host game's interaction trigger (InteractTrigger): a player interacting with it runs its action, or
// goes through the EntranceTeleport on the same object when no action is set. A trigger that is not interactable refuses.
using System;
using GameNetcodeStuff;
using UnityEngine;

public class InteractTrigger : MonoBehaviour
{
    public bool interactable = true;
    public Action<PlayerControllerB> onInteract;

    public void Interact(Transform playerTransform)
    {
        if (!interactable || playerTransform == null) return;
        var player = playerTransform.GetComponent<PlayerControllerB>();
        if (onInteract != null) onInteract(player);
        else GetComponent<EntranceTeleport>()?.TeleportPlayer();
    }
}
