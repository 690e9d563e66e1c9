/*
 * Relays footstep and voice noises from non-host clients to the server so that server-owned mouth
 * dogs react to them. A Harmony prefix on MouthDogAI.DetectNoise runs on every client. When a dog
 * owned by client 0 hears the local player's own footstep or voice, the prefix sends the round
 * session, the noise id and the loudness as an unreliable message. On the server, the handler that
 * Bind registers checks that message. It throttles each sender and replays the noise at the
 * sender's position into each dog it owns within range. RelayedPlayer names that sender only while
 * the replay runs.
 */
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
namespace GiantsDeep
{
	internal sealed class DeepDogNoise
	{
		[HarmonyPatch(typeof(MouthDogAI), "DetectNoise")]
		private static class Relay
		{
			/// <summary>
			/// Returning false skips the original DetectNoise. Outside the level or on an unspawned
			/// dog the original runs. On the dog's owner it runs unless the round's DogTravel
			/// reports the dog as carried. On other clients it is always skipped.
			/// </summary>
			private static bool Prefix(MouthDogAI __instance, Vector3 noisePosition, float noiseLoudness, int noiseID)
			{
				if (!DeepLevel.IsActive || !__instance.IsSpawned)
				{
					return true;
				}
				if (__instance.IsOwner)
				{
					return !(DeepRound.Current?.DogTravel?.IsCarrying(__instance)).GetValueOrDefault();
				}
				NetworkManager manager = NetworkManager.Singleton;
				DeepRound current = DeepRound.Current;
				// A dog owned by any client other than the server keeps its normal noise handling.
				if (__instance.OwnerClientId != 0)
				{
					return true;
				}
				PlayerControllerB localPlayer = GameNetworkManager.Instance?.localPlayerController;
				// Only noises within 1 m of the living local player outside the factory are sent,
				// and only while a live round with a non-zero session is connected.
				if ((noiseID == Footstep || noiseID == Voice) && manager?.IsConnectedClient == true && current?.NetworkLive == true && current.Session != 0 && localPlayer != null && !localPlayer.isPlayerDead && !localPlayer.isInsideFactory && (localPlayer.transform.position - noisePosition).sqrMagnitude < 1f)
				{
					int slot = ((noiseID == Voice) ? 1 : 0);
					int frameCount = Time.frameCount;
					// At most one message per noise kind per frame; later ones in that frame are
					// dropped, and the original still does not run.
					if (sentFrames[slot] == frameCount)
					{
						return false;
					}
					sentFrames[slot] = frameCount;
					using FastBufferWriter writer = new FastBufferWriter(13, Allocator.Temp, -1);
					ulong session = current.Session;
					writer.WriteValueSafe<ulong>(ref session, default(FastBufferWriter.ForPrimitives));
					byte id = (byte)noiseID;
					writer.WriteValueSafe<byte>(ref id, default(FastBufferWriter.ForPrimitives));
					writer.WriteValueSafe<float>(ref noiseLoudness, default(FastBufferWriter.ForPrimitives));
					// Client id 0 is the server; with unreliable delivery a lost message is simply
					// never heard.
					manager.CustomMessagingManager.SendNamedMessage(Message, 0uL, writer, NetworkDelivery.Unreliable);
				}
				return false;
			}
		}

		private const string Message = "com.selsarel.giantsdeep.dog.noise.v2";

		private const byte Footstep = 6;

		private const byte Voice = 75;

		private readonly Dictionary<ulong, float> lastFootstep = new Dictionary<ulong, float>();

		private readonly Dictionary<ulong, float> lastVoice = new Dictionary<ulong, float>();

		/// <summary>
		/// Frame number of the last send, footstep at index 0 and voice at 1; -1 lets the very
		/// first frame send.
		/// </summary>
		private static readonly int[] sentFrames = new int[] { -1, -1 };

		private NetworkManager network;

		/// <summary>
		/// Holds the relaying player only during Receive's replay loop and is then restored to its
		/// prior value.
		/// </summary>
		internal static PlayerControllerB RelayedPlayer { get; private set; }

		/// <summary>
		/// Drops a client's throttle times, so a later client with the same id starts unthrottled.
		/// </summary>
		internal void Forget(ulong client)
		{
			lastFootstep.Remove(client);
			lastVoice.Remove(client);
		}

		/// <summary>
		/// Binding the same manager again does nothing. A new one unregisters the old handler and
		/// clears both throttle maps. It registers the handler only if the new manager is the
		/// server, so binding null just unregisters.
		/// </summary>
		internal void Bind(NetworkManager value)
		{
			if (network != value)
			{
				network?.CustomMessagingManager?.UnregisterNamedMessageHandler(Message);
				lastFootstep.Clear();
				lastVoice.Clear();
				network = value;
				if (network?.IsServer ?? false)
				{
					network.CustomMessagingManager.RegisterNamedMessageHandler(Message, Receive);
				}
			}
		}

		private void Receive(ulong sender, FastBufferReader reader)
		{
			StartOfRound round = StartOfRound.Instance;
			DeepRound current = DeepRound.Current;
			// Drops the message unless this is the server in a live round, the sender is ready and
			// connected, the level is active, the ship is neither in ship phase nor leaving, and
			// exactly 13 bytes remain.
			if (network?.IsServer != true || current?.NetworkLive != true || !current.IsReady(sender) || !network.ConnectedClients.ContainsKey(sender) || !DeepLevel.IsActive || round == null || round.inShipPhase || round.shipIsLeaving || reader.Length - reader.Position != 13)
			{
				return;
			}
			reader.ReadValueSafe<ulong>(out var session, default(FastBufferWriter.ForPrimitives));
			if (session != current.Session)
			{
				return;
			}
			reader.ReadValueSafe<byte>(out var noiseId, default(FastBufferWriter.ForPrimitives));
			reader.ReadValueSafe<float>(out var loudness, default(FastBufferWriter.ForPrimitives));
			bool known = noiseId == Footstep || noiseId == Voice;
			if (!known || float.IsNaN(loudness) || float.IsInfinity(loudness))
			{
				return;
			}
			PlayerControllerB player = round.allPlayerScripts.FirstOrDefault((PlayerControllerB p) => p != null && p.actualClientId == sender);
			if (player == null || !player.isPlayerControlled || player.isPlayerDead || player.isInsideFactory)
			{
				return;
			}
			bool loud = loudness >= 0.55f;
			// Voice reaches dogs within 36 m; a footstep at loudness 0.55 or more reaches 22 m, a
			// quieter one 17 m.
			float range = ((noiseId == Voice) ? 36f : (loud ? 22f : 17f));
			Vector3 position = player.transform.position;
			Dictionary<ulong, float> lastHeard = ((noiseId == Voice) ? lastVoice : lastFootstep);
			float now = Time.unscaledTime;
			// Voice replays need 0.12 s and footsteps 0.08 s of unscaled time since the last
			// replay a dog heard; a footstep 0.05 s after one is ignored.
			if (lastHeard.TryGetValue(sender, out var last) && now - last < ((noiseId == Voice) ? 0.12f : 0.08f))
			{
				return;
			}
			// The sent loudness is reshaped. Voice is clamped to 0.6–0.9, and a footstep becomes
			// 0.6 if loud or 0.4 if not, so one sent at 0.7 replays at 0.6.
			loudness = ((noiseId == Voice) ? Mathf.Clamp(loudness, 0.6f, 0.9f) : (loud ? 0.6f : 0.4f));
			IReadOnlyList<EnemyAI> spawnedEnemies = RoundManager.Instance?.SpawnedEnemies;
			if (spawnedEnemies == null)
			{
				return;
			}
			PlayerControllerB previousPlayer = RelayedPlayer;
			RelayedPlayer = player;
			try
			{
				foreach (EnemyAI enemy in spawnedEnemies)
				{
					MouthDogAI dog = enemy as MouthDogAI;
					// While the hangar doors are closed, a dog hears only a player on the same
					// side of them, inside or outside the ship room.
					if (dog != null && dog.IsOwner && !dog.isEnemyDead && (!round.hangarDoorsClosed || dog.isInsidePlayerShip == player.isInHangarShipRoom) && !((dog.transform.position - position).sqrMagnitude > range * range))
					{
						lastHeard[sender] = now;
						// This re-enters the prefix on the dog's owner, so a carried dog still
						// ignores the noise.
						dog.DetectNoise(position, loudness, 0, noiseId);
					}
				}
			}
			finally
			{
				// Restoring in finally keeps RelayedPlayer correct even if a DetectNoise call
				// throws.
				RelayedPlayer = previousPlayer;
			}
		}
	}
}
