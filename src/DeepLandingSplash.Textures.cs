/*
 * Generates the splash textures and materials procedurally. `MakeTexture` evaluates a sampler at
 * every pixel with u and v in [0, 1]. `SampleApron` and `SampleRibbon` shape noise into foam color
 * and alpha. `MakeMaterial` wraps a texture in a transparent, double-sided unlit material with a
 * fixed render queue.
 */
using System;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.SceneManagement;

namespace GiantsDeep
{
    internal sealed partial class DeepLandingSplash : IDisposable
    {
        /// <summary>
        /// Copies the template when one exists, otherwise uses the bare shader. The texture goes
        /// into every known map slot present, with scale and offset reset so the UVs written by
        /// `Animate` map directly.
        /// </summary>
        private static Material MakeMaterial(Shader shader, Material template, Texture2D texture, int queue)
        {
            var material = template != null ? new Material(template) : new Material(shader);
            material.name = texture.name;
            foreach (string property in new[] { "_UnlitColorMap", "_BaseColorMap", "_MainTex" })
            {
                if (material.HasProperty(property))
                {
                    material.SetTexture(property, texture);
                    material.SetTextureScale(property, Vector2.one);
                    material.SetTextureOffset(property, Vector2.zero);
                }
            }
            // 正反两面都绘制。
            SetFloat(material, "_CullMode", (float)CullMode.Off);
            SetFloat(material, "_CullModeForward", (float)CullMode.Off);
            SetFloat(material, "_AlphaRemapMin", 0f);
            SetFloat(material, "_AlphaRemapMax", 1f);
            // Emission is switched off and its color is set to black.
            material.DisableKeyword("_EMISSIVE_COLOR_MAP");
            if (material.HasProperty("_EmissiveColor")) material.SetColor("_EmissiveColor", Color.black);
            DeepAtmosphere.ConfigureOverlay(material);
            // Assigned last, so this is the queue the material ends up with whatever earlier calls
            // set.
            material.renderQueue = queue;
            return material;
        }

        private static Color SampleApron(float u, float v)
        {
            // The noise row depends on v, so the pattern changes from the bottom of the texture to
            // the top.
            float noise = PeriodicNoise(u, 4.1f + v * 3.5f, 8f);
            float contact = v * 11.5f + 4.3f * noise;
            float crown = 0.58f * PeriodicNoise(u, contact, 17f) + 0.42f * PeriodicNoise(u, contact * 2.3f, 38f);
            float crownBody = Ramp(0.29f + 0.28f * v, 0.35f + 0.32f * v, crown);
            // Noisy cutoff at the far edge. With noise 0.5, alpha drops off between v 0.78 and
            // 0.865.
            float leadingEdge = 1f - Ramp(0.58f + 0.40f * noise, 0.67f + 0.39f * noise, v);
            // Alpha rises from v 0 to 0.19. Between v 0.21 and 0.65 it gradually switches to the
            // crown mask, which breaks the upper apron into patches.
            float alpha = Ramp(0f, 0.19f, v) * leadingEdge * Mathf.Lerp(1f, crownBody, Ramp(0.21f, 0.65f, v));
            float whiteness = 0.68f * Ramp(0.29f, 0.77f, crown) + 0.32f * Ramp(0.17f, 0.8f, noise);
            return new Color(0.42f + whiteness * 0.37f, 0.53f + whiteness * 0.30f, 0.51f + whiteness * 0.27f, alpha * 0.97f);
        }

        private static Color SampleRibbon(float u, float v)
        {
            float noise = PeriodicNoise(u, 14.7f, 9f), contact = v * 11f + 3.3f * noise;
            float crest = 0.66f * PeriodicNoise(u, contact, 12f) + 0.34f * PeriodicNoise(u, contact * 2.4f, 32f);
            // Visible only in a band from about v 0.04 to between 0.6 and 0.98, and only where
            // both crest and noise clear their thresholds, which leaves broken streaks.
            float alpha = Ramp(0.04f, 0.31f, v) * (1f - Ramp(0.6f + 0.22f * noise, 0.98f, v)) *
                          Ramp(0.36f, 0.49f, crest) * Ramp(0.20f, 0.50f, noise)
                          ;
            float value = 0.54f + 0.24f * crest;
            return new Color(value, value + 0.10f, value + 0.07f, alpha);
        }

        /// <summary>
        /// Using x / (width - 1) places the first and last columns exactly at u = 0 and 1, where
        /// `PeriodicNoise` matches, to suit the repeat wrap in U; V is clamped.
        /// </summary>
        private static Texture2D MakeTexture(string name, int width, int height, Func<float, float, Color> sample)
        {
            var texture = new Texture2D(width, height, TextureFormat.RGBA32, true) { name = name };
            texture.wrapModeU = TextureWrapMode.Repeat;
            texture.wrapModeV = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Trilinear;
            var pixels = new Color32[width * height];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    pixels[y * width + x] = sample((float)x / (width - 1), (float)y / (height - 1));
            texture.SetPixels32(pixels);
            // Builds mipmaps, then marks the texture non-readable so its CPU-side pixel copy can
            // be released.
            texture.Apply(true, true);
            return texture;
        }
    }
}
