using System.Collections.Generic;
using UnityEngine;

namespace Mivovia;

// Small icons drawn from pixels, since the mod ships no images. The menus rebuild their entries
// every frame, so each icon is drawn once and kept.
internal static class Icons
{
    const int Size = 64;
    static readonly Color s_member = new Color(0.95f, 0.93f, 0.88f);
    static readonly Color s_leader = new Color(1f, 0.78f, 0.3f);

    static readonly Sprite[] s_shapes = new Sprite[5];
    static readonly Dictionary<int, Sprite> s_spacings = new Dictionary<int, Sprite>();

    // Free has no layout of its own: fixed loose spots look scattered yet never change. Their
    // count is the number of helpers every shape is drawn with.
    static readonly Vector3[] s_free =
    {
        new Vector3(-1.2f, 0f, -0.9f), new Vector3(1.4f, 0f, -0.4f), new Vector3(-0.3f, 0f, -2.1f), new Vector3(1.1f, 0f, -2.4f),
    };

    // The leader and four helpers seen from above, ahead pointing up.
    public static Sprite FormationIcon(FormationShape shape)
    {
        int index = Mathf.Clamp((int)shape, 0, s_shapes.Length - 1);
        if (s_shapes[index]) return s_shapes[index];
        var spots = new List<Vector3>();
        for (int i = 0; i < s_free.Length; i++)
            spots.Add(shape == FormationShape.Free ? s_free[i] : Formation.Offset(shape, i, s_free.Length, 1f));
        // Fit the leader and the spots into the icon with a margin for the dots.
        float minX = 0f, maxX = 0f, minZ = 0f, maxZ = 0f;
        foreach (Vector3 p in spots)
        {
            minX = Mathf.Min(minX, p.x); maxX = Mathf.Max(maxX, p.x);
            minZ = Mathf.Min(minZ, p.z); maxZ = Mathf.Max(maxZ, p.z);
        }
        float scale = (Size - 20f) / Mathf.Max(0.01f, Mathf.Max(maxX - minX, maxZ - minZ));
        float cx = Size * 0.5f - (minX + maxX) * 0.5f * scale;
        float cy = Size * 0.5f - (minZ + maxZ) * 0.5f * scale;
        Texture2D tex = Blank();
        Dot(tex, cx, cy, 5.5f, s_leader);
        foreach (Vector3 p in spots) Dot(tex, cx + p.x * scale, cy + p.z * scale, 4.5f, s_member);
        return s_shapes[index] = Finish(tex);
    }

    // Two helpers with a bar between them, farther apart the larger the gap.
    public static Sprite SpacingIcon(float metres)
    {
        int key = Mathf.RoundToInt(metres * 10f);
        if (s_spacings.TryGetValue(key, out Sprite cached) && cached) return cached;
        float t = Mathf.Clamp01((metres - Formation.MinSpacing) / (Formation.MaxSpacing - Formation.MinSpacing));
        float half = Mathf.Lerp(8f, 25f, t);
        float c = Size * 0.5f;
        Texture2D tex = Blank();
        for (int x = Mathf.RoundToInt(c - half); x <= Mathf.RoundToInt(c + half); x++)
            for (int y = (int)c - 1; y <= (int)c + 1; y++)
                tex.SetPixel(x, y, s_leader);
        Dot(tex, c - half, c, 6f, s_member);
        Dot(tex, c + half, c, 6f, s_member);
        return s_spacings[key] = Finish(tex);
    }

    // A coloured copy of an existing icon: each pixel of the sprite's area times the tint.
    public static Sprite Tint(Sprite source, Color tint)
    {
        try
        {
            Texture2D src = source.texture;
            Rect r = source.rect;
            int w = (int)r.width, h = (int)r.height, x0 = (int)r.x, y0 = (int)r.y;
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    Color p = src.GetPixel(x0 + x, y0 + y);
                    tex.SetPixel(x, y, new Color(p.r * tint.r, p.g * tint.g, p.b * tint.b, p.a * tint.a));
                }
            tex.Apply();
            return Sprite.Create(tex, new Rect(0f, 0f, w, h), new Vector2(0.5f, 0.5f));
        }
        catch (System.Exception e)
        {
            // Game textures are not always readable; an untinted horn is better than none.
            Plugin.Log.LogWarning("Icon tint failed: " + e.Message);
            return source;
        }
    }

    static Texture2D Blank()
    {
        var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
        for (int y = 0; y < Size; y++)
            for (int x = 0; x < Size; x++)
                tex.SetPixel(x, y, Color.clear);
        return tex;
    }

    // A filled circle with a dark rim and a one-pixel soft edge, so it reads on any background.
    static void Dot(Texture2D tex, float cx, float cy, float radius, Color fill)
    {
        var rim = new Color(0.1f, 0.08f, 0.06f);
        for (int y = Mathf.Max(0, (int)(cy - radius - 2)); y <= Mathf.Min(Size - 1, (int)(cy + radius + 2)); y++)
            for (int x = Mathf.Max(0, (int)(cx - radius - 2)); x <= Mathf.Min(Size - 1, (int)(cx + radius + 2)); x++)
            {
                float d = Mathf.Sqrt((x + 0.5f - cx) * (x + 0.5f - cx) + (y + 0.5f - cy) * (y + 0.5f - cy));
                float a = Mathf.Clamp01(radius + 0.5f - d);
                if (a <= 0f) continue;
                Color c = Color.Lerp(rim, fill, Mathf.Clamp01(radius - 1f - d));
                c.a = a;
                tex.SetPixel(x, y, c);
            }
    }

    static Sprite Finish(Texture2D tex)
    {
        tex.Apply();
        return Sprite.Create(tex, new Rect(0f, 0f, Size, Size), new Vector2(0.5f, 0.5f));
    }
}
