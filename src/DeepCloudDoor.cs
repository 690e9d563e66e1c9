/*
 * Hooks the game's EntranceTeleport.TeleportPlayer with a Harmony prefix and postfix that share an
 * Exit through Harmony's __state. The prefix fills it only when the local owning player is inside
 * and goes out through a door that the round maps to a cloud door. The postfix starts the round's
 * cloud-door drift from the recorded island, but only if the same round is still current and the
 * player now stands outside at that door's entrance point. In every other case the Exit stays
 * default, its fields are null, and the postfix does nothing.
 */
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
namespace GiantsDeep
{
	[HarmonyPatch(typeof(EntranceTeleport), "TeleportPlayer")]
	internal static class DeepCloudDoor
	{
		/// <summary>
		/// Carries the prefix's findings to the postfix; a default value, with every field null,
		/// means there is nothing to do after the teleport.
		/// </summary>
		private readonly struct Exit
		{
			internal readonly DeepRound Round;

			internal readonly PlayerControllerB Player;

			internal readonly EntranceTeleport Outside;

			internal readonly Transform Island;

			internal Exit(DeepRound round, PlayerControllerB player, EntranceTeleport outside, Transform island)
			{
				Round = round;
				Player = player;
				Outside = outside;
				Island = island;
			}
		}

		[HarmonyPrefix]
		private static void BeforeTeleport(EntranceTeleport __instance, out Exit __state)
		{
			// The player's inside/outside state flips during the teleport, so it is captured here,
			// before the teleport, for the local owner only.
			__state = default(Exit);
			DeepRound round = DeepPlugin.Round;
			// Only exits count: a door with isEntranceToBuilding set leads into the building, so
			// it never starts a drift.
			if (!__instance.isEntranceToBuilding && round != null && round.TryGetCloudDoor(__instance, out var outside, out var island))
			{
				PlayerControllerB localPlayerController = GameNetworkManager.Instance?.localPlayerController;
				if (localPlayerController != null && localPlayerController.IsOwner && localPlayerController.isInsideFactory)
				{
					__state = new Exit(round, localPlayerController, outside, island);
				}
			}
		}

		[HarmonyPostfix]
		private static void AfterTeleport(EntranceTeleport __instance, Exit __state)
		{
			PlayerControllerB player = __state.Player;
			EntranceTeleport outside = __state.Outside;
			DeepRound round = __state.Round;
			// The postfix compares the round with DeepPlugin.Round again, so a round replaced
			// during the teleport is left alone; exitScript must be the recorded outside door.
			if (player != null && outside != null && round != null && round == DeepPlugin.Round && !player.isInsideFactory && __instance.exitScript == outside && outside.entrancePoint != null)
			{
				Vector3 position = outside.entrancePoint.position;
				// 0.1225 is 0.35 squared. The drift starts only if the teleport really put the
				// player within 0.35 m of the exit point.
				if (!((player.transform.position - position).sqrMagnitude > 0.122499995f))
				{
					// Only the horizontal part of the vector from the door to its entrance point
					// is passed, so a door set higher or lower than its point still gives a level
					// direction.
					Vector3 directionToSky = Vector3.ProjectOnPlane(position - outside.transform.position, Vector3.up);
					bool drifting = round.StartCloudDoorDrift(player, __state.Island, directionToSky);
					DeepPlugin.Log?.LogDebug($"消防门 {outside.entranceId} 云上出门 · 玩家 {player.actualClientId} · 漂浮 {drifting}。");
				}
			}
		}
	}
}
