/*
 * Small numeric and material helpers for the splash, plus teardown. `Ramp` is the smooth 0 to 1
 * easing behind all of the animation and texture shaping. `PeriodicNoise` gives noise that tiles
 * horizontally, and the tint helpers set alpha only through whichever color property the shader
 * has.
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
        /// Blends noise sampled at u and at u - 1 by a smoothstep of u. At u = 1 the result equals
        /// the plain sample at u = 0, so the texture wraps without a seam in U.
        /// </summary>
        private static float PeriodicNoise(float u, float y, float frequency)
        {
            float plainNoise = Mathf.PerlinNoise(u * frequency + 41f, y);
            float wrappedNoise = Mathf.PerlinNoise((u - 1f) * frequency + 41f, y);
            return Mathf.Lerp(plainNoise, wrappedNoise, Mathf.SmoothStep(0f, 1f, u));
        }

        private static Vector3 Flat(Vector3 point) => new Vector3(point.x, 0f, point.z);
        /// <summary>
        /// Gives 0 at or below min and 1 at or above max, with smoothstep easing in between.
        /// </summary>
        private static float Ramp(float min, float max, float value) => Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(min, max, value));

        private static void SetFloat(Material material, string property, float value)
        {
            if (material.HasProperty(property)) material.SetFloat(property, value);
        }

        /// <summary>
        /// Returns the first color property the material has, or -1, which makes `SetTint` do
        /// nothing.
        /// </summary>
        private static int TintProperty(Material material)
        {
            if (material.HasProperty(UnlitColor)) return UnlitColor;
            return material.HasProperty(BaseColor) ? BaseColor
                 : material.HasProperty(LegacyColor) ? LegacyColor
                 : -1;
        }

        private static void SetTint(Material material, int property, float alpha)
        {
            if (property != -1)
                material.SetColor(property, new Color(1f, 1f, 1f, alpha));
        }

        /// <summary>
        /// Destroying the container also removes the renderer children. Null resources are skipped
        /// because the constructor can return before creating them.
        /// </summary>
        public void Dispose()
        {
            Clear();
            foreach (UnityEngine.Object resource in new UnityEngine.Object[]
                { container, apronMesh, ribbonMesh, apronMaterial, ribbonMaterial, apronTexture, ribbonTexture })
                if (resource != null) UnityEngine.Object.Destroy(resource);
        }
    }
}
