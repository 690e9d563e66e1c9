using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;

[assembly: IgnoresAccessChecksTo("LethalLevelLoader")]
[assembly: AssemblyCompany("GiantsDeep")]
[assembly: AssemblyConfiguration("Debug")]
[assembly: AssemblyDescription("Giant's Deep")]
[assembly: AssemblyFileVersion("0.3.50.0")]
[assembly: AssemblyInformationalVersion("0.3.50")]
[assembly: AssemblyProduct("GiantsDeep")]
[assembly: AssemblyTitle("GiantsDeep")]
[assembly: AssemblyVersion("0.3.50.0")]
namespace GiantsDeep
{
	internal sealed partial class DeepTerrain : IDisposable
	{
		private enum Ruin
		{
			Limestone,
			Weathered,
			Bedstone,
			Inlay,
			Oxide,
			Amber,
			Blue,
			Engraving,
			Gold,
			Mortar,
			Moss,
			Bronze,
			BronzeEdge
		}

		private enum Finish
		{
			Frame,
			Deck,
			Rail,
			Wall,
			Brass,
			Warm,
			Cold,
			Dark
		}

		private enum Grain
		{
			Slate,
			Deck,
			Steel
		}

		private sealed partial class Facets
		{
			private static readonly int[,] BoxFaces = new int[6, 4]
			{
				{ 0, 3, 2, 1 },
				{ 4, 5, 6, 7 },
				{ 0, 4, 7, 3 },
				{ 1, 2, 6, 5 },
				{ 0, 1, 5, 4 },
				{ 3, 7, 6, 2 }
			};

			internal void Wood(Vector3[] spine, float[] width, int material, float phase, int sides = 7)
			{
				Vector3[] previous = new Vector3[sides];
				Vector3[] current = new Vector3[sides];
				Vector3 forward = (spine[1] - spine[0]).normalized;
				// When the first segment is close to vertical, the reference switches to the right
				// axis so the cross product does not vanish.
				Vector3 normal = Vector3.Cross(forward, (Mathf.Abs(forward.y) > 0.84f) ? Vector3.right : Vector3.up).normalized;
				float distance = phase * 0.18f;
				for (int i = 0; i < spine.Length; i++)
				{
					Vector3 before = ((i == 0) ? forward : (spine[i] - spine[i - 1]).normalized);
					Vector3 after = ((i == spine.Length - 1) ? before : (spine[i + 1] - spine[i]).normalized);
					Vector3 tangent = (before + after).normalized;
					// before and after almost opposite (a hairpin) sum to nearly zero, so the
					// outgoing direction is used instead.
					if (tangent.sqrMagnitude < 0.5f)
					{
						tangent = after;
					}
					// The ring frame is rotated along with the spine so the rings do not twist
					// between points. Needs at least two spine points and one width per point.
					normal = Quaternion.FromToRotation(forward, tangent) * normal;
					forward = tangent;
					Vector3 binormal = Vector3.Cross(forward, normal);
					float lastDistance = distance;
					if (i > 0)
					{
						// V runs along the spine in scaled metres, offset by phase so strands do
						// not share a texture seam.
						distance += Vector3.Distance(spine[i], spine[i - 1]) * 0.83f;
					}
					for (int j = 0; j < sides; j++)
					{
						float angle = (float)j * MathF.PI * 2f / (float)sides;
						// The radius wobbles between 0.83 and 1.05 times the width.
						float wobble = 0.94f + 0.11f * Mathf.Cos(angle * 3f + phase + (float)i * 0.23f);
						current[j] = spine[i] + (normal * Mathf.Cos(angle) + binormal * Mathf.Sin(angle)) * (width[i] * wobble);
					}
					if (i > 0)
					{
						for (int k = 0; k < sides; k++)
						{
							int next = (k + 1) % sides;
							float u0 = (float)k / (float)sides;
							float u1 = (float)(k + 1) / (float)sides;
							Vector2 uvA = new Vector2(u0, lastDistance);
							Vector2 uvB = new Vector2(u1, lastDistance);
							Vector2 uvC = new Vector2(u1, distance);
							Vector2 uvD = new Vector2(u0, distance);
							Triangle(previous[k], previous[next], current[k], material, uvA, uvB, uvD);
							Triangle(previous[next], current[next], current[k], material, uvB, uvC, uvD);
						}
					}
					Vector3[] swap = current;
					current = previous;
					previous = swap;
				}
				for (int l = 0; l < sides; l++)
				{
					// After the final swap, previous holds the last ring. Only the far end gets a
					// cap.
					Triangle(spine[spine.Length - 1], previous[l], previous[(l + 1) % sides], material);
				}
			}

			internal void Tube(Vector3 start, Vector3 end, float radius, int material, int sides = 10)
			{
				Vector3 direction = (end - start).normalized;
				Vector3 across = Vector3.Cross(direction, (Mathf.Abs(direction.y) > 0.98f) ? Vector3.right : Vector3.up).normalized;
				Vector3 around = Vector3.Cross(direction, across);
				Vector3 Rim(int value)
				{
					float angle = (float)value / (float)sides * MathF.PI * 2f;
					return (across * Mathf.Cos(angle) + around * Mathf.Sin(angle)) * radius;
				}
				for (int i = 0; i < sides; i++)
				{
					Vector3 rim = Rim(i);
					Vector3 nextRim = Rim(i + 1);
					Triangle(start + rim, start + nextRim, end + rim, material);
					Triangle(start + nextRim, end + nextRim, end + rim, material);
					Triangle(start, start + nextRim, start + rim, material);
					Triangle(end, end + rim, end + nextRim, material);
				}
			}

			internal void Dish(Vector3 origin, Quaternion tilt, float radius)
			{
				Vector3 Ring(int side, float fraction)
				{
					float angle = (float)side / 20f * MathF.PI * 2f;
					// The profile rises as 0.86*fraction², so the rim sits 0.86 above origin and
					// the underside point 0.28 below it.
					return origin + tilt * new Vector3(Mathf.Cos(angle) * radius * fraction, 0.86f * fraction * fraction, Mathf.Sin(angle) * radius * fraction);
				}
				Vector3 bottom = origin - tilt * Vector3.up * 0.28f;
				for (int i = 0; i < 20; i++)
				{
					Vector3 inner = Ring(i, 0.54f);
					Vector3 innerNext = Ring(i + 1, 0.54f);
					Vector3 middle = Ring(i, 0.94f);
					Vector3 middleNext = Ring(i + 1, 0.94f);
					Vector3 rim = Ring(i, 1f);
					Vector3 rimNext = Ring(i + 1, 1f);
					int material = ((i % 2 == 0) ? 1 : 3);
					Triangle(origin, innerNext, inner, 0);
					Triangle(inner, innerNext, middle, material);
					Triangle(innerNext, middleNext, middle, material);
					Triangle(middle, middleNext, rim, 2);
					Triangle(middleNext, rimNext, rim, 2);
					Triangle(bottom, rim, rimNext, 7);
				}
			}

			internal Mesh Build(string title, Material[] palette, out Material[] usedMaterials, int smoothSlot = -1, bool tangents = true)
			{
				int count = 0;
				foreach (List<int> section in sections)
				{
					if (section.Count > 0)
					{
						count++;
					}
				}
				usedMaterials = new Material[count];
				Mesh mesh = new Mesh
				{
					name = title
				};
				// Beyond 65535 vertices, 16-bit indices can no longer address every vertex.
				if (vertices.Count > 65535)
				{
					mesh.indexFormat = IndexFormat.UInt32;
				}
				mesh.subMeshCount = count;
				mesh.SetVertices(vertices);
				mesh.SetUVs(0, uv);
				int slot = 0;
				// Only non-empty sections become submeshes. usedMaterials[slot] matches the
				// submesh order, not the palette index.
				for (int i = 0; i < sections.Length; i++)
				{
					if (sections[i].Count != 0)
					{
						usedMaterials[slot] = palette[i];
						mesh.SetTriangles(sections[i], slot++, calculateBounds: false);
					}
				}
				mesh.RecalculateNormals();
				// Face normals are summed per exact position, unnormalised so larger triangles
				// weigh more. Seams of the smoothed section then share one normal, and other
				// sections keep the normals calculated above.
				if (smoothSlot >= 0)
				{
					Dictionary<Vector3, Vector3> sums = new Dictionary<Vector3, Vector3>();
					Vector3[] normals = mesh.normals;
					List<int> triangles = sections[smoothSlot];
					for (int j = 0; j < triangles.Count; j += 3)
					{
						Vector3 first = vertices[triangles[j]];
						Vector3 second = vertices[triangles[j + 1]];
						Vector3 third = vertices[triangles[j + 2]];
						Vector3 face = Vector3.Cross(second - first, third - first);
						for (int k = j; k < j + 3; k++)
						{
							Vector3 key = vertices[triangles[k]];
							Vector3 existing;
							sums.TryGetValue(key, out existing);
							sums[key] = existing + face;
						}
					}
					foreach (int item in triangles)
					{
						normals[item] = sums[vertices[item]].normalized;
					}
					mesh.normals = normals;
				}
				if (tangents)
				{
					// Tangents come after the final normals because they are derived from them.
					mesh.RecalculateTangents();
				}
				// Triangles were set without bounds, so bounds are computed once here.
				mesh.RecalculateBounds();
				return mesh;
			}
		}
	}
	internal static class DeepCargoDropFrame
	{
		private const int Turn = 360;

		private const int Base = 360000;

		private const int StepsPerMeter = 40;

		private const int MinStep = -400;

		private const int MaxStep = 9600;

		private const int StepsPerIsland = 10001;

		internal static int Encode(int yaw, int island, float height)
		{
			int step = (int)Math.Round(height * 40f);
			if (step < -400 || step > 9600)
			{
				return yaw;
			}
			// A height outside -10 m to 240 m (steps -400 to 9600) falls back to the bare yaw,
			// which decodes as "no frame" as long as it stays below 360000. Example: yaw 90,
			// island 2, height 1.5 gives step 60, index 2*10001+460=20462, value
			// 360000+20462*360+90=7726410.
			return 360000 + (island * 10001 + step + 400) * 360 + yaw % 360;
		}

		internal static bool TryDecode(int value, out int yaw, out int island, out float height)
		{
			yaw = value;
			island = -1;
			height = 0f;
			// 11161080 is 360000+3*10001*360, so only islands 0 to 2 decode. Anything below 360000
			// is treated as a plain yaw.
			if (value < 360000 || value >= 11161080)
			{
				return false;
			}
			// Integer division drops the yaw part. Base and slot stride are both multiples of 360,
			// so value%360 recovers the yaw.
			int index = (value - 360000) / 360;
			yaw = value % 360;
			island = index / 10001;
			height = (float)(-400 + index % 10001) / 40f;
			return true;
		}
	}
	[HarmonyPatch(typeof(EntranceTeleport), "TeleportPlayer")]
	internal static class DeepCloudDoor
	{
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
			Transform island;
			if (!__instance.isEntranceToBuilding && round != null && round.TryGetCloudDoor(__instance, out var outside, out island))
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
			if (!(player == null) && !(outside == null) && !(round == null) && !(round != DeepPlugin.Round) && !player.isInsideFactory && !(__instance.exitScript != outside) && !(outside.entrancePoint == null))
			{
				Vector3 position = outside.entrancePoint.position;
				// 0.1225 is 0.35 squared. The drift starts only if the teleport really put the
				// player within 0.35 m of the exit point.
				if (!((player.transform.position - position).sqrMagnitude > 0.122499995f))
				{
					Vector3 directionToSky = Vector3.ProjectOnPlane(position - outside.transform.position, Vector3.up);
					bool drifting = round.StartCloudDoorDrift(player, __state.Island, directionToSky);
					DeepPlugin.Log?.LogDebug($"消防门 {outside.entranceId} 云上出门 · 玩家 {player.actualClientId} · 漂浮 {drifting}。");
				}
			}
		}
	}
	internal sealed class DeepDogNoise
	{
		[HarmonyPatch(typeof(MouthDogAI), "DetectNoise")]
		private static class Relay
		{
			private static bool Prefix(MouthDogAI __instance, Vector3 noisePosition, float noiseLoudness, int noiseID)
			{
				if (!DeepLevel.IsActive || !__instance.IsSpawned)
				{
					return true;
				}
				if (__instance.IsOwner)
				{
					// The host's own DetectNoise calls from Receive also pass through here as
					// owner, so a dog being carried by DogTravel ignores relayed noise too.
					return !(DeepRound.Current?.DogTravel?.IsCarrying(__instance)).GetValueOrDefault();
				}
				NetworkManager singleton = NetworkManager.Singleton;
				DeepRound current = DeepRound.Current;
				if (__instance.OwnerClientId != 0)
				{
					return true;
				}
				PlayerControllerB localPlayerController = GameNetworkManager.Instance?.localPlayerController;
				if ((noiseID == 6 || noiseID == 75) && singleton?.IsConnectedClient == true && current?.NetworkLive == true && current.Session != 0 && localPlayerController != null && !localPlayerController.isPlayerDead && !localPlayerController.isInsideFactory && (localPlayerController.transform.position - noisePosition).sqrMagnitude < 1f)
				{
					int slot = ((noiseID == 75) ? 1 : 0);
					int frameCount = Time.frameCount;
					// At most one relay per noise kind per frame. Slot 0 is footsteps and slot 1
					// is voice. The -1 start keeps frame 0 sendable.
					if (sentFrames[slot] == frameCount)
					{
						return false;
					}
					sentFrames[slot] = frameCount;
					using FastBufferWriter fastBufferWriter = new FastBufferWriter(13, Allocator.Temp, -1);
					ulong session = current.Session;
					fastBufferWriter.WriteValueSafe<ulong>(ref session, default(FastBufferWriter.ForPrimitives));
					byte id = (byte)noiseID;
					fastBufferWriter.WriteValueSafe<byte>(ref id, default(FastBufferWriter.ForPrimitives));
					fastBufferWriter.WriteValueSafe<float>(ref noiseLoudness, default(FastBufferWriter.ForPrimitives));
					singleton.CustomMessagingManager.SendNamedMessage("com.selsarel.giantsdeep.dog.noise.v2", 0uL, fastBufferWriter, NetworkDelivery.Unreliable);
				}
				// A non-owner copy of a host-owned dog never handles the noise itself. Only the
				// host's copy reacts, and only through the relay.
				return false;
			}
		}

		private const string Message = "com.selsarel.giantsdeep.dog.noise.v2";

		private const byte Footstep = 6;

		private const byte Voice = 75;

		private readonly Dictionary<ulong, float> lastFootstep = new Dictionary<ulong, float>();

		private readonly Dictionary<ulong, float> lastVoice = new Dictionary<ulong, float>();

		private static readonly int[] sentFrames = new int[] { -1, -1 };

		private NetworkManager network;

		internal static PlayerControllerB RelayedPlayer { get; private set; }

		internal void Forget(ulong client)
		{
			lastFootstep.Remove(client);
			lastVoice.Remove(client);
		}

		internal void Bind(NetworkManager value)
		{
			// The throttle tables are keyed by client ids of the old manager, so they are cleared
			// on rebind. Only a server listens for relayed noise.
			if (!(network == value))
			{
				network?.CustomMessagingManager?.UnregisterNamedMessageHandler("com.selsarel.giantsdeep.dog.noise.v2");
				lastFootstep.Clear();
				lastVoice.Clear();
				network = value;
				if (network?.IsServer ?? false)
				{
					network.CustomMessagingManager.RegisterNamedMessageHandler("com.selsarel.giantsdeep.dog.noise.v2", Receive);
				}
			}
		}

		private void Receive(ulong sender, FastBufferReader reader)
		{
			StartOfRound instance = StartOfRound.Instance;
			DeepRound current = DeepRound.Current;
			if (network?.IsServer != true || current?.NetworkLive != true || !current.IsReady(sender) || !network.ConnectedClients.ContainsKey(sender) || !DeepLevel.IsActive || instance == null || instance.inShipPhase || instance.shipIsLeaving || reader.Length - reader.Position != 13)
			{
				return;
			}
			reader.ReadValueSafe<ulong>(out var session, default(FastBufferWriter.ForPrimitives));
			// A session mismatch means the message belongs to an earlier round and is dropped.
			if (session != current.Session)
			{
				return;
			}
			reader.ReadValueSafe<byte>(out var noiseId, default(FastBufferWriter.ForPrimitives));
			reader.ReadValueSafe<float>(out var loudness, default(FastBufferWriter.ForPrimitives));
			bool known = noiseId == 6 || noiseId == 75;
			if (!known || float.IsNaN(loudness) || float.IsInfinity(loudness))
			{
				return;
			}
			PlayerControllerB player = instance.allPlayerScripts.FirstOrDefault((PlayerControllerB p) => p != null && p.actualClientId == sender);
			if (player == null || !player.isPlayerControlled || player.isPlayerDead || player.isInsideFactory)
			{
				return;
			}
			// The client's loudness only selects a level. Voice is clamped to 0.6 to 0.9,
			// footsteps become a fixed 0.6 or 0.4, and the position comes from the host's copy of
			// the player, not the message.
			bool loud = loudness >= 0.55f;
			float range = ((noiseId == 75) ? 36f : (loud ? 22f : 17f));
			Vector3 position = player.transform.position;
			Dictionary<ulong, float> lastHeard = ((noiseId == 75) ? lastVoice : lastFootstep);
			float now = Time.unscaledTime;
			// Throttling is per sender and per kind. The timestamp is stored only when some dog
			// heard the noise, so noise with no dog in range does not start the cooldown.
			if (lastHeard.TryGetValue(sender, out var last) && now - last < ((noiseId == 75) ? 0.12f : 0.08f))
			{
				return;
			}
			loudness = ((noiseId == 75) ? Mathf.Clamp(loudness, 0.6f, 0.9f) : (loud ? 0.6f : 0.4f));
			IReadOnlyList<EnemyAI> spawnedEnemies = RoundManager.Instance?.SpawnedEnemies;
			if (spawnedEnemies == null)
			{
				return;
			}
			// RelayedPlayer names the source player only while these DetectNoise calls run. The
			// previous value is restored even if one of them throws.
			PlayerControllerB relayedPlayer = RelayedPlayer;
			RelayedPlayer = player;
			try
			{
				foreach (EnemyAI item in spawnedEnemies)
				{
					MouthDogAI mouthDogAI = item as MouthDogAI;
					// With the hangar doors shut, a dog hears the player only when both are on the
					// same side of the ship wall.
					if (mouthDogAI != null && mouthDogAI.IsOwner && !mouthDogAI.isEnemyDead && (!instance.hangarDoorsClosed || mouthDogAI.isInsidePlayerShip == player.isInHangarShipRoom) && !((mouthDogAI.transform.position - position).sqrMagnitude > range * range))
					{
						lastHeard[sender] = now;
						mouthDogAI.DetectNoise(position, loudness, 0, (int)noiseId);
					}
				}
			}
			finally
			{
				RelayedPlayer = relayedPlayer;
			}
		}
	}
}
namespace System.Runtime.CompilerServices
{
	[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
	internal sealed class IgnoresAccessChecksToAttribute : Attribute
	{
		public IgnoresAccessChecksToAttribute(string assemblyName)
		{
		}
	}
}
