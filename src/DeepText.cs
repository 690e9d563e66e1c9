/*
 * Supplies the fixed English and Chinese strings shown for the moon, rewrites the simulation
 * readout phrase by phrase, and gives TextMeshPro texts a font that can draw Chinese. ApplyFont
 * calls LoadFallback at most once to load a bundled font. For each original font it then builds
 * and caches a copy whose fallback table ends with that font.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TMPro;
using UnityEngine;

namespace GiantsDeep;

internal static class DeepText
{
    internal const string Moon = "Giant's Deep";
    internal const string MoonLabel = "Giant's Deep / 深巨星";
    internal const string OrbitLabel = "Orbiting / 当前轨道: Giant's Deep / 深巨星";
    internal const string LandingLabel = "Celestial body / 天体: Giant's Deep / 深巨星";
    internal const string MoonSummary =
        "Population: Gabbro / 居民：加布罗\n" +
        "Deep-ocean islands, high gravity / 深海群岛，重力偏高\n" +
        "Eyeless Dogs outside / 室外有无眼狗\n" +
        "Signs of life indoors / 设施内有活动迹象\n" +
        "Permanent storm / 持续风暴";
    internal const string Route = "Giant's Deep / 深巨星\n" +
        "Route cost / 航线费用: [totalCost]\n" +
        "Local time / 当地时间: [currentPlanetTime]\n\n" +
        "CONFIRM to route or DENY to cancel.\n" +
        "输入 CONFIRM 确认航线，或 DENY 取消。\n\n";
    internal const string RouteConfirmed = "Autopilot set / 自动导航已设定\nGiant's Deep / 深巨星\nNew balance / 剩余余额: [playerCredits]\n\n";
    internal const string Info = "Giant's Deep / 深巨星\n----------------------\nPopulation: Gabbro / 居民：加布罗\nDeep-ocean islands, high gravity / 深海群岛，重力偏高\nEyeless Dogs outside / 室外有无眼狗\nSigns of life indoors / 设施内有活动迹象\nPermanent storm / 持续风暴\n\n";
    internal const string RouteLocked = "Route locked / 航线已锁定: Giant's Deep / 深巨星";
    internal const string DetailedWeather = "Extra weather effects: more cloud layers and distant lightning. Lightweight effects are used by default.\n额外天气特效：开启额外云层和远海闪电。默认采用轻量特效。";
    internal const string LiftWarning = "Tow rings closing. The island will lift and hit the sea hard on return.\n牵引环即将停运。岛屿将升空，回落时会猛烈撞上海面。";
    /// <summary>
    /// Island 0 is the landing island; any other number is shown as given, e.g. 3 gives Island 3 /
    /// 岛 3.
    /// </summary>
    internal static string LiftTitle(int island) => island == 0
        ? "Lift alert / 升空预警 · Landing Island / 降落岛"
        : $"Lift alert / 升空预警 · Island {island} / 岛 {island}";

    /// <summary>
    /// Each Replace swaps one exact English phrase, and text without these phrases passes through
    /// unchanged. No replacement contains its own search phrase, so the chain cannot translate a
    /// phrase twice.
    /// </summary>
    internal static string LocalizeSimulation(string text)
        => text.Replace("Simulating arrival to Giant's Deep", "Simulating arrival / 模拟抵达: Giant's Deep / 深巨星")
            .Replace("Analyzing potential remnants found on surface.", "Analyzing surface remnants. / 正在分析地表遗迹。")
            .Replace("Listing generated probabilities below.", "Estimated probabilities follow. / 下方为估算概率。")
            .Replace("POSSIBLE STRUCTURES:", "Possible structures / 可能的设施:")
            .Replace("Chance: ", "Chance / 概率: ")
            .Replace("Weight: ", "Weight / 权重: ");

    /// <summary>
    /// Maps each original font to its localized copy, so every text using the same font shares one
    /// copy.
    /// </summary>
    static readonly Dictionary<TMP_FontAsset, TMP_FontAsset> LocalizedFonts
        = new Dictionary<TMP_FontAsset, TMP_FontAsset>();
    static TMP_FontAsset fallback;
    static bool triedLoadingFallback;

    internal static void ApplyFont(TMP_Text text)
    {
        // A text already on a localized copy is skipped, so a second call does not wrap a copy in
        // yet another copy.
        if (text == null || text.font == null || LocalizedFonts.ContainsValue(text.font)) return;
        // The flag makes a failed load permanent: later calls find fallback null and leave the
        // text unchanged.
        if (!triedLoadingFallback) LoadFallback();
        if (fallback == null) return;
        TMP_FontAsset original = text.font;
        if (!LocalizedFonts.TryGetValue(original, out TMP_FontAsset localized)) {
            localized = UnityEngine.Object.Instantiate(original);
            localized.name = original.name + " (Giant's Deep)";
            // The fallback list is copied rather than shared, so adding the Chinese font does not
            // change the original font's table.
            localized.fallbackFontAssetTable = original.fallbackFontAssetTable == null
                ? new List<TMP_FontAsset>() : new List<TMP_FontAsset>(original.fallbackFontAssetTable);
            localized.fallbackFontAssetTable.Add(fallback);
            LocalizedFonts.Add(original, localized);
        }
        // The material is saved before the swap and reassigned after it, so the text keeps its
        // current material rather than the new font's.
        Material material = text.fontSharedMaterial;
        text.font = localized;
        if (material != null) text.fontSharedMaterial = material;
    }

    static void LoadFallback()
    {
        triedLoadingFallback = true;
        try {
            // The font file is read from the folder of the plugin assembly; any exception is
            // logged and fallback stays null.
            string root = Path.GetDirectoryName(typeof(DeepText).Assembly.Location);
            Font font = new Font(Path.Combine(root, "GiantsDeepUI.otf"));
            fallback = TMP_FontAsset.CreateFontAsset(font);
            if (fallback != null) fallback.name = "Giant's Deep Chinese";
        } catch (Exception exception) {
            DeepPlugin.Log?.LogWarning("Giant's Deep could not load the bundled Chinese font: " + exception.Message);
        }
    }
}
