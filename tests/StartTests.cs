// The plug-in's start, through the stand-in loader as the host game starts it.
using System.Linq;
using Xunit;

namespace GiantsDeep.Tests;

[Collection("round")]
public sealed class StartTests
{
    [Fact]
    public void LoaderStartsThePluginWhichPatchesEveryTargetAndBuildsTheRound()
    {
        // The start's own lines: up to the ship's landing.
        var all = BepInEx.Logging.Logger.Lines;
        var lines = all.Take(all.ToList().FindIndex(line => line.Contains("三门室内配对")) + 1).ToList();
        Assert.Contains(lines, line => line.Contains("深巨星 0.3.50 初始化"));
        Assert.Contains(lines, line => line.Contains("重力补丁匹配 3/3"));
        Assert.Contains(lines, line => line.Contains("已接入 FindExitPoint 的旧门排除"));
        Assert.DoesNotContain(lines, line => line.StartsWith("[Error") || line.Contains("Exception"));
        Assert.True(BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(DeepPlugin.Id));
        Assert.Contains(lines, line => line.Contains("深巨星已构建四岛"));
        Assert.NotNull(DeepRound.Current);
    }
}
