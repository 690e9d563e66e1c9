// Stand-in for the host game's interaction trigger (InteractTrigger): a player interacting with it goes through the
// EntranceTeleport on the same object. A trigger that is not interactable refuses.
using UnityEngine;

public class InteractTrigger : MonoBehaviour
{
    public bool interactable = true;

    public void Interact(Transform playerTransform)
    {
        if (!interactable || playerTransform == null) return;
        GetComponent<EntranceTeleport>()?.TeleportPlayer();
    }
}
