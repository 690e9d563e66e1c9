// Stand-in for the text package's TMPro types: font assets (CreateFontAsset from a font file, fallback tables) and text
// components that keep their text, font and material; an input field with its text component.
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace TMPro;

public abstract class TMP_Asset : ScriptableObject
{
    public Material material;
}

public class TMP_FontAsset : TMP_Asset
{
    public List<TMP_FontAsset> fallbackFontAssetTable = new();

    /// <summary>Null, with a warning (as when the font face cannot be loaded), unless the font names a readable OpenType/TrueType file.</summary>
    public static TMP_FontAsset CreateFontAsset(Font font)
    {
        if (font == null) return null;
        var head = new byte[4];
        if (File.Exists(font.name)) using (var file = File.OpenRead(font.name)) file.Read(head, 0, 4);
        string tag = System.Text.Encoding.ASCII.GetString(head);
        if (tag != "OTTO" && tag != "true" && tag != "ttcf" && !(head[0] == 0 && head[1] == 1 && head[2] == 0 && head[3] == 0))
        {
            // The text package warns, and gives no asset, when the face cannot be loaded.
            Debug.LogWarning($"Unable to load font face for [{font.name}].");
            return null;
        }
        var asset = CreateInstance<TMP_FontAsset>();
        asset.name = Path.GetFileNameWithoutExtension(font.name) + " SDF";
        asset.material = new Material(Shader.Find("TextMeshPro/Distance Field")) { name = asset.name + " Material" };
        return asset;
    }
}

public abstract class TMP_Text : MonoBehaviour
{
    TMP_FontAsset fontAsset;
    public virtual string text { get; set; } = "";
    // Assigning a font resets the shared material to the font's own, as the engine does.
    public TMP_FontAsset font { get => fontAsset; set { fontAsset = value; fontSharedMaterial = value?.material; } }
    public virtual Material fontSharedMaterial { get; set; }
}

public class TextMeshProUGUI : TMP_Text { }

public class TMP_InputField : MonoBehaviour
{
    public TMP_Text textComponent { get; set; }
}
