/*
 * Plugin entry point that adds the level to the game and doubles outdoor gravity for players.
 * Awake reads the weather option, applies every Harmony patch in the assembly, registers the level
 * and listens for scene loads. Each load builds the surface object only while Round is still
 * unset. GravityPatch rewrites PlayerControllerB.Update so that three fall-speed updates pass
 * their per-frame step through Scale. Scale leaves the step alone indoors, zeroes it while a lift
 * holds the player, and doubles it otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace GiantsDeep;

[BepInPlugin(Id, "深巨星", Version)]
[BepInDependency("imabatby.lethallevelloader")]
public sealed class DeepPlugin : BaseUnityPlugin
{
    public const string Id = "com.selsarel.giantsdeep";
    public const string Version = "0.3.50";

    internal static ManualLogSource Log = null!;
    /// <summary>
    /// Set only after a surface has fully built; while it is non-null, later scene loads build
    /// nothing and Scale may change gravity.
    /// </summary>
    internal static DeepRound? Round;
    internal static bool DetailedWeather;

    private void Awake()
    {
        Log = Logger;
        DetailedWeather = Config.Bind("画面", "额外天气特效", false, "Extra weather effects: more cloud layers and distant lightning. Lightweight effects are used by default.\n额外天气特效：开启额外云层和远海闪电。默认采用轻量特效。").Value;
        new Harmony(Id).PatchAll(typeof(DeepPlugin).Assembly);
        DeepLevel.Register();
        SceneManager.sceneLoaded += OnSceneLoaded;
        Log.LogInfo($"深巨星 {Version} 初始化 · 四岛 / 双向牵引环 / 双无眼狗上限 / 假人过环与卷飞 / 原版工厂门落点。");
    }

    private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        if (!DeepLevel.IsActive || Round != null)
        {
            return;
        }
        try
        {
            // When preparation fails, rebuilt may carry a message, which is logged as a warning
            // before the method returns.
            if (!DeepLevel.TryPrepare(scene, out Vector3 position, out Quaternion rotation, out EntranceTeleport[] entrances, out string rebuilt))
            {
                if (!string.IsNullOrEmpty(rebuilt)) Log.LogWarning(rebuilt);
                return;
            }
            GameObject surface = new("GiantsDeep.Surface");
            SceneManager.MoveGameObjectToScene(surface, scene);
            surface.transform.SetPositionAndRotation(position, rotation);
            try
            {
                // If AddComponent or Initialize throws, the half-built object is destroyed and the
                // error is rethrown to the outer handler, so Round is never set to a failed build.
                DeepRound built = surface.AddComponent<DeepRound>();
                built.Initialize(entrances);
                Round = built;
                Log.LogInfo($"深巨星已构建四岛，场景 {scene.name}，船坪 {position}。");
            }
            catch
            {
                Destroy(surface);
                throw;
            }
        }
        catch (Exception error)
        {
            Log.LogError($"深巨星地表构建失败：{error}");
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.Update))]
    private static class GravityPatch
    {
        /// <summary>
        /// Stops a failed match from being logged on every run until a successful match clears it.
        /// </summary>
        private static bool reportedMismatch;

        [HarmonyTranspiler, HarmonyPriority(Priority.First)]
        private static IEnumerable<CodeInstruction> AdjustPlayerGravity(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> codes = instructions.ToList();
            // Nops are dropped so that the pattern sees adjacent real opcodes. These are the same
            // instruction objects as in codes, which lets IndexOf find them later.
            CodeInstruction[] actual = [.. codes.Where(code => code.opcode != OpCodes.Nop)];
            Dictionary<(string Field, float Acceleration), CodeInstruction> matches = new();
            int dawnMatches = 0;
            bool ambiguous = false;
            // The pattern is: ldfld fallValue or fallValueUncapped, ldc.r4 26 or 38, a deltaTime
            // getter call, mul, optionally a Dawn.SurfaceRegistrationHandler.GetGravityStrength
            // call with mul, then sub. Starting at 1 makes i - 1 readable.
            for (int i = 1; i + 4 < actual.Length; i++)
            {
                if (!TryAcceleration(actual[i], out float acceleration)
                    || !IsDeltaTime(actual[i + 1])
                    || actual[i + 2].opcode != OpCodes.Mul
                    || PlayerFallField(actual[i - 1], OpCodes.Ldfld) is not string field)
                {
                    continue;
                }
                int multiply = i + 2;
                bool dawnScaled = i + 6 < actual.Length && IsDawnGravity(actual[i + 3]) && actual[i + 4].opcode == OpCodes.Mul;
                if (dawnScaled)
                {
                    // The extra call and mul push the product two instructions later, so Scale
                    // applies after that multiplier as well.
                    multiply += 2;
                }
                int subtract = multiply + 1;
                if (actual[subtract].opcode != OpCodes.Sub)
                {
                    continue;
                }
                // fallValueUncapped must be stored right after the sub. fallValue must use 38 and
                // go through Mathf.Clamp before its store, which leaves exactly three possible
                // keys.
                bool validTail = field == "fallValueUncapped"
                    ? PlayerFallField(actual[subtract + 1], OpCodes.Stfld) == field
                    : acceleration == 38f && subtract + 5 < actual.Length
                        && IsClamp(actual[subtract + 4])
                        && PlayerFallField(actual[subtract + 5], OpCodes.Stfld) == field;
                // A second valid site for the same key marks the match as ambiguous, while a site
                // with an invalid tail is simply skipped.
                if (!validTail || !matches.TryAdd((field, acceleration), actual[multiply]))
                {
                    ambiguous |= validTail;
                }
                else if (dawnScaled)
                {
                    dawnMatches++;
                }
            }
            // Anything other than one site per key leaves Update unchanged, and the first time it
            // logs up to six nine-instruction windows around candidate constants.
            if (ambiguous || matches.Count != 3)
            {
                if (!reportedMismatch)
                {
                    reportedMismatch = true;
                    IEnumerable<string> candidates = Enumerable.Range(1, Math.Max(0, actual.Length - 1))
                        .Where(i => TryAcceleration(actual[i], out _) && PlayerFallField(actual[i - 1], OpCodes.Ldfld) is not null)
                        .Take(6)
                        .Select(i => string.Join(" ", actual.Skip(i - 1).Take(9).Select(code => $"{code}")));
                    Log?.LogWarning($"深巨星重力补丁匹配 {matches.Count}/3（重复匹配：{ambiguous}），未应用深巨星倍率。候选指令 {string.Join(" | ", candidates)}");
                }
                return codes;
            }
            MethodInfo scaler = AccessTools.Method(typeof(GravityPatch), nameof(Scale))!;
            // Insertion runs from the highest index down so the lower indices stay valid. After
            // each mul, ldarg.0 pushes the player, and Scale(step, player) replaces the step
            // before the sub.
            foreach (int index in matches.Values.Select(code => codes.IndexOf(code)).OrderByDescending(index => index))
            {
                codes.InsertRange(index + 1,
                [
                    new CodeInstruction(OpCodes.Ldarg_0),
                    new CodeInstruction(OpCodes.Call, scaler),
                ]);
            }
            reportedMismatch = false;
            Log?.LogInfo($"深巨星两倍地表重力补丁匹配 3/3，识别到 DawnLib 倍率 {dawnMatches}/3。");
            return codes;
        }

        private static bool TryAcceleration(CodeInstruction instruction, out float acceleration)
        {
            // The constant is accepted whether its operand is boxed as float or as double.
            acceleration = instruction.operand is float value ? value : instruction.operand is double number ? (float)number : 0f;
            return instruction.opcode == OpCodes.Ldc_R4 && acceleration is 26f or 38f;
        }

        /// <summary>
        /// Matches any static, parameterless float getter whose name contains get_deltaTime,
        /// whatever type declares it.
        /// </summary>
        private static bool IsDeltaTime(CodeInstruction instruction) =>
            instruction.opcode == OpCodes.Call
            && instruction.operand is MethodInfo getter
            && getter.ReturnType == typeof(float)
            && getter.IsStatic
            && getter.GetParameters().Length == 0
            && getter.Name.Contains("get_deltaTime");

        private static bool IsDawnGravity(CodeInstruction instruction) =>
            instruction.opcode == OpCodes.Call
            && instruction.operand is MethodInfo { DeclaringType.FullName: "Dawn.SurfaceRegistrationHandler", Name: "GetGravityStrength" } method
            && method.IsStatic
            && method.ReturnType == typeof(float)
            && method.GetParameters().Length == 0;

        private static bool IsClamp(CodeInstruction instruction) =>
            instruction.opcode == OpCodes.Call
            && instruction.operand is MethodInfo { Name: nameof(Mathf.Clamp), DeclaringType.FullName: string name }
            && name == typeof(Mathf).FullName;

        private static string? PlayerFallField(CodeInstruction instruction, OpCode opcode)
        {
            if (instruction.opcode != opcode
                || instruction.operand is not FieldInfo { DeclaringType.FullName: { } name, Name: { } field }
                || name != typeof(PlayerControllerB).FullName)
            {
                return null;
            }
            return field is "fallValue" or "fallValueUncapped" ? field : null;
        }

        /// <summary>
        /// With acceleration 38 and a 0.02 s frame, the step of 0.76 becomes 1.52 on the surface.
        /// It stays 0.76 in the factory, ship room or elevator, and is 0 while a lift suppresses
        /// gravity.
        /// </summary>
        private static float Scale(float velocityStep, PlayerControllerB player) =>
            DeepPlugin.Round == null || !DeepLevel.IsActive || player.isInsideFactory || player.isInHangarShipRoom || player.isInElevator
                ? velocityStep
                : DeepLiftRider.SuppressesNativeGravity(player) ? 0f : velocityStep * 2f;
    }
}
