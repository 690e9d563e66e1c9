// Shared start for the tests: the plug-in loaded by the stand-in loader, the moon landed once by the example's host.
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using GiantsDeep;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GiantsDeep.Tests;

public sealed class RoundFixture
{
    public RoundFixture()
    {
        BepInEx.Logging.Logger.WriteToConsole = false;
        if (StartOfRound.Instance == null) Host.Start(false, 4242);
    }
}

[CollectionDefinition("round")]
public sealed class RoundCollection : ICollectionFixture<RoundFixture> { }

/// <summary>What the tests read from the running round.</summary>
public static class Round
{
    public static StartOfRound Start => StartOfRound.Instance;
    public static PlayerControllerB Player => StartOfRound.Instance.localPlayerController;
    public static DeepRound Current => DeepRound.Current;

    /// <summary>Log lines written since the mark.</summary>
    public static int Mark => BepInEx.Logging.Logger.Lines.Count;
    public static IEnumerable<string> Since(int mark) => BepInEx.Logging.Logger.Lines.Skip(mark);
    public static bool Logged(int mark, string text) => Since(mark).Any(line => line.Contains(text));
    public static bool AnyError(int mark) => Since(mark).Any(line => line.StartsWith("[Error") || line.StartsWith("[Fatal"));

    public static void Run(float seconds) => EngineLoop.Run(seconds);

    /// <summary>Runs frames until the condition holds or the time is up; true when it held.</summary>
    public static bool RunUntil(Func<bool> condition, float seconds)
    {
        for (float t = 0f; t < seconds; t += 0.02f)
        {
            if (condition()) return true;
            EngineLoop.Step(0.02f);
        }
        return condition();
    }

    /// <summary>A new round: the ship leaves and lands again (dogs gone, the cap back).</summary>
    public static void Fresh()
    {
        Host.Leave();
        Host.LandAgain();
        Reset();
    }

    /// <summary>Puts the local player back aboard, alive and outside, with nothing running.</summary>
    public static void Reset()
    {
        if (Current == null) Host.LandAgain();
        if (Current.CanCancelDebugLift) Current.CancelDebugLift();
        if (Player.isPlayerDead) Player.RevivePlayer(Start.playerSpawnPositions[0].position);
        Player.health = 100;
        Player.isInsideFactory = false;
        Player.TeleportPlayer(Start.playerSpawnPositions[0].position);
        Run(0.5f);
    }
}
