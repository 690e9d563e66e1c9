// J16 storm presentation (atmosphere, storm lighting, campfire, soundscape, orbit view, water impact) and
// J19 teardown, through the plug-in as the host runs it.
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Xunit;

namespace GiantsDeep.Tests;

[Collection("round")]
public sealed class PresentationTests
{
    static T Find<T>(string name) where T : Component =>
        Object.FindObjectsOfType<T>(true).FirstOrDefault(found => found.name == name);

    static Camera Eye => Round.Player.gameplayCamera;
    static AudioSource Storm => Find<AudioSource>("深巨星 · 远海风暴");
    static AudioSource Wind => Find<AudioSource>("岛屿飞行 · 贴耳阵风");
    static Light Sun => Find<Light>("SunWithShadows");
    static Vector3[] Rain => Find<MeshFilter>("Local rain").sharedMesh.vertices;
    static bool OrbitDrawn => Graphics.drawnMeshes.Any(drawn => drawn.material.name == "Deep.OrbitSky" && drawn.camera == Eye);

    [Fact]
    public void StormLayersLightSoundAndViewFollowThePlayerOutsideAndIndoors()
    {
        Round.Reset();
        var fire = Find<MeshRenderer>("火焰、烟和余烬");
        Round.Player.TeleportPlayer(fire.transform.position + new Vector3(3f, 0.3f, 0f));
        Round.Run(2f);
        var rain = Rain;
        Round.Run(0.1f);
        Assert.True(Find<Transform>("Deep.Atmosphere").gameObject.activeSelf);
        Assert.True(Vector3.Distance(Find<Transform>("Full storm cloud sphere").position, Eye.transform.position) < 0.01f);
        Assert.True(Vector3.Distance(Find<Transform>("Local rain").position, Eye.transform.position) < 0.01f);
        Assert.NotEqual(rain, Rain);
        Assert.True(Find<MeshRenderer>("Storm ocean").gameObject.activeInHierarchy);
        Assert.InRange(Sun.intensity, 0.3f, 0.9f);
        Assert.True(Find<MeshRenderer>("SunTexture").forceRenderingOff);
        Assert.Equal(740f, Eye.farClipPlane);
        Assert.True(Storm.isPlaying);
        Assert.Equal(0.46f, Storm.volume, 3);
        Assert.False(Wind.isPlaying);
        Assert.True(fire.enabled && Find<Light>("篝火 · 暖光").enabled);

        Round.Player.isInsideFactory = true;
        Round.Run(1f);
        Assert.False(Find<Transform>("Deep.Atmosphere").gameObject.activeSelf);
        Assert.Equal(1f, Sun.intensity);
        Assert.False(Find<MeshRenderer>("SunTexture").forceRenderingOff);
        Assert.Equal(400f, Eye.farClipPlane);
        Assert.Equal(0.46f * 0.27f, Storm.volume, 3);
        Assert.Equal(650f, Storm.GetComponent<AudioLowPassFilter>().cutoffFrequency);
        Assert.False(fire.enabled || Find<Light>("篝火 · 暖光").enabled);
        Round.Reset();
    }
}
