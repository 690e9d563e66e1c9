/*
 * Before the game's start-of-round power setup on the active level, rebuilds the powered-lights
 * list from the generated dungeon, then logs lamp and breaker state after a short delay. The
 * prefix passes the previous lamp count through __state, with -1 meaning it did nothing. The
 * postfix starts the report only when the prefix ran.
 */
namespace GiantsDeep;

using System.Collections;
using HarmonyLib;
using UnityEngine;

[HarmonyPatch(typeof(RoundManager), "SetPowerOffAtStart")]
internal static class DeepFacilityPower
{
    [HarmonyPrefix]
    private static void RefreshGeneratedLights(RoundManager __instance, out int __state)
    {
        __state = -1;
        if (!DeepLevel.IsActive || !__instance.dungeonCompletedGenerating)
            return;

        __state = __instance.allPoweredLightsAnimators?.Count ?? 0;
        // Restoring Random.state afterwards means any random draws RefreshLightsList makes do not
        // shift the shared sequence that the native setup continues with.
        Random.State original = Random.state;
        try
        {
            __instance.RefreshLightsList();
        }
        finally
        {
            Random.state = original;
        }
    }

    [HarmonyPostfix]
    private static void CheckStartupPower(RoundManager __instance, int __state)
    {
        if (__state >= 0)
            __instance.StartCoroutine(ReportAfterNativeSwitch(__instance, __state));
    }

    private static IEnumerator ReportAfterNativeSwitch(RoundManager round, int previousCount)
    {
        // The seed is captured before the 0.35-second scaled-time wait, so the report is dropped
        // if a new round began in the meantime.
        int seed = StartOfRound.Instance.randomMapSeed;
        yield return new WaitForSeconds(0.35f);

        if (!DeepLevel.IsActive || round == null || !round.dungeonCompletedGenerating
            || StartOfRound.Instance?.randomMapSeed != seed)
        {
            yield break;
        }

        BreakerBox breaker = Object.FindObjectOfType<BreakerBox>();
        int lit = 0;
        // Uninitialized animators are skipped, because GetBool needs an initialized animator.
        foreach (Animator lamp in round.allPoweredLightsAnimators)
        {
            if (lamp != null && lamp.isInitialized && lamp.GetBool("on"))
                lit++;
        }
        string breakerState = breaker == null ? "未找到" : breaker.isPowerOn ? "供电" : "断电";
        DeepPlugin.Log.LogInfo($"深巨星工厂供电 · 灯具 {previousCount} → {round.allPoweredLightsAnimators.Count} · " +
            $"点亮 {lit} · 电闸 {breakerState} · 设备断电 {round.powerOffPermanently}。");
    }
}
