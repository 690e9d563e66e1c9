// Stand-in for the engine's Shader, Material and MaterialPropertyBlock: named shaders with their property lists,
// materials that keep every property, keyword, tag, pass flag and queue that is set.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public sealed class Shader : Object
{
    // The properties each shader src/ asks for declares (Shader.Find answers for these names and any other name).
    static readonly Dictionary<string, string> Known = new()
    {
        ["HDRP/Lit"] = "_BaseColor _BaseColorMap _Color _MainTex _Smoothness _Metallic _NormalMap _NormalScale _NormalMapSpace _DetailMap _DetailAlbedoScale _DetailNormalScale _DetailSmoothnessScale _LinkDetailsWithBase _EmissiveColor _EmissiveColorMap _EmissiveColorLDR _EmissiveExposureWeight _AlbedoAffectEmissive _AlphaCutoffEnable _AlphaCutoff _DoubleSidedEnable _DoubleSidedConstants _SurfaceType _BlendMode _SrcBlend _DstBlend _AlphaSrcBlend _AlphaDstBlend _ZWrite _TransparentZWrite _ZTestDepthEqualForOpaque _ZTestTransparent _ZTestGBuffer _CullMode _CullModeForward _EnableFogOnTransparent",
        ["HDRP/Unlit"] = "_UnlitColor _UnlitColorMap _Color _MainTex _EmissiveColor _EmissiveColorMap _EmissiveColorLDR _EmissiveExposureWeight _IncludeIndirectLighting _AlphaRemapMin _AlphaRemapMax _AlphaCutoffEnable _AlphaCutoff _DoubleSidedEnable _SurfaceType _BlendMode _SrcBlend _DstBlend _AlphaSrcBlend _AlphaDstBlend _ZWrite _TransparentZWrite _ZTestDepthEqualForOpaque _ZTestTransparent _CullMode _CullModeForward _EnableFogOnTransparent",
        ["Standard"] = "_Color _MainTex _Cutoff _Glossiness _Metallic _BumpScale _BumpMap _EmissionColor _EmissionMap _DetailAlbedoMap _Mode _SrcBlend _DstBlend _ZWrite",
        ["Unlit/Texture"] = "_MainTex",
        ["Unlit/Transparent"] = "_MainTex",
        ["Unlit/Color"] = "_Color",
        ["Sprites/Default"] = "_MainTex _Color",
    };
    static readonly Dictionary<string, Shader> Found = new();
    static readonly Dictionary<string, int> Ids = new();

    internal readonly string[] properties; // null: declares whatever is asked (a shader of unknown layout)

    public Shader() { }
    internal Shader(string name, string[] properties) { this.name = name; this.properties = properties; }

    public static Shader Find(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        if (Found.TryGetValue(name, out var shader) && shader != null) return shader;
        // Any name without a cached shader gets a new one, which declares every property when the
        // name is not in Known, whereas Unity's Shader.Find returns null for a shader it cannot
        // find.
        return Found[name] = new Shader(name, Known.TryGetValue(name, out var list) ? list.Split(' ') : null);
    }

    public static int PropertyToID(string name)
    {
        lock (Ids) { if (!Ids.TryGetValue(name, out var id)) Ids[name] = id = Ids.Count + 1; return id; }
    }
    internal static string IDToName(int id) { lock (Ids) return Ids.FirstOrDefault(p => p.Value == id).Key; }

    /// <summary>
    /// Always true here, while Unity reports whether the shader can run on the current hardware.
    /// </summary>
    public bool isSupported => true;
    /// <summary>
    /// Fixed at one pass, whereas Unity reports the shader's actual pass count.
    /// </summary>
    public int passCount => 1;
    /// <summary>
    /// For a shader of unknown layout every name gives index 0, where Unity gives -1 for a property
    /// the shader does not declare.
    /// </summary>
    public int FindPropertyIndex(string propertyName) => properties == null ? 0 : System.Array.IndexOf(properties, propertyName);
    internal bool Declares(string property) => properties == null || properties.Contains(property);
    internal string MainColor => properties == null ? "_Color" : properties.Contains("_BaseColor") ? "_BaseColor" : properties.Contains("_UnlitColor") ? "_UnlitColor" : "_Color";
}

public class Material : Object
{
    internal readonly Dictionary<string, object> values = new();
    internal readonly Dictionary<string, (Vector2 scale, Vector2 offset)> tiling = new();
    readonly HashSet<string> keywords = new();
    readonly HashSet<string> disabledPasses = new();
    readonly Dictionary<string, string> tags = new();
    int queue = -1;

    public Material(Shader shader) { this.shader = shader; }
    public Material(Material source)
    {
        shader = source.shader; name = source.name; queue = source.queue; enableInstancing = source.enableInstancing;
        foreach (var p in source.values) values[p.Key] = p.Value;
        foreach (var p in source.tiling) tiling[p.Key] = p.Value;
        keywords.UnionWith(source.keywords); disabledPasses.UnionWith(source.disabledPasses);
        foreach (var p in source.tags) tags[p.Key] = p.Value;
    }

    public Shader shader { get; set; }
    public bool enableInstancing { get; set; }
    /// <summary>
    /// An unset or negative queue reads as 2000 whatever the shader is, whereas Unity then reports
    /// the shader's own queue.
    /// </summary>
    public int renderQueue { get => queue >= 0 ? queue : 2000; set => queue = value; }

    public bool HasProperty(string name) => shader != null && shader.Declares(name);
    public bool HasProperty(int nameID) => HasProperty(Shader.IDToName(nameID));

    T Get<T>(string name, T fallback) => values.TryGetValue(name, out var v) && v is T t ? t : fallback;
    public void SetFloat(string name, float value) => values[name] = value;
    public float GetFloat(string name) => Get(name, 0f);
    public void SetColor(string name, Color value) => values[name] = value;
    public void SetColor(int nameID, Color value) => SetColor(Shader.IDToName(nameID), value);
    public Color GetColor(string name) => values.TryGetValue(name, out var v) ? v is Vector4 w ? w : v is Color c ? c : Color.black : name.Contains("Emissi") ? Color.black : Color.white;
    public void SetVector(string name, Vector4 value) => values[name] = value;
    public void SetTexture(string name, Texture value) => values[name] = value;
    public void SetTextureScale(string name, Vector2 value) => tiling[name] = (value, GetTextureOffset(name));
    public void SetTextureOffset(string name, Vector2 value) => tiling[name] = (GetTextureScale(name), value);
    public Vector2 GetTextureScale(string name) => tiling.TryGetValue(name, out var t) ? t.scale : Vector2.one;
    public Vector2 GetTextureOffset(string name) => tiling.TryGetValue(name, out var t) ? t.offset : Vector2.zero;

    public Color color { get => GetColor(shader?.MainColor ?? "_Color"); set => SetColor(shader?.MainColor ?? "_Color", value); }

    public void EnableKeyword(string keyword) => keywords.Add(keyword);
    public void DisableKeyword(string keyword) => keywords.Remove(keyword);
    public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
    public void SetShaderPassEnabled(string passName, bool enabled) { if (enabled) disabledPasses.Remove(passName); else disabledPasses.Add(passName); }
    public void SetOverrideTag(string tag, string value) => tags[tag] = value;
}

public sealed class MaterialPropertyBlock
{
    internal readonly Dictionary<string, object> values = new();
    public void SetColor(string name, Color value) => values[name] = value;
    public void Clear() => values.Clear();
}
