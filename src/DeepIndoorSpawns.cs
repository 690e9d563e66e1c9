/*
 * Limits how often two specific indoor enemies can spawn on the deep level by capping their weight
 * at 20 and handing the surplus, one point at a time and chosen by the map seed, to the other
 * eligible indoor enemies. The Harmony prefix does its work only on the server, and only when the
 * level being planned is the current one. It builds a modified copy of `level.Enemies` and swaps
 * it in for the duration of the original call. It passes the level and both lists to the finalizer
 * through `__state`, and the finalizer puts the original list back. A log line is written once per
 * round manager and seed pair.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;

namespace GiantsDeep
{
    /// <summary>深巨星上限制目标室内怪的权重，多出的权重按种子分给其余室内怪；本轮结束后换回原池。</summary>
    [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.PlotOutEnemiesForNextHour))]
    internal static class DeepIndoorSpawns
    {
        /// <summary>
        /// Carries state from Prefix to Finalizer through Harmony's `__state`: the level, the
        /// untouched list to restore, and the substituted list used as an identity check.
        /// </summary>
        private sealed class PoolSwap
        {
            internal SelectableLevel Level;
            internal List<SpawnableEnemyWithRarity> Original;
            internal List<SpawnableEnemyWithRarity> Adjusted;
        }

        /// <summary>目标室内怪的权重上限。</summary>
        private const int TargetWeight = 20;
        /// <summary>与地图种子异或，得到分配补数的随机流。</summary>
        private const int SeedSalt = 0x2D3641A7;

        /// <summary>上次播报的回合与种子；同一对不重复播报。</summary>
        private static (RoundManager round, int seed) lastLogged;

        /// 排在其他前缀之后执行；换回原池放在 <see cref="Finalizer"/>。
        [HarmonyPriority(Priority.Last)]
        private static void Prefix(RoundManager __instance, out PoolSwap __state)
        {
            // A null state means no swap took place, so the finalizer leaves the level alone.
            __state = null;
            if (!DeepLevel.IsActive) return;
            if (!__instance.IsServer) return;
            if (__instance.currentLevel != StartOfRound.Instance.currentLevel) return;

            var level = __instance.currentLevel;
            // 只读原列表，改动写进副本。
            var original = level.Enemies;
            if (original == null || original.Count == 0) return;

            // Seeding from `randomMapSeed` makes the same map seed always produce the same
            // redistribution.
            int seed = StartOfRound.Instance.randomMapSeed;
            var sharers = new List<int>();   // 可分到补数的室内怪
            var targets = new List<int>();   // 被封顶的目标室内怪
            // Starts as a copy of every rarity; slots for null entries stay 0 and are never
            // written back, because the rebuild loop skips nulls.
            var weights = new int[original.Count];
            int reclaimed = 0;

            for (int i = 0; i < original.Count; i++)
            {
                var entry = original[i];
                if (entry == null) continue;
                weights[i] = entry.rarity;

                var type = entry.enemyType;
                // Entries with a missing type, disabled spawning or no positive rarity keep their
                // weight unchanged; they are neither capped nor given a share.
                if (type == null || type.spawningDisabled || entry.rarity <= 0) continue;

                if (IsTarget(type))
                {
                    // Example: a target with rarity 55 becomes 20, and 35 is added to `reclaimed`;
                    // a target at 20 or below is left alone and is not listed.
                    if (entry.rarity > TargetWeight)
                    {
                        targets.Add(i);
                        weights[i] = TargetWeight;
                        reclaimed += entry.rarity - TargetWeight;
                    }
                }
                else if (type.enemyName != "Girl")  // 不给 Girl 补数
                {
                    sharers.Add(i);
                }
            }

            // If no target exceeded the cap, the pool is not touched and `__state` stays null.
            if (reclaimed == 0) return;

            // With no sharers the surplus is simply removed, and the targets are still capped.
            if (sharers.Count > 0)
            {
                var rng = new System.Random(seed ^ SeedSalt);
                // Each reclaimed point goes to a random sharer, so the total weight is preserved.
                // For example, 35 points spread over 3 sharers always add up to +35, though not
                // necessarily evenly.
                for (int i = 0; i < reclaimed; i++)
                    weights[sharers[rng.Next(sharers.Count)]]++;
            }

            // Changed slots get new entry objects rather than edited rarity fields, so the entries
            // in the original list keep their values for the restore.
            var adjusted = new List<SpawnableEnemyWithRarity>(original);
            for (int i = 0; i < original.Count; i++)
                if (original[i] != null && weights[i] != original[i].rarity)
                    adjusted[i] = new SpawnableEnemyWithRarity(original[i].enemyType, weights[i]);

            // Prevents the same summary from being logged again each time enemies are planned for
            // another hour with the same manager and seed.
            if (lastLogged.round != __instance || lastLogged.seed != seed)
            {
                lastLogged = (__instance, seed);
                string tally = string.Join("、", targets.Select(i => $"{original[i].enemyType.enemyName} {original[i].rarity}→{weights[i]}"));
                string repaid = string.Join("、", sharers.Where(i => weights[i] != original[i].rarity)
                                    .Select(i => $"{original[i].enemyType.enemyName} +{weights[i] - original[i].rarity}"));
                DeepPlugin.Log.LogInfo($"深巨星室内刷怪 · 种子 {seed} · {tally} · 补回 {repaid}。");
            }

            // The state is recorded before the list is replaced, so the finalizer always sees the
            // list it has to put back.
            __state = new PoolSwap { Level = level, Original = original, Adjusted = adjusted };
            level.Enemies = adjusted;
        }

        /// <summary>
        /// Matches first by enemy name and then by the full type name of the prefab's `EnemyAI`
        /// component, so an unrelated enemy that shares a name is not capped.
        /// </summary>
        private static bool IsTarget(EnemyType enemy)
        {
            string expectedType = enemy.enemyName switch
            {
                "Football" => "Kittenji.FootballEntity.FootballAI",
                "Herobrine" => "Kittenji.HerobrineMod.HerobrineAI",
                _ => null,
            };
            if (expectedType != null && enemy.enemyPrefab != null)
                return enemy.enemyPrefab.GetComponent<EnemyAI>()?.GetType().FullName == expectedType;

            return false;
        }

        /// <summary>
        /// Harmony runs finalizers even if the patched method throws. The original list is restored
        /// only while `Enemies` still holds the adjusted list, so a list replaced by other code in
        /// the meantime is left as it is.
        /// </summary>
        private static void Finalizer(PoolSwap __state)
        {
            if (__state != null && __state.Level != null && ReferenceEquals(__state.Level.Enemies, __state.Adjusted))
                __state.Level.Enemies = __state.Original;
        }
    }
}
