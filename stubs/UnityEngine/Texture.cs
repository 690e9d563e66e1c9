// Stand-in for the engine's Texture and Texture2D: size, sampling settings and CPU pixels that are kept as set;
// LoadImage reads PNG bytes (8/16-bit, any colour type, non-interlaced decoded, interlaced sized only).
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine;

/// <summary>
/// Textures keep CPU pixels in a Color array with row 0 at the bottom. Readability is checked
/// before pixels are read or written. Apply only clears readability when asked, and it uploads
/// nothing.
/// </summary>
public enum TextureWrapMode { Repeat, Clamp, Mirror }
public enum FilterMode { Bilinear = 1, Trilinear }
public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }

public class Texture : Object
{
    public virtual int width { get; set; }
    public virtual int height { get; set; }
    public TextureWrapMode wrapModeU { get; set; }
    public TextureWrapMode wrapModeV { get; set; }
    public TextureWrapMode wrapMode { get => wrapModeU; set => wrapModeU = wrapModeV = value; }
    public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    public int anisoLevel { get; set; } = 1;
    public virtual bool isReadable { get; internal set; }
}

public class Texture2D : Texture
{
    Color[] pixels;
    static Texture2D white;

    public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
    {
        this.width = width; this.height = height; format = textureFormat;
        pixels = new Color[Math.Max(0, width * height)];
        Array.Fill(pixels, new Color(0.8f, 0.8f, 0.8f, 1f));
        isReadable = true;
    }

    public TextureFormat format { get; private set; }

    public static Texture2D whiteTexture
    {
        get
        {
            if (white != null) return white;
            white = new Texture2D(4, 4) { name = "UnityWhite" };
            Array.Fill(white.pixels, Color.white);
            return white;
        }
    }

    void Readable() { if (!isReadable) throw new InvalidOperationException($"Texture '{name}' is not readable, the texture memory can not be accessed from scripts."); }

    public void SetPixels32(Color32[] colors) { Readable(); if (colors.Length < pixels.Length) throw new ArgumentException("Array size must be at least width*height"); for (int i = 0; i < pixels.Length; i++) pixels[i] = colors[i]; }
    public Color32[] GetPixels32() { Readable(); return Array.ConvertAll(pixels, c => (Color32)c); }
    public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { Readable(); if (makeNoLongerReadable) isReadable = false; }

    /// <summary>Reads PNG bytes: false (texture unchanged) unless they carry the PNG signature and a valid IHDR.</summary>
    public bool LoadImage(byte[] data, bool markNonReadable = false)
    {
        if (data == null || data.Length < 33) return false;
        ReadOnlySpan<byte> signature = [137, 80, 78, 71, 13, 10, 26, 10];
        if (!data.AsSpan(0, 8).SequenceEqual(signature)) return false;
        static int Int(byte[] b, int at) => (b[at] << 24) | (b[at + 1] << 16) | (b[at + 2] << 8) | b[at + 3];
        if (Int(data, 8) != 13 || data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
        int w = Int(data, 16), h = Int(data, 20), depth = data[24], type = data[25], interlace = data[28];
        if (w <= 0 || h <= 0 || w > 16384 || h > 16384) return false;
        Color[] decoded;
        try { decoded = interlace == 0 ? DecodePng(data, w, h, depth, type) : null; }
        catch (Exception) { return false; }
        width = w; height = h;
        pixels = decoded ?? new Color[w * h];
        if (decoded == null) Array.Fill(pixels, new Color(0.5f, 0.5f, 0.5f, 1f));
        format = type == 4 || type == 6 ? TextureFormat.RGBA32 : format;
        isReadable = !markNonReadable;
        return true;
    }

    static Color[] DecodePng(byte[] data, int w, int h, int depth, int type)
    {
        var idat = new MemoryStream();
        byte[] palette = null, alpha = null;
        for (int at = 8; at + 8 <= data.Length;)
        {
            int length = (data[at] << 24) | (data[at + 1] << 16) | (data[at + 2] << 8) | data[at + 3];
            string kind = System.Text.Encoding.ASCII.GetString(data, at + 4, 4);
            if (kind == "IDAT") idat.Write(data, at + 8, length);
            else if (kind == "PLTE") palette = data.AsSpan(at + 8, length).ToArray();
            else if (kind == "tRNS") alpha = data.AsSpan(at + 8, length).ToArray();
            else if (kind == "IEND") break;
            at += 12 + length;
        }
        int channels = type switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => throw new InvalidDataException() };
        int bitsPerPixel = channels * depth, stride = (w * bitsPerPixel + 7) / 8, bpp = Math.Max(1, bitsPerPixel / 8);
        idat.Position = 0;
        using var inflate = new ZLibStream(idat, CompressionMode.Decompress);
        var raw = new byte[h * (stride + 1)];
        inflate.ReadExactly(raw);
        var result = new Color[w * h];
        var previous = new byte[stride];
        var row = new byte[stride];
        float max = (1 << Math.Min(depth, 8)) - 1;
        for (int y = 0; y < h; y++)
        {
            int filter = raw[y * (stride + 1)];
            Array.Copy(raw, y * (stride + 1) + 1, row, 0, stride);
            for (int i = 0; i < stride; i++)
            {
                int a = i >= bpp ? row[i - bpp] : 0, b = previous[i], c = i >= bpp ? previous[i - bpp] : 0;
                int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
                row[i] = (byte)(row[i] + filter switch { 1 => a, 2 => b, 3 => (a + b) / 2, 4 => pa <= pb && pa <= pc ? a : pb <= pc ? b : c, _ => 0 });
            }
            for (int x = 0; x < w; x++)
            {
                // Sample s of this pixel, reduced to 8 bits (16-bit samples keep their high byte).
                int Sample(int s)
                {
                    if (depth == 16) return row[(x * channels + s) * 2];
                    if (depth == 8) return row[x * channels + s];
                    int bit = (x * channels + s) * depth;
                    return (row[bit >> 3] >> (8 - depth - (bit & 7))) & ((1 << depth) - 1);
                }
                Color color;
                if (type == 3)
                {
                    int index = Sample(0);
                    color = new Color(palette[index * 3] / 255f, palette[index * 3 + 1] / 255f, palette[index * 3 + 2] / 255f,
                        alpha != null && index < alpha.Length ? alpha[index] / 255f : 1f);
                }
                else
                {
                    float scale = depth == 16 ? 255f : max;
                    float r = Sample(0) / scale, g = channels >= 3 ? Sample(1) / scale : r, bl = channels >= 3 ? Sample(2) / scale : r;
                    float al = channels == 2 ? Sample(1) / scale : channels == 4 ? Sample(3) / scale : 1f;
                    color = new Color(r, g, bl, al);
                }
                result[(h - 1 - y) * w + x] = color; // PNG rows run top-down, texture rows bottom-up
            }
            (previous, row) = (row, previous);
        }
        return result;
    }
}
