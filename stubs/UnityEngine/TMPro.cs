// Stand-in for TextMesh Pro: labels keep their text and options; a TextMeshPro works out the box
// its text would fill.
using System;
using UnityEngine;

namespace TMPro;

public class TMP_FontAsset : UnityEngine.Object
{
}

public static class TMP_Settings
{
    public static TMP_FontAsset defaultFontAsset { get; set; }
}

public enum TextOverflowModes
{
    Overflow
}

public enum TextAlignmentOptions
{
    Bottom = 1026
}

public class TMP_Text : Behaviour
{
    private Material material;
    public string text = string.Empty;
    public bool enableWordWrapping = true;
    public TextOverflowModes overflowMode;
    public TMP_FontAsset font;
    public Color color = Color.white;
    public TextAlignmentOptions alignment;
    public bool enableAutoSizing;
    public float fontSize = 36f;
    public bool isOverlay;
    public float outlineWidth;
    public Color32 outlineColor;

    public RectTransform rectTransform { get; } = new RectTransform();

    // Each label gets its own material the first time it is asked for, as in TextMesh Pro.
    public Material fontMaterial => material ??= new Material(Shader.Find("TextMeshPro/Distance Field"));
}

public class TextMeshPro : TMP_Text
{
    public Bounds textBounds { get; private set; }

    /// <summary>
    /// Lays the text out from its length: a glyph is 0.06 and a line 0.12 of the font size wide and
    /// high, wrapped at the rect's width and standing on its bottom edge.
    /// </summary>
    public void ForceMeshUpdate()
    {
        float lineWidth = text.Length * fontSize * 0.06f;
        float rectWidth = rectTransform.sizeDelta.x;
        int lines = enableWordWrapping && rectWidth > 0f ? Math.Max(1, (int)MathF.Ceiling(lineWidth / rectWidth)) : 1;
        float width = lines > 1 ? rectWidth : lineWidth;
        float height = text.Length == 0 ? 0f : lines * fontSize * 0.12f;
        textBounds = new Bounds(new Vector3(0f, height * 0.5f, 0f), new Vector3(width, height, 0f));
    }
}
