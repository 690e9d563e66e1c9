// Storm presentation (atmosphere, storm lighting, campfire, soundscape, orbit view, water impact) and
// teardown, through the plug-in as the host runs it.
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Xunit;

namespace GiantsDeep.Tests;

/// <summary>
/// Tests in the same xUnit collection never run in parallel, which matters because every test here
/// drives the shared Round, Player and Host state.
/// </summary>
[Collection("round")]
public sealed class PresentationTests
{
    /// <summary>
    /// Passing true includes inactive objects, so a hidden atmosphere root is still found; it
    /// returns null when no object has that exact name.
    /// </summary>
    static T Find<T>(string name) where T : Component =>
        Object.FindObjectsOfType<T>(true).FirstOrDefault(found => found.name == name);

    static Camera Eye => Round.Player.gameplayCamera;
    /// <summary>
    /// These lookups run again on every access, so after teardown they return null rather than a
    /// stale object, which is what the Null assertion after leaving relies on.
    /// </summary>
    static AudioSource Storm => Find<AudioSource>("深巨星 · 远海风暴");
    static AudioSource Wind => Find<AudioSource>("岛屿飞行 · 贴耳阵风");
    static Light Sun => Find<Light>("SunWithShadows");
    static Vector3[] Rain => Find<MeshFilter>("Local rain").sharedMesh.vertices;
    /// <summary>
    /// This is true only while a mesh using the orbit-sky material was drawn for the player's own
    /// camera.
    /// </summary>
    static bool OrbitDrawn => Graphics.drawnMeshes.Any(drawn => drawn.material.name == "Deep.OrbitSky" && drawn.camera == Eye);

    [Fact]
    public void StormLayersLightSoundAndViewFollowThePlayerOutsideAndIndoors()
    {
        Round.Reset();
        var fire = Find<MeshRenderer>("火焰、烟和余烬");
        // The player is placed 3 units beside the campfire and 0.3 units up, so the fire and its
        // light count as near.
        Round.Player.TeleportPlayer(fire.transform.position + new Vector3(3f, 0.3f, 0f));
        Round.Run(2f);
        // The snapshot is a copy of the rain vertices, so the NotEqual check after 0.1 s proves
        // the rain mesh is rewritten over time, not only moved.
        var rain = Rain;
        Round.Run(0.1f);
        Assert.True(Find<Transform>("Deep.Atmosphere").gameObject.activeSelf);
        Assert.True(Vector3.Distance(Find<Transform>("Full storm cloud sphere").position, Eye.transform.position) < 0.01f);
        Assert.True(Vector3.Distance(Find<Transform>("Local rain").position, Eye.transform.position) < 0.01f);
        Assert.NotEqual(rain, Rain);
        Assert.True(Find<MeshRenderer>("Storm ocean").gameObject.activeInHierarchy);
        Assert.Equal("Unlit/Texture", Find<MeshRenderer>("Full storm cloud sphere").sharedMaterial.shader.name);
        Assert.Equal(5, Object.FindObjectsOfType<Transform>(true).Count(found => found.name.StartsWith("Offshore waterspout")));
        // On the default path the rain mesh has 520 * 4 vertices; the detailed-weather test
        // expects 720 * 4.
        Assert.Equal(520 * 4, Rain.Length);
        Assert.Null(Find<Transform>("Distant muted heat lightning"));
        Assert.InRange(Sun.intensity, 0.3f, 0.9f);
        Assert.True(Find<MeshRenderer>("SunTexture").forceRenderingOff);
        Assert.Equal(740f, Eye.farClipPlane);
        Assert.True(Storm.isPlaying);
        Assert.Equal(0.46f, Storm.volume, 3);
        Assert.False(Wind.isPlaying);
        Assert.True(fire.enabled && Find<Light>("篝火 · 暖光").enabled);

        // Marking the player as indoors should undo the outdoor presentation within one second:
        // the atmosphere is hidden, the sun intensity and far clip return to 1 and 400, and the
        // fire turns off.
        Round.Player.isInsideFactory = true;
        Round.Run(1f);
        Assert.False(Find<Transform>("Deep.Atmosphere").gameObject.activeSelf);
        Assert.Equal(1f, Sun.intensity);
        Assert.False(Find<MeshRenderer>("SunTexture").forceRenderingOff);
        Assert.Equal(400f, Eye.farClipPlane);
        // Indoors the storm plays at 0.46 * 0.27 = 0.1242 and is muffled by a 650 Hz low-pass
        // filter.
        Assert.Equal(0.46f * 0.27f, Storm.volume, 3);
        Assert.Equal(650f, Storm.GetComponent<AudioLowPassFilter>().cutoffFrequency);
        Assert.False(fire.enabled || Find<Light>("篝火 · 暖光").enabled);
        Round.Reset();
    }

    [Fact]
    public void LeavingMidLiftTearsTheRoundDownAndRestoresTheViewAndLandingBuildsItAgain()
    {
        Round.Reset();
        var old = Round.Current;
        var ship = Round.Start.elevatorTransform;
        Round.Current.StartDebugLift(0);
        Assert.True(Round.RunUntil(() => ship.position.y > 150f && OrbitDrawn, 15f));
        // Later Logged and AnyError calls only inspect log entries written after this mark.
        int mark = Round.Mark;
        Round.Start.EndGameServerRpc((int)Round.Player.playerClientId);
        // Ending the game mid-lift must drop the ship to height 0 and the player below 1 at once,
        // with no extra frames run.
        Assert.Equal(0f, ship.position.y, 2);
        Assert.True(Round.Player.transform.position.y < 1f);
        Round.Run(5f);
        Assert.Null(DeepRound.Current);
        // Unity's overloaded == reports a destroyed object as null, which Assert.Null would not
        // detect, so this proves the old round was destroyed.
        Assert.True(old == null);
        Assert.Null(Find<AudioSource>("深巨星 · 远海风暴"));
        Assert.DoesNotContain(Graphics.drawnMeshes, drawn => drawn.material.name.StartsWith("Deep."));
        Assert.Equal(400f, Eye.farClipPlane);
        var eyeData = Eye.GetComponent<HDAdditionalCameraData>();
        Assert.False(eyeData.customRenderingSettings);
        Assert.Equal(1, eyeData.volumeLayerMask.value);
        Assert.False(Round.Player.isPlayerDead);

        // Landing again must rebuild the whole round, log the build message and reactivate the
        // atmosphere with no errors since the mark.
        Assert.Equal("landed again, round built", Host.LandAgain());
        Assert.NotNull(DeepRound.Current);
        Assert.True(Round.Logged(mark, "深巨星已构建四岛"));
        Assert.Equal("三门配对就绪 · 三岛可试飞", DeepRound.Current.GetDebugStatus());
        Assert.True(Find<Transform>("Deep.Atmosphere").gameObject.activeSelf);
        Assert.False(Round.AnyError(mark));
        Round.Reset();
    }

    [Fact]
    public void OrbitViewAndWindFollowTheLandingIslandClimbAndTheSeaImpactSounds()
    {
        Round.Reset();
        Assert.StartsWith("降落岛", Round.Current.StartDebugLift(0));
        var ship = Round.Start.elevatorTransform;
        Assert.True(Round.RunUntil(() => ship.position.y > 150f, 15f));
        Round.Run(0.1f);
        Assert.True(OrbitDrawn);
        Assert.True(Wind.isPlaying && Wind.volume > 0f);
        // While in orbit the storm is almost silent, under 0.05, and the wind takes over.
        Assert.True(Storm.volume < 0.05f);
        Assert.False(Find<MeshFilter>("Local rain").gameObject.activeSelf);

        AudioSource impact = null;
        // The lambda stores the matching source in impact on every poll, so the island's first
        // playing impact sound is kept once it starts.
        Assert.True(Round.RunUntil(() => (impact = Object.FindObjectsOfType<AudioSource>().FirstOrDefault(source =>
            source.name == "岛 1 · 触水撞击声" && source.isPlaying)) != null, 15f));
        Assert.Equal("岛 1 · 岩体砸水", impact.clip.name);
        Assert.Equal(-0.75f, impact.transform.position.y, 3);
        // Once the lift can no longer be cancelled, the orbit view and wind must stop within 0.5 s
        // and the storm must return to the muffled 0.1242 level.
        Assert.True(Round.RunUntil(() => !Round.Current.CanCancelDebugLift, 10f));
        Round.Run(0.5f);
        Assert.False(OrbitDrawn);
        Assert.False(Wind.isPlaying);
        Assert.Equal(0f, Wind.volume);
        Assert.Equal(0.46f * 0.27f, Storm.volume, 3);
        Round.Reset();
    }

    [Fact]
    public void HighDefinitionPathWithDetailedWeatherScopesExposureAndAddsFunnelsAndDistantLightning()
    {
        int mark = Round.Mark;
        // The pipeline and weather switches are set before Leave and Reset so the rebuilt round
        // takes the high-definition detailed path; the finally block restores both so the other
        // tests in the collection see the default path.
        GraphicsSettings.defaultRenderPipeline = ScriptableObject.CreateInstance<HDRenderPipelineAsset>();
        DeepPlugin.DetailedWeather = true;
        try
        {
            Host.Leave();
            Round.Reset();
            Assert.Equal("HDRP/Unlit", Find<MeshRenderer>("Full storm cloud sphere").sharedMaterial.shader.name);
            Assert.Equal(7, Object.FindObjectsOfType<Transform>(true).Count(found => found.name.StartsWith("Offshore waterspout")));
            Assert.Equal(720 * 4, Rain.Length);
            Round.Run(3f);
            Assert.True(Eye.GetComponent<HDAdditionalCameraData>().customRenderingSettings);
            // Exposure is fixed at 1.2 through the player camera's volume stack, with custom
            // rendering settings turned on for that camera.
            Assert.Equal(1.2f, HDCamera.GetOrCreate(Eye).volumeStack.GetComponent<Exposure>().fixedExposure.value, 3);
            Assert.True(Round.Logged(mark, "匹配 True"));
            Round.Player.TeleportPlayer(Find<MeshRenderer>("火焰、烟和余烬").transform.position + new Vector3(3f, 0.3f, 0f));
            Round.Run(0.2f);
            var firelight = Find<Light>("篝火 · 暖光").GetComponent<HDAdditionalLightData>();
            Assert.Equal(LightUnit.Lumen, firelight.lightUnit);
            Assert.InRange(firelight.intensity, 150f, 240f);
            Round.Reset();

            Round.Current.StartDebugLift(0);
            Assert.True(Round.RunUntil(() => OrbitDrawn, 15f));
            // In orbit the fixed exposure rises above the ground value of 1.2.
            Assert.True(HDCamera.GetOrCreate(Eye).volumeStack.GetComponent<Exposure>().fixedExposure.value > 1.2f);
            Round.Current.CancelDebugLift();
            // Distant heat lightning never exists on the default path but must appear within 44 s
            // here.
            Assert.True(Round.RunUntil(() => Find<Transform>("Distant muted heat lightning").gameObject.activeSelf, 44f));
        }
        finally
        {
            GraphicsSettings.defaultRenderPipeline = null;
            DeepPlugin.DetailedWeather = false;
            Host.Leave();
            Round.Reset();
        }
    }
}
