/*
 * Adds a seeded bonus to the number of scrap items the host spawns on the active level. A
 * transpiler finds where the count is multiplied by scrapAmountMultiplier and converted to int.
 * After that conversion it inserts a call that passes the int and the RoundManager to
 * AdjustScrapCount, whose return value replaces the count.
 */
namespace GiantsDeep;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

[HarmonyPatch(typeof(RoundManager), "SpawnScrapInLevel")]
internal static class DeepFacilityLoot
{
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> AddScrapBonus(IEnumerable<CodeInstruction> instructions)
    {
        var code = instructions.ToList();
        FieldInfo multiplier = AccessTools.Field(typeof(RoundManager), "scrapAmountMultiplier");
        // Only the first match is patched. If there is no match, the warning below is logged and
        // the method is left unchanged.
        for (int index = 0; index < code.Count - 2; index++)
        {
            if (code[index].opcode != OpCodes.Ldfld || !Equals(code[index].operand, multiplier)
                || code[index + 1].opcode != OpCodes.Mul || code[index + 2].opcode != OpCodes.Conv_I4)
                continue;

            code.Insert(index + 3, new CodeInstruction(OpCodes.Ldarg_0));
            code.Insert(index + 4, new CodeInstruction(OpCodes.Call,
                AccessTools.Method(typeof(DeepFacilityLoot), nameof(AdjustScrapCount))));
            return code;
        }

        DeepPlugin.Log.LogWarning("深巨星废品奖励 · 未找到原版数量计算，保留原版结果。");
        return code;
    }

    private static int AdjustScrapCount(int baseline, RoundManager round)
    {
        // Clients and other levels keep the baseline unchanged.
        if (!round.IsServer || !DeepLevel.IsActive)
            return baseline;
        int seed = StartOfRound.Instance.randomMapSeed;
        // XOR with a fixed constant means the same map seed always yields the same bonus. Next(2,
        // 6) returns 2 to 5 inclusive.
        int bonus = new System.Random(seed ^ 1301034663).Next(2, 6);
        DeepFacilityDiagnostics.RecordLootPlan(round, baseline, bonus);
        DeepPlugin.Log.LogInfo($"深巨星工厂废品 · 基础 {baseline} · 本局加 {bonus} · 计划 {baseline + bonus} 件 · 地图种子 {seed}。");
        return baseline + bonus;
    }
}
