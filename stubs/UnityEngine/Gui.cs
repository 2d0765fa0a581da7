// Stand-in for Unity's immediate-mode GUI: nothing is drawn, every call of an OnGUI pass is recorded for the host.
using System.Collections.Generic;

namespace UnityEngine;

public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

public class RectOffset
{
    public RectOffset() { }
    public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }

    public int left { get; set; }
    public int right { get; set; }
    public int top { get; set; }
    public int bottom { get; set; }
    public int horizontal => left + right;
    public int vertical => top + bottom;
}

public class GUIStyleState
{
    public Texture2D background { get; set; }
    public Color textColor { get; set; } = Color.black;
}

public sealed class GUIStyle
{
    public GUIStyle() { }

    public GUIStyle(GUIStyle other)
    {
        normal = new GUIStyleState { background = other.normal.background, textColor = other.normal.textColor };
        hover = new GUIStyleState { background = other.hover.background, textColor = other.hover.textColor };
        active = new GUIStyleState { background = other.active.background, textColor = other.active.textColor };
        padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
        margin = new RectOffset(other.margin.left, other.margin.right, other.margin.top, other.margin.bottom);
        font = other.font;
        fontSize = other.fontSize;
        fontStyle = other.fontStyle;
        alignment = other.alignment;
        wordWrap = other.wordWrap;
        richText = other.richText;
    }

    public static GUIStyle none => new();

    public GUIStyleState normal { get; set; } = new();
    public GUIStyleState hover { get; set; } = new();
    public GUIStyleState active { get; set; } = new();
    public RectOffset padding { get; set; } = new();
    public RectOffset margin { get; set; } = new();
    public Font font { get; set; }
    public int fontSize { get; set; }
    public FontStyle fontStyle { get; set; }
    public TextAnchor alignment { get; set; }
    public bool wordWrap { get; set; }
    public bool richText { get; set; } = true;
}

public class GUIContent
{
    public GUIContent() { }
    public GUIContent(string text) { this.text = text; }
    public GUIContent(Texture image) { this.image = image; }
    public GUIContent(string text, Texture image) { this.text = text; this.image = image; }

    public static GUIContent none => new("");

    public string text { get; set; } = "";
    public Texture image { get; set; }
    public string tooltip { get; set; } = "";
}

public sealed class GUISkin
{
    public GUIStyle label { get; set; } = new() { wordWrap = true, normal = { textColor = Color.white } };
    public GUIStyle box { get; set; } = new() { alignment = TextAnchor.UpperCenter, normal = { textColor = Color.white } };
    public GUIStyle button { get; set; } = new() { alignment = TextAnchor.MiddleCenter, normal = { textColor = Color.white } };
    public Font font { get; set; }
}

public static class GUI
{
    // Host-facing: one recorded call; Rect is in screen pixels after GUI.matrix, y down from the top.
    public sealed class Record
    {
        public string Kind;
        public Rect Rect;
        public string Text;
        public Texture Texture;
        public Color Color;
        public GUIStyle Style;
        public override string ToString() => $"{Kind} {Rect} \"{Text}\"";
    }

    // Host-facing: what the latest OnGUI pass drew, in call order.
    public static readonly List<Record> Drawn = new();

    public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
    public static Color color { get; set; } = Color.white;
    public static Color contentColor { get; set; } = Color.white;
    public static Color backgroundColor { get; set; } = Color.white;
    public static GUISkin skin { get; set; } = new();
    public static int depth { get; set; }
    public static bool enabled { get; set; } = true;
    public static bool changed { get; set; }

    internal static void BeginPass()
    {
        Drawn.Clear();
        matrix = Matrix4x4.identity;
        color = contentColor = backgroundColor = Color.white;
        depth = 0;
        enabled = true;
    }

    private static Rect ToScreen(Rect r)
    {
        Vector3 a = matrix.MultiplyPoint3x4(new Vector3(r.xMin, r.yMin, 0f)), b = matrix.MultiplyPoint3x4(new Vector3(r.xMax, r.yMax, 0f));
        // Only the min and max corners are transformed, and the record keeps their axis-aligned
        // box; under a rotating GUI.matrix Unity draws the rotated quad instead.
        return Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
    }

    private static Rect Add(string kind, Rect r, string text, Texture tex, GUIStyle style)
    {
        Record rec = new() { Kind = kind, Rect = ToScreen(r), Text = text ?? "", Texture = tex, Color = color, Style = style };
        Drawn.Add(rec);
        return rec.Rect;
    }

    public static void Label(Rect position, string text) => Add("Label", position, text, null, skin.label);
    public static void Label(Rect position, string text, GUIStyle style) => Add("Label", position, text, null, style);
    public static void Label(Rect position, GUIContent content) => Add("Label", position, content.text, content.image, skin.label);
    public static void Label(Rect position, GUIContent content, GUIStyle style) => Add("Label", position, content.text, content.image, style);
    public static void Label(Rect position, Texture image) => Add("Label", position, "", image, skin.label);
    public static void Box(Rect position, string text) => Add("Box", position, text, null, skin.box);
    public static void Box(Rect position, string text, GUIStyle style) => Add("Box", position, text, null, style);
    public static void Box(Rect position, GUIContent content) => Add("Box", position, content.text, content.image, skin.box);
    public static void Box(Rect position, GUIContent content, GUIStyle style) => Add("Box", position, content.text, content.image, style);
    public static void DrawTexture(Rect position, Texture image) => Add("DrawTexture", position, "", image, null);
    /// <summary>
    /// The scale mode argument is ignored in this stub and nothing is fitted, whereas Unity uses it
    /// to stretch, crop or fit the image inside the rect.
    /// </summary>
    public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) => Add("DrawTexture", position, "", image, null);

    public static bool Button(Rect position, string text) => Button(position, new GUIContent(text), skin.button);
    public static bool Button(Rect position, string text, GUIStyle style) => Button(position, new GUIContent(text), style);
    public static bool Button(Rect position, GUIContent content) => Button(position, content, skin.button);

    // Clicked when the left button went down this frame over the button (Input's y runs up from the bottom).
    public static bool Button(Rect position, GUIContent content, GUIStyle style)
    {
        // Unity's GUI.Button reports a click when the mouse is released over the button after
        // pressing it; this stub reports it on the frame the left button goes down.
        Rect r = Add("Button", position, content.text, content.image, style);
        Vector3 m = Input.mousePosition;
        return enabled && Input.GetMouseButtonDown(0) && r.Contains(new Vector2(m.x, Screen.height - m.y));
    }
}
