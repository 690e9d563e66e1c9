/*
 * Traces the local player's trips through facility doors on the active level and guards the remote
 * teleport RPC. A prefix that runs first captures a Passage, holding the round, player, start
 * position, sequence number and seed. The postfix that runs last logs the outcome and, if the
 * inside flag flipped, starts a coroutine that logs again 0.3 and 1.2 seconds later. A transpiler
 * on the client RPC lets it return early when the exit pair has not been resolved, updating only
 * the player's inside flags.
 */
namespace GiantsDeep;

using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

[HarmonyPatch(typeof(EntranceTeleport), nameof(EntranceTeleport.TeleportPlayer))]
internal static class DeepFacilityEntrance
{
    /// <summary>
    /// Incremented by each new Passage. Delayed logs compare against it, so only the newest passage
    /// keeps logging.
    /// </summary>
    private static int latestPassage;

    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void ObserveBefore(EntranceTeleport __instance, out Passage __state)
    {
        __state = default;
        DeepRound round = DeepRound.Current;
        StartOfRound start = StartOfRound.Instance;
        PlayerControllerB player = GameNetworkManager.Instance?.localPlayerController;
        // If isInsideFactory already equals isEntranceToBuilding, the player is on the destination
        // side and nothing is recorded. __state then stays default, and the postfix returns on its
        // null Player.
        if (!DeepLevel.IsActive || round == null || start == null || player == null || !player.IsOwner
            || !player.isPlayerControlled || player.isPlayerDead || player.isInsideFactory == __instance.isEntranceToBuilding)
            return;
        __state = new Passage(round, player, start.randomMapSeed);
    }

    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void ObserveAfter(EntranceTeleport __instance, Passage __state)
    {
        PlayerControllerB player = __state.Player;
        if (player == null || __state.Round == null) return;
        // The teleport took effect when the inside flag now matches the door's direction.
        bool switched = player.isInsideFactory == __instance.isEntranceToBuilding;
        EntranceTeleport target = switched ? __instance.exitScript : null;
        string targetText = target?.entrancePoint != null ? target.entrancePoint.position.ToString("F2") : "未读取";
        string direction = __instance.isEntranceToBuilding ? "岛上进厂" : "厂内出门";
        // Passes the outside door: the door itself when entering, or its exit when leaving.
        string doorMode = __state.Round.DescribeOutdoorDoor(__instance.isEntranceToBuilding ? __instance : target);
        DeepPlugin.Log?.LogInfo($"{__state.Tag} · {direction} · 门 ID {__instance.entranceId} · {doorMode} · " +
            $"过门前 {__state.Before:F2} · 原版目标 {targetText} · {ReadPlayer(player)} · 状态切换 {switched}。");

        if (switched)
            __state.Round.StartCoroutine(ObserveAfterDelay(__state));
    }

    private static IEnumerator ObserveAfterDelay(Passage passage)
    {
        yield return new WaitForSecondsRealtime(0.3f);
        if (!CanObserve(passage)) yield break;
        DeepPlugin.Log?.LogInfo($"{passage.Tag} · +0.3 秒 · {ReadPlayer(passage.Player)}。");

        // A dead player is logged once and not followed further.
        if (passage.Player.isPlayerDead)
            yield break;

        yield return new WaitForSecondsRealtime(0.9f);
        if (CanObserve(passage))
            DeepPlugin.Log?.LogInfo($"{passage.Tag} · +1.2 秒 · {ReadPlayer(passage.Player)}。");
    }

    /// <summary>
    /// Drops a delayed log if the level is inactive, the round or seed changed, a newer passage
    /// started, or the local player changed.
    /// </summary>
    private static bool CanObserve(Passage passage) => DeepLevel.IsActive
        && passage.Round != null && passage.Round == DeepRound.Current
        && passage.Number == latestPassage && StartOfRound.Instance?.randomMapSeed == passage.Seed
        && passage.Player != null && passage.Player == GameNetworkManager.Instance?.localPlayerController;

    private static string ReadPlayer(PlayerControllerB player) =>
        $"实际位置 {player.transform.position:F2} · 厂内 {player.isInsideFactory} · " +
        $"接地 {player.thisController?.isGrounded} · 下落量 {player.fallValue:0.0}/{player.fallValueUncapped:0.0} · 死亡 {player.isPlayerDead}";

    private readonly struct Passage
    {
        internal readonly DeepRound Round;
        internal readonly PlayerControllerB Player;
        internal readonly Vector3 Before;
        internal readonly int Number;
        internal readonly int Seed;

        internal Passage(DeepRound round, PlayerControllerB player, int seed)
        {
            Round = round;
            Player = player;
            Before = player.transform.position;
            // The counter is incremented before it is read, so the first passage is numbered 1.
            Number = ++latestPassage;
            Seed = seed;
        }

        internal string Tag => $"深巨星过门 #{Number} · 种子 {Seed}";
    }

    [HarmonyPatch(typeof(EntranceTeleport), nameof(EntranceTeleport.TeleportPlayerClientRpc))]
    private static class RemoteDoorReady
    {
        private static bool reported;

        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> original, ILGenerator generator)
        {
            var code = new List<CodeInstruction>(original);
            MethodInfo find = AccessTools.Method(typeof(EntranceTeleport), nameof(EntranceTeleport.FindExitPoint));
            // Expects the FindExitPoint result to be discarded by a Pop. Otherwise the method is
            // left unchanged and a warning is logged.
            int call = code.FindIndex(candidate => candidate.Calls(find));
            if (call < 0 || call + 2 >= code.Count || code[call + 1].opcode != OpCodes.Pop)
            {
                DeepPlugin.Log?.LogWarning("深巨星过门保护 · 未找到原版配对检查。");
                return code;
            }

            Label resume = generator.DefineLabel();
            // The resume label goes on the instruction that followed the Pop. The check is
            // inserted before that instruction, so any existing branches to it still skip the
            // inserted block.
            var labels = (List<Label>)AccessTools.Field(typeof(CodeInstruction), "labels").GetValue(code[call + 2]);
            labels.Add(resume);
            // Replacing the Pop with Ldarg_0, then loading argument 1, puts the bool result, the
            // door and the player index on the stack for CanApply. A true result jumps to resume,
            // and false returns from the RPC.
            code[call + 1].opcode = OpCodes.Ldarg_0;
            code.InsertRange(call + 2, new[]
            {
                new CodeInstruction(OpCodes.Ldarg_1),
                new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(RemoteDoorReady), nameof(CanApply))),
                new CodeInstruction(OpCodes.Brtrue, resume),
                new CodeInstruction(OpCodes.Ret)
            });
            return code;
        }

        /// <summary>
        /// Returns true to let the RPC continue when the level is inactive or the exit and its
        /// entrance point exist. Otherwise a valid player index gets its inside, elevator and ship
        /// flags and its held items' factory flags set to match the door, without moving the
        /// player.
        /// </summary>
        private static bool CanApply(bool found, EntranceTeleport door, int playerIndex)
        {
            if (!DeepLevel.IsActive || (found && door.exitScript?.entrancePoint != null))
                return true;

            var players = StartOfRound.Instance?.allPlayerScripts;
            if (players != null && playerIndex >= 0 && playerIndex < players.Length && players[playerIndex] != null)
            {
                PlayerControllerB player = players[playerIndex];
                player.isInsideFactory = door.isEntranceToBuilding;
                player.isInElevator = player.isInHangarShipRoom = false;
                if (player.ItemSlots != null)
                {
                    foreach (GrabbableObject item in player.ItemSlots)
                    {
                        if (item != null)
                            item.isInFactory = player.isInsideFactory;
                    }
                }
            }
            // The flag is static, so the warning appears only once per process.
            if (!reported)
            {
                reported = true;
                DeepPlugin.Log?.LogWarning($"深巨星远端过门 · 门 {door.entranceId} 尚未配对，沿用玩家后续位置同步。");
            }
            return false;
        }
    }
}
