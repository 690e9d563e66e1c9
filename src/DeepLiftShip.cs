/*
 * Raises the landed ship's elevator Transform by a world-height offset each frame, so the ship
 * floats with an island, and then hands it back at its native pose. Apply is the per-frame entry
 * point. It checks the round, binds to the rig when the rig or round changes, and attaches a
 * pose-hold component whose LateUpdate calls HoldAfterAnimation. The offset is kept apart from
 * nativePosition, so moves written by other code become the new base while the lift stays on top.
 * A static active instance lets a Harmony prefix on ShipLeave undo the lift before departure.
 */
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace GiantsDeep
{
    internal sealed class DeepLiftShip
    {
        /// <summary>
        /// Apply rebinds when either the round or the rig differs from these.
        /// </summary>
        private StartOfRound round; private Transform rig; private DeepLiftShipPoseHold poseHold;
        /// <summary>
        /// nativePosition is the rig's local position without lift; appliedPosition is the value
        /// this class last wrote, used to spot writes made by other code.
        /// </summary>
        private Vector3 nativePosition, appliedPosition;
        /// <summary>
        /// reportedMissingRig limits the mismatch warning to once per binding attempt; active is
        /// the instance that the departure patch can reach.
        /// </summary>
        private float offset; private bool floating, reportedMissingRig; private static DeepLiftShip active;

        /// <summary>
        /// Lifting requires the elevator root to be the very Transform the ship animator drives, so
        /// the animation and the offset act on one object.
        /// </summary>
        internal static bool CanLift(StartOfRound round) => round != null && round.shipHasLanded && !round.shipIsLeaving
            && round.elevatorTransform != null && round.shipAnimatorObject != null
            && round.elevatorTransform == round.shipAnimatorObject.transform;

        internal static bool IsAboard(StartOfRound round, PlayerControllerB player)
        {
            if (round == null || round.elevatorTransform == null || player == null || player.isInsideFactory) return false;
            // A player counts as aboard if parented under the elevator or standing inside the ship
            // bounds.
            return player.transform.IsChildOf(round.elevatorTransform)
                || (round.shipBounds != null && round.shipBounds.bounds.Contains(player.transform.position));
        }

        internal static bool IsShipCargo(StartOfRound round, GrabbableObject item) => item != null
            && (item.isInElevator || item.isInShipRoom || (round != null && round.elevatorTransform != null
                && item.transform.IsChildOf(round.elevatorTransform)));

        /// <summary>The original ship animator owns its Transform; never duplicate or replace it.</summary>
        internal bool Apply(StartOfRound currentRound, PlayerControllerB player, float islandHeight, double elapsed, bool touchdown)
        {
            // The offset is the island height plus the commanded clearance; for example, island 2
            // and clearance 0.5 give 2.5.
            float commanded = DeepLift.ShipClearance(elapsed);
            float target = islandHeight + commanded;
            if (currentRound == null || !currentRound.shipHasLanded || currentRound.shipIsLeaving
                || (!touchdown && Mathf.Abs(target) < 0.0001f)) { Reset(); return false; }
            if (!CanLift(currentRound))
            {
                Reset();
                // The flag is cleared again only by a successful bind below.
                if (!reportedMissingRig)
                {
                    reportedMissingRig = true;
                    DeepPlugin.Log?.LogWarning("登陆岛飞船未随岛移动：原版飞船动画和舱体根节点不一致。");
                }
                return false;
            }
            Transform currentRig = currentRound.elevatorTransform;
            if (rig != currentRig || round != currentRound)
            {
                Reset();
                round = currentRound; rig = currentRig;
                // The native pose is captured before any offset is written, so every later offset
                // is relative to it.
                nativePosition = appliedPosition = rig.localPosition;
                poseHold = rig.gameObject.AddComponent<DeepLiftShipPoseHold>(); poseHold.Owner = this;
                active = this; reportedMissingRig = false;
                DeepPlugin.Log?.LogInfo("登陆岛飞船升空 · 飞船舱体、门和舱内物品使用原版船体参考系。");
            }
            // Holding first absorbs any move made since the last frame before the new offset is
            // added.
            HoldPosition();
            ApplyOffset(target, player);
            // floating only drives logging: it is set once clearance exceeds 0.02 and cleared once
            // elapsed reaches TouchAt.
            if (!floating && commanded > 0.02f) { floating = true; DeepPlugin.Log?.LogInfo("登陆岛飞船 · 云上失重，开始离坪漂浮。"); }
            else if (elapsed >= DeepLift.TouchAt) floating = false;
            return touchdown;
        }

        internal AudioSource PrepareImpact(Transform landingIsland) => DeepShipImpact.Prepare(landingIsland, rig, round);

        internal void Reset()
        {
            if (rig != null)
            {
                HoldPosition();
                // Returning to offset 0 moves the rig back to native and carries the local player
                // down by the same amount.
                ApplyOffset(0f, round != null ? round.localPlayerController : null);
                DeepPlugin.Log?.LogDebug("登陆岛飞船偏移已清除，交回原版控制。");
            }
            // Owner is cleared before destruction so a LateUpdate still pending this frame does
            // nothing.
            if (poseHold != null) { poseHold.Owner = null; Object.Destroy(poseHold); }
            if (ReferenceEquals(active, this)) active = null;
            poseHold = null; rig = null; round = null; offset = 0f; floating = false;
        }

        internal void HoldAfterAnimation()
        {
            if (round == null || !round.shipHasLanded || round.shipIsLeaving) { Reset(); return; }
            HoldPosition();
        }

        /// <summary>Cancel an active lift before the ship leaves.</summary>
        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ShipLeave))]
        private static class RestoreBeforeDeparture
        {
            [HarmonyPrefix]
            private static void BeforeShipLeave(StartOfRound __instance)
            {
                // Only the instance bound to the leaving round is reset.
                if (active != null && active.round == __instance) active.Reset();
            }
        }

        /// <summary>Adopt any outside move of the rig as its new native position and reapply the current offset.</summary>
        private void HoldPosition()
        {
            Vector3 current = rig.localPosition;
            // If another script moved the rig, that spot becomes native and the offset is
            // reapplied. Example: written y 3 with offset 2, then set to 1.5 elsewhere, gives
            // native 1.5 and written 3.5.
            if ((current - appliedPosition).sqrMagnitude < 0.000001f) return;
            nativePosition = current;
            WritePosition(offset);
            Physics.SyncTransforms();
        }

        /// <summary>Move the rig to the next height offset and carry the local player aboard by the same change.</summary>
        private void ApplyOffset(float nextOffset, PlayerControllerB player)
        {
            float delta = nextOffset - offset;
            if (delta == 0f) return;
            // Only the owning, living, player-controlled local player who is aboard gets carried.
            bool localAboard = player != null && player.IsOwner && player.isPlayerControlled && !player.isPlayerDead && IsAboard(round, player);
            // A player parented under the rig already follows it with no extra move.
            bool directRider = localAboard && player.transform.IsChildOf(rig);
            WritePosition(nextOffset); offset = nextOffset;
            // Others are shifted by hand unless a physics parent or vehicle animation owns their
            // pose.
            if (localAboard && !directRider && player.lastSyncedPhysicsParent == null && !player.inVehicleAnimation
                && player.thisController != null && player.thisController.enabled)
            {
                // CharacterController applies motion in Move(); changing its root only would be silently recentred.
                CharacterController controller = player.thisController;
                controller.enabled = false;
                try { player.transform.position += Vector3.up * delta; }
                finally { controller.enabled = true; }
                directRider = true;
            }
            // The visor is snapped to its target so it does not lag behind the jump.
            if (directRider && player.localVisor != null && player.localVisorTargetPoint != null)
                player.localVisor.position = player.localVisorTargetPoint.position;
            // Syncing lets physics queries later this frame see the new poses.
            Physics.SyncTransforms();
        }

        /// <summary>Convert world-height offsets into the ship's native local coordinate.</summary>
        private void WritePosition(float height)
        {
            Vector3 delta = Vector3.up * height;
            Transform parent = rig.parent;
            // Converting through the parent keeps the move pure world-up under a rotated or scaled
            // parent; a parent scaled by 2 halves the local delta.
            if (parent != null) delta = parent.InverseTransformVector(delta);
            rig.localPosition = appliedPosition = nativePosition + delta;
        }
    }

    /// <summary>
    /// The very early order makes this LateUpdate run before most other scripts' LateUpdate.
    /// </summary>
    [DefaultExecutionOrder(-10000)]
    internal sealed class DeepLiftShipPoseHold : MonoBehaviour
    {
        internal DeepLiftShip Owner { get; set; }

        private void LateUpdate() => Owner?.HoldAfterAnimation();
    }
}
