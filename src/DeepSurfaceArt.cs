/*
 * Loads the mod's surface textures from PNGs embedded in the assembly and keeps each decoded
 * texture for reuse, keyed by material name. Find checks the cache, reads the resource and hands
 * the bytes to Decode, which sets format, wrapping and readability per material. Dispose destroys
 * every cached texture and empties the cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace GiantsDeep;

internal sealed class DeepSurfaceArt : IDisposable
{
    /// <summary>
    /// Only textures that decode are stored, so a missing resource or a failed decode is looked up
    /// again on every call.
    /// </summary>
    readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();

    internal Texture2D Find(string material)
    {
        if (textures.TryGetValue(material, out Texture2D cached)) return cached;
        using (Stream stream = typeof(DeepSurfaceArt).Assembly.GetManifestResourceStream(
            "GiantsDeep.Art." + material + ".png")) {
            if (stream == null) return null;
            using MemoryStream buffer = new MemoryStream();
            stream.CopyTo(buffer);
            Texture2D texture = Decode(material, buffer.ToArray());
            if (texture != null) textures.Add(material, texture);
            return texture;
        }
    }

    internal static Texture2D Decode(string material, byte[] data)
    {
        // Names ending in Normal build a linear texture, so the values are not treated as sRGB
        // colour; only WindCanopy gets an alpha channel and clamped edges.
        bool normal = material.EndsWith("Normal", StringComparison.Ordinal);
        bool cloudCard = material == "WindCanopy";
        Texture2D texture = new Texture2D(
            2,
            2,
            cloudCard ? TextureFormat.RGBA32 : TextureFormat.RGB24,
            true,
            normal) {
            name = "深巨星 · " + material
        };
        texture.wrapMode = cloudCard ? TextureWrapMode.Clamp : TextureWrapMode.Repeat;
        texture.filterMode = FilterMode.Trilinear;
        texture.anisoLevel = 4;
        if (material == "Clouds") texture.wrapModeV = TextureWrapMode.Clamp;
        // These two keep a CPU copy after upload; LoadImage marks every other texture
        // non-readable.
        bool keepReadable = material == "GroundMoss" || material == "GroundSoilDetail";
        if (texture.LoadImage(data, !keepReadable)) return texture;
        UnityEngine.Object.Destroy(texture);
        return null;
    }

    public void Dispose()
    {
        foreach (Texture2D texture in textures.Values)
            UnityEngine.Object.Destroy(texture);
        textures.Clear();
    }
}
