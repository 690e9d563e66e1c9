/*
 * Builds a one-shot landing effect under the ship's landing pad: a procedurally synthesised
 * metallic knock on a 3D AudioSource and eighteen camera-facing dust quads that spread out from
 * the ship's lowest collider boxes. Prepare creates the container, places it under the ship on the
 * pad and calls Begin, which generates the clip, material, texture and quad mesh and places the
 * puffs. Update then ages the effect and calls AnimateDust each frame until the 1.25 s lifetime
 * ends and the object destroys itself. OnDestroy frees every runtime-generated asset.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace GiantsDeep;

// Landing impact placed under the landing pad: a spatialized one-shot knock plus a
// short burst of dust puffs around the ship's feet.
internal sealed class DeepShipImpact : MonoBehaviour
{
    private const int PuffCount = 18;
    private const float Duration = 1.25f;
    /// <summary>
    /// The three arrays run in parallel, indexed by puff number: each puff's transform, its flat
    /// starting point and its outward direction.
    /// </summary>
    private readonly Transform[] puffs = new Transform[PuffCount];
    private readonly Vector3[] origins = new Vector3[PuffCount];
    private readonly Vector3[] directions = new Vector3[PuffCount];
    private StartOfRound round;
    private Material dust;
    private Texture2D cloud;
    private Mesh quad;
    private AudioClip impact;
    private float age;
    /// <summary>
    /// These are tried in order, and every property the material has is set, so the same code works
    /// on HDRP Unlit and on built-in transparent shaders.
    /// </summary>
    private static readonly string[] TextureProperties = ["_UnlitColorMap", "_BaseColorMap", "_MainTex"];
    private static readonly string[] TintProperties = ["_UnlitColor", "_BaseColor", "_Color"];

    /// <summary>
    /// Returns null if the impact clip could not be built; the dust still runs in that case.
    /// </summary>
    internal static AudioSource Prepare(Transform pad, Transform ship, StartOfRound round)
    {
        var container = new GameObject("登陆岛飞船 · 停机坪接触");
        container.transform.SetParent(pad, false);
        // A default Bounds has zero size, so when shipBounds is missing the size test below falls
        // back to the ship's transform position.
        var bounds = round.shipBounds != null ? round.shipBounds.bounds : default;
        var position = bounds.size.sqrMagnitude > 0f ? bounds.center : ship.position;
        var local = pad.InverseTransformPoint(position);
        // The container is positioned before Begin runs, because FindLandingFeet converts the foot
        // positions into this transform's local space.
        container.transform.localPosition = new Vector3(
            Mathf.Clamp(local.x, -7f, 7f), 0.09f, Mathf.Clamp(local.z, -6f, 13f));
        return container.AddComponent<DeepShipImpact>().Begin(round, ship);
    }

    private AudioSource Begin(StartOfRound currentRound, Transform ship)
    {
        round = currentRound;
        var source = gameObject.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.spatialBlend = 1f;
        source.dopplerLevel = 0f;
        // Linear rolloff with a wide minimum distance keeps the knock present around the ship.
        source.rolloffMode = AudioRolloffMode.Linear;
        source.minDistance = 18f;
        source.maxDistance = 80f;
        // Voice-limiter protection: later cannons and voice input may rotate out a
        // non-essential one-shot, but must not evict this complete short landing event.
        source.priority = 48;
        source.outputAudioMixerGroup = SoundManager.Instance?.tempAudio2?.outputAudioMixerGroup
                                    ?? round.ship3DAudio?.outputAudioMixerGroup;
        impact = MakeImpactClip();
        source.clip = impact;
        // When clip creation fails the caller gets no source to play, but the dust setup below
        // still goes ahead.
        if (impact == null) source = null;

        var shader = Shader.Find("HDRP/Unlit") ?? Shader.Find("Unlit/Transparent");
        // With neither shader available there is no dust, and Update skips animation because dust
        // stays null.
        if (shader == null) return source;
        var template = DeepAtmosphere.FindTransparentTemplate(shader);
        dust = DeepAtmosphere.ConfigureOverlay(template != null ? new Material(template) : new Material(shader));
        dust.name = "Deep.ShipPadDust";
        dust.DisableKeyword("_EMISSIVE_COLOR_MAP");
        if (dust.HasProperty("_EmissiveColor")) dust.SetColor("_EmissiveColor", Color.black);
        // A cull mode of 0 turns culling off, so the quads stay visible from both sides.
        if (dust.HasProperty("_CullMode")) dust.SetFloat("_CullMode", 0f);
        if (dust.HasProperty("_CullModeForward")) dust.SetFloat("_CullModeForward", 0f);
        if (dust.HasProperty("_AlphaRemapMin")) dust.SetFloat("_AlphaRemapMin", 0f);
        if (dust.HasProperty("_AlphaRemapMax")) dust.SetFloat("_AlphaRemapMax", 1f);
        cloud = MakeDustTexture();
        foreach (var prop in TextureProperties)
            if (dust.HasProperty(prop))
            {
                dust.SetTexture(prop, cloud);
                dust.SetTextureScale(prop, Vector2.one);
                dust.SetTextureOffset(prop, Vector2.zero);
            }

        // A unit quad centred on the origin in the XY plane, so localScale gives the puff's width
        // and height directly.
        quad = new Mesh { name = "Deep.ShipPadDustQuad" };
        quad.vertices = new[] { new Vector3(-.5f,-.5f,0f), new Vector3(-.5f,.5f,0f), new Vector3(.5f,.5f,0f), new Vector3(.5f,-.5f,0f) };
        quad.uv = new[] { Vector2.zero, Vector2.up, Vector2.one, Vector2.right };
        quad.triangles = new[] { 0,1,2, 0,2,3 };
        quad.RecalculateBounds();
        quad.RecalculateNormals();
        // Seed the puffs from the ship's landing feet.
        var feet = FindLandingFeet(ship);
        var feetCenter = Vector3.zero;
        foreach (var f in feet) feetCenter += f;
        // With no feet found, feetCenter stays at zero and the fallback ellipse below is used.
        if (feet.Count > 0) feetCenter /= feet.Count;
        for (var i = 0; i < puffs.Length; i++)
        {
            // Evenly spaced base direction, with a small angular offset.
            var angle = (i + .31f) * (Mathf.PI * 2f / puffs.Length);
            var direction = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            // Fallback ring: an ellipse with radius 4.65 on x and 7.35 on z around the container.
            var origin = new Vector3(direction.x * 4.65f, 0f, direction.z * 7.35f);
            if (feet.Count > 0)
            {
                // Puffs are assigned round-robin, so with four feet each foot gets four or five
                // puffs.
                origin = feet[i % feet.Count];
                // Fan the extra puffs out around each foot's outward direction.
                var fanAngle = (i / feet.Count - (puffs.Length - 1) / feet.Count * .5f) * 27f;
                var corner = origin - feetCenter;
                // A foot at the centre has no outward direction, so it keeps the evenly spaced
                // direction instead.
                if (corner.sqrMagnitude > .01f)
                    direction = Quaternion.AngleAxis(fanAngle, Vector3.up) * corner.normalized;
                // Starts the puff 0.55 units outward from the foot centre.
                origin += direction * .55f;
            }
            origins[i] = origin;
            directions[i] = direction;
            var puff = new GameObject("停机坪扬尘");
            puffs[i] = puff.transform;
            puff.transform.SetParent(transform, false);
            puff.AddComponent<MeshFilter>().sharedMesh = quad;
            var renderer = puff.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = dust;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
        }
        // Places the puffs straight away, so they do not sit at the container origin until the
        // first Update.
        AnimateDust();
        return source;
    }

    // The lowest solid boxes under ShipBottomColliders are the feet; their centres,
    // flattened onto this transform's plane, are the contact points.
    private List<Vector3> FindLandingFeet(Transform ship)
    {
        var feet = new List<Vector3>(4);
        var bottom = ship.Find("ShipBottomColliders");
        if (bottom == null) return feet;
        var boxes = bottom.GetComponentsInChildren<BoxCollider>();
        var lowest = float.PositiveInfinity;
        foreach (var box in boxes)
            if (box.enabled && !box.isTrigger) lowest = Mathf.Min(lowest, box.bounds.min.y);
        foreach (var box in boxes)
        {
            // Every box whose bottom is within 0.2 units of the lowest one counts as a foot.
            if (!box.enabled || box.isTrigger || box.bounds.min.y > lowest + .2f) continue;
            var local = transform.InverseTransformPoint(box.bounds.center);
            local.y = 0f;
            feet.Add(local);
        }
        return feet;
    }

    private void Update()
    {
        age += Time.deltaTime;
        // The 0.72 s clip has finished by the time the 1.25 s lifetime ends and the object, with
        // its AudioSource, is destroyed.
        if (age >= Duration) { Destroy(gameObject); return; }
        if (dust != null) AnimateDust();
    }

    private void AnimateDust()
    {
        var linear = Mathf.Clamp01(age / Duration);
        // Quadratic ease-out: linear 0.5 gives 1 − 0.25 = 0.75, so most of the spread happens
        // early.
        var progress = 1f - (1f - linear) * (1f - linear);
        var attack = Mathf.SmoothStep(0f, 1f, age / .09f);
        // Quick fade-in, then a smooth fade-out over the rest of the lifetime.
        var alpha = .78f * attack * (1f - Mathf.SmoothStep(0f, 1f, (linear - .22f) / .78f));
        var dustColour = new Color(1f, 1f, 1f, alpha);
        // All puffs share one material, so one tint update fades them together.
        foreach (var prop in TintProperties) if (dust.HasProperty(prop)) dust.SetColor(prop, dustColour);
        // Billboards take the rotation of the active camera.
        var camera = round?.activeCamera ?? round?.localPlayerController?.gameplayCamera;
        for (var i = 0; i < puffs.Length; i++)
        {
            // Even puffs travel further and rise less; odd puffs stay closer and climb higher.
            var wide = i % 2 == 0;
            var travel = progress * (wide ? 3.05f : 2.35f);
            var lift = .28f + progress * (wide ? .56f : .78f);
            puffs[i].localPosition = origins[i] + directions[i] * travel + Vector3.up * lift;
            puffs[i].localScale = new Vector3(
                1.25f + progress * (2.3f + (i % 3) * .22f),
                .52f + progress * (wide ? .85f : 1.18f), 1f);
            if (camera != null) puffs[i].rotation = camera.transform.rotation;
        }
    }

    private static Texture2D MakeDustTexture()
    {
        const int size = 48;
        var texture = new Texture2D(size, size, TextureFormat.RGBA32, true)
        { name = "Deep.ShipPadDustAlpha", filterMode = FilterMode.Trilinear, wrapMode = TextureWrapMode.Clamp };
        var pixels = new Color32[size * size];
        for (var y = 0; y < size; y++)
            for (var x = 0; x < size; x++)
            {
                // Maps pixel 0..47 to -1..1, so the mask reaches 0 at radius 1 and the corners
                // stay transparent.
                var fx = 2f * x / (size - 1) - 1f;
                var fy = 2f * y / (size - 1) - 1f;
                // Soft round alpha falloff broken up by Perlin noise.
                var mask = 1f - Mathf.SmoothStep(0f, 1f, fx * fx + fy * fy);
                var noise = Mathf.PerlinNoise(22f + fx * 2.2f, 9f + fy * 2.2f);
                pixels[y * size + x] = new Color(.72f, .70f, .65f, mask * (.24f + .72f * noise));
            }
        texture.SetPixels32(pixels);
        // Builds mipmaps for the trilinear filter and then makes the texture non-readable.
        texture.Apply(true, true);
        return texture;
    }

    private static AudioClip MakeImpactClip()
    {
        // 0.72 s, 24 kHz mono. A broadband knock blends into a low body thump, mechanical
        // ringing, and an immediate short release.
        const int frames = 17280;
        var data = new float[frames];
        // The fixed seed makes every generated knock identical.
        var random = new System.Random(48203);
        float previous = 0f;
        for (var i = 0; i < frames; i++)
        {
            var t = i / 24_000f;
            float white = (float)(random.NextDouble() * 2d - 1d);
            // Subtracting 0.68 of the previous noise sample tilts the noise toward high
            // frequencies. The term decays very fast, to about 0.6% of its start by 0.1 s.
            float contact = 0.53f * (white - 0.68f * previous) * Mathf.Exp(-54f * t);
            // The body frequency term sweeps downward with t, giving a falling thump.
            float body = (0.72f * Mathf.Sin(Mathf.PI * 2f * (92f - 28f * t) * t) +
                          0.34f * Mathf.Sin(2f * Mathf.PI * 146f * t)) * Mathf.Exp(-9f * t);
            float ring = (0.29f * Mathf.Sin(2f * Mathf.PI * 223f * t) +
                          0.15f * Mathf.Sin(2f * Mathf.PI * 397f * t) +
                          0.10f * Mathf.Sin(2f * Mathf.PI * 681f * t)) * Mathf.Exp(-8f * t);
            float raw = contact + body + ring;
            // Ramps in over 1/1800 s (about 13 samples) and out over the final 25 ms, so the clip
            // starts and ends at zero without clicks.
            float window = Mathf.Clamp01(t * 1800f) * Mathf.Clamp01((0.72f - t) * 40f);
            // Tanh softly limits peaks, and the 0.97 factor keeps the output below full scale.
            data[i] = (float)Math.Tanh(1.3f * raw) * window * 0.97f;
            previous = white;
        }
        // Destroy the clip if its data could not be set.
        var clip = AudioClip.Create("登陆岛飞船 · 短促金属触地", frames, 1, 24_000, stream: false);
        if (clip.SetData(data, 0)) return clip;
        Destroy(clip);
        return null;
    }

    private void OnDestroy()
    {
        // These runtime-created assets are not owned by the GameObject, so they are destroyed
        // explicitly here.
        if (impact != null) Destroy(impact);
        if (quad != null) Destroy(quad);
        if (dust != null) Destroy(dust);
        if (cloud != null) Destroy(cloud);
    }
}
