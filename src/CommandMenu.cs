/*
 * Shows a numbered command menu for one NPC and builds it afresh each frame from Orders.Build.
 * Update and OnGUI share static state: s_path holds the labels of the open submenus, with the
 * deepest one on top. Update rebuilds s_nodes from that path, works out which row the pointer is
 * over from the s_rows rectangles that OnGUI last recorded, and handles keys and clicks. OnGUI
 * draws the panel and records those rectangles again. UiStyle creates its textures and styles
 * lazily, so OnGUI calls Init before it uses any of them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Mivovia;

// The on-screen command menu. Centred panel with clickable, numbered entries (also answer by pressing 1-9).
// Groups push a sub-list (everything runs directly - no second confirmation step); action entries run and the menu closes.
internal static class CommandMenu
{
    /// <summary>
    /// A null Target means the menu is closed.
    /// </summary>
    public static MivoviaNpc Target { get; private set; }

    /// <summary>
    /// Uses Unity's bool conversion, so a destroyed NPC also counts as closed.
    /// </summary>
    public static bool IsOpen => (bool)Target;
    /// <summary>
    /// Together with s_openFrame, this lets Update ignore input on the opening frame and for 0.15
    /// seconds after it.
    /// </summary>
    private static float s_openedAt;
    private static int s_openFrame;
    /// <summary>
    /// Records whether the last drawn rows began with a Back row, because that shifts every row
    /// index by one.
    /// </summary>
    private static bool s_rowsSub;
    /// <summary>
    /// A hover value of -2 means no row is hovered, and -1 means the Back row.
    /// </summary>
    private const int BackRow = -1;

    public static void Open(MivoviaNpc npc)
    {
        CommandWheel.Close();
        Target = npc;
        s_openedAt = Time.time;
        s_openFrame = Time.frameCount;
        s_path.Clear();
        s_rows.Clear();
        s_hover = -2;
        Rebuild();
    }

    public static void Close()
    {
        // InputGuard.Arm is called only when a menu was actually open, so a repeated Close does
        // not call it.
        if (Target)
            InputGuard.Arm();
        Target = null;
        s_path.Clear();
        s_rows.Clear();
    }

    /// <summary>
    /// Leaves one submenu level, or closes the menu when already at the top level.
    /// </summary>
    private static void Back()
    {
        if (s_path.Count > 0)
            s_path.Pop();
        else
            Close();
    }

    // Nodes for the deepest valid path (stale path steps fall away).
    private static void Rebuild()
    {
        MivoviaNpc n = Target;
        // Passes a one-NPC list, so the entries reflect this helper alone.
        List<OrderNode> nodes = Orders.Build(new List<MivoviaNpc> { n }, null, "", null, true);
        string title = n.GetHelperName();
        var path = new List<string>(s_path);
        // A Stack enumerates top-first, so the reverse gives root-first order. For example,
        // pushing "A" and then "B" enumerates as B, A, which is reversed to A, B.
        path.Reverse();
        int valid = 0;
        foreach (string step in path)
        {
            // Only entries that have children can be descended into. The first step that no longer
            // matches ends the walk.
            OrderNode child = nodes.Find(c => c.Label == step && c.Children != null);
            if (child == null) break;
            nodes = child.Children;
            title = child.Label;
            valid++;
        }
        // The top of the stack is the deepest step, so popping removes exactly the stale tail.
        // With three steps and valid = 1, two pops follow.
        while (s_path.Count > valid)
            s_path.Pop();
        s_nodes = nodes;
        s_title = title;
        // Inside a submenu the title shows the group label, so the subtitle shows the helper name.
        // At the top level it shows health rounded up, so 37.2 of 50 reads "38 / 50".
        s_subtitle = s_path.Count > 0 ? n.GetHelperName() : Mathf.CeilToInt(n.GetHealth()) + " / " + Mathf.CeilToInt(n.GetMaxHealth());
    }

    public static void Update()
    {
        if (!IsOpen) return;
        Player p = Player.m_localPlayer;
        // Closes if the NPC or player dies, the player is more than 8 units away, or another game
        // UI is showing.
        if (!Target || Target.IsDead() || !p || p.IsDead()
            || Vector3.Distance(p.transform.position, Target.transform.position) > 8f
            || InventoryGui.IsVisible() || Menu.IsVisible() || TextInput.IsVisible() || Minimap.IsOpen())
        {
            Close();
            return;
        }
        // Rebuilding every frame keeps labels, enabled flags and the valid path current.
        Rebuild();

        bool sub = s_path.Count > 0;
        s_hover = -2;
        // The rows come from the last OnGUI pass. If that pass used the other level's layout, the
        // indices would be off by one, so hover is skipped for this frame.
        if (s_rowsSub == sub)
        {
            Vector2 pos = InputGuard.Pointer();
            for (int i = 0; i < s_rows.Count; i++)
                if (s_rows[i].Contains(pos))
                    s_hover = sub ? i - 1 : i;
        }

        // Keeps the input that opened the menu from also acting on it.
        if (Time.frameCount == s_openFrame || Time.time - s_openedAt < 0.15f) return;
        // Close, Back and selection are checked in that order, and each one returns early.
        if (InputGuard.KeyDown(KeyCode.Escape) || ZInput.GetButtonDown("Use") || ZInput.GetButtonDown("JoyButtonB"))
        {
            Close();
            return;
        }
        if (InputGuard.KeyDown(KeyCode.Backspace) || ZInput.GetMouseButtonDown(1))
        {
            Back();
            return;
        }

        OrderNode pick = null;
        // The result is used directly as a zero-based index, which matches labels numbered i + 1.
        int digit = InputGuard.DigitDown();
        if (digit >= 0 && digit < s_nodes.Count)
            pick = s_nodes[digit];
        // A left click on a row overrides a digit pressed in the same frame.
        if (ZInput.GetMouseButtonDown(0))
        {
            if (s_hover == BackRow && sub)
            {
                Back();
                return;
            }
            if (s_hover >= 0 && s_hover < s_nodes.Count)
                pick = s_nodes[s_hover];
        }
        if (pick == null || !pick.Enabled) return;
        if (pick.Children != null)
        {
            // Pushing the label is enough, because the next Rebuild descends into it.
            s_path.Push(pick.Label);
            return;
        }
        pick.Run?.Invoke();
        // IsOpen is checked again because Run may already have closed the menu. Toggle entries
        // keep the menu open.
        if (IsOpen && !IsToggle(pick)) Close();
    }

    private static readonly Stack<string> s_path = new();
    private static List<OrderNode> s_nodes = new();
    private static string s_title = "";
    private static string s_subtitle = "";
    private static int s_hover = -2;
    private static readonly List<Rect> s_rows = new();

    public static void OnGUI()
    {
        if (!IsOpen || s_nodes == null) return;
        UiStyle.Init();
        List<OrderNode> nodes = s_nodes;
        bool sub = s_path.Count > 0;
        float s = UiStyle.Scale;
        Matrix4x4 prev = GUI.matrix;
        // Layout happens in reference units and the matrix scales them to the screen, so sw and sh
        // are the screen size in those units.
        GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(s, s, 1));
        float sw = Screen.width / s, sh = Screen.height / s;

        int rows = nodes.Count + (sub ? 1 : 0);
        const float rowH = 43f;
        const float panelW = 420f;
        // The height is 70 for the header (14 + 30 + 26), 43 per row, then 4, 40 for the hint and
        // 12 of bottom margin. Three top-level entries give 70 + 129 + 56 = 255.
        float h = 70f + rows * rowH + 4f + 40f + 12f;
        // Centre-right, not horizontally centred, so it doesn't cover the world/crosshair where hits land.
        var win = new Rect(sw * 0.5f + 140f, (sh - h) * 0.5f, panelW, h);
        // Pulls the panel left so it keeps a 10-unit margin at the right edge.
        if (win.xMax > sw - 10f)
            win.x = sw - panelW - 10f;
        // A solid texture 2 units larger on each side, drawn first, shows as the border.
        GUI.DrawTexture(new Rect(win.x - 2, win.y - 2, win.width + 4, win.height + 4), UiStyle.Border);
        GUI.Box(win, GUIContent.none, UiStyle.Window);

        float y = win.y + 14f;
        GUI.Label(new Rect(win.x + 18, y, panelW - 36, 30), s_title, UiStyle.Title);
        y += 30f;
        GUI.Label(new Rect(win.x + 18, y, panelW - 36, 18), s_subtitle, UiStyle.Hint);
        y += 26f;

        s_rows.Clear();
        s_rowsSub = sub;
        if (sub)
        {
            var back = new Rect(win.x + 18, y, panelW - 36, 38f);
            GUI.Label(back, "←  " + Localization.instance.Localize("$mivovia_back"), s_hover == BackRow ? UiStyle.Hover : UiStyle.Button);
            // Rows are stored in screen pixels so Update can compare them with the pointer without
            // the GUI matrix.
            s_rows.Add(Unscale(back, s));
            y += rowH;
        }
        for (int i = 0; i < nodes.Count; i++)
        {
            OrderNode n = nodes[i];
            var r = new Rect(win.x + 18, y, panelW - 36, 38f);
            string label = (i + 1) + ".  " + n.Label + (n.Children != null ? "  ›" : "");
            // Priority is disabled, then active, then hovered, then normal.
            GUIStyle st = !n.Enabled ? UiStyle.Disabled : n.Active ? UiStyle.Active : s_hover == i ? UiStyle.Hover : UiStyle.Button;
            GUI.Label(r, label, st);
            s_rows.Add(Unscale(r, s));
            y += rowH;
        }
        y += 4f;
        GUI.Label(new Rect(win.x + 18, y, panelW - 36, 40f), Localization.instance.Localize("$mivovia_menu_hint"), UiStyle.Hint);
        GUI.matrix = prev;
    }

    /// <summary>
    /// Multiplies by the GUI scale, so at scale 1.5 a rect at x = 100 is stored at x = 150.
    /// </summary>
    private static Rect Unscale(Rect r, float scale) => new(r.x * scale, r.y * scale, r.width * scale, r.height * scale);

    /// <summary>
    /// Recognises toggle entries by comparing the label with their localized on and off texts.
    /// </summary>
    private static bool IsToggle(OrderNode n)
    {
        string onP = Localization.instance.Localize("$mivovia_cmd_passive_on"), offP = Localization.instance.Localize("$mivovia_cmd_passive_off");
        string onI = Localization.instance.Localize("$mivovia_cmd_immortal_on"), offI = Localization.instance.Localize("$mivovia_cmd_immortal_off");
        return n.Label == onP || n.Label == offP || n.Label == onI || n.Label == offI;
    }
}

// A small stash of GUI styles, initialised lazily.
internal static class UiStyle
{
    public static GUIStyle Window, Title, Button, Hover, Active, Disabled, Hint, Center, Sector, SectorActive, SectorDisabled;
    public static Texture2D Border, Disc;
    private static Texture2D s_bg, s_btn, s_btnHover, s_btnActive;
    private static Font s_font;

    /// <summary>
    /// Screen height divided by 1080, with a floor of 0.75. So 720p gives 0.75 rather than 0.667,
    /// and 1440p gives about 1.33.
    /// </summary>
    public static float Scale => Mathf.Max(0.75f, Screen.height / 1080f);

    private static Texture2D Tex(Color c)
    {
        // A 1×1 texture stretches to a solid fill. HideAndDontSave keeps it out of the scene and
        // out of scene unloads.
        var t = new Texture2D(1, 1) { hideFlags = HideFlags.HideAndDontSave };
        t.SetPixel(0, 0, c);
        t.Apply();
        return t;
    }

    // Transparent-outside disc: solid dark fill with a bright gold ring on the circle edge.
    private static Texture2D MakeDisc(int size, Color inner, Color edge)
    {
        var t = new Texture2D(size, size, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
        float cx = size * 0.5f;
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                // d is the pixel's distance from the centre divided by the radius, so it is 1 on
                // the circle.
                float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(cx, cx)) / cx;
                Color col;
                if (d > 1f) col = Color.clear;
                else if (d > 0.97f) col = edge; // bright gold ring
                else col = Color.Lerp(inner, new Color(inner.r, inner.g, inner.b, inner.a * 0.55f), d);
                // Over the outer 1.5%, alpha ramps down to 0 at d = 1, so d = 0.9925 gives half
                // alpha.
                if (d > 0.985f && d <= 1f) col.a *= (1f - d) / 0.015f; // soften the very edge
                t.SetPixel(x, y, col);
            }
        t.Apply();
        return t;
    }

    public static void Init()
    {
        // Checking s_bg too means the styles are rebuilt if Unity has destroyed the textures.
        if (Window != null && s_bg) return;
        // Keeps the last font with that name. If there is none, s_font stays null and the styles
        // use the GUI's default font.
        foreach (Font f in Resources.FindObjectsOfTypeAll<Font>())
            if (f.name == "AveriaSerifLibre-Bold") s_font = f;

        s_bg = Tex(new Color(0.11f, 0.085f, 0.06f, 0.94f));
        Border = Tex(new Color(0.78f, 0.6f, 0.3f, 1f));
        s_btn = Tex(new Color(0.22f, 0.17f, 0.12f, 0.95f));
        s_btnHover = Tex(new Color(0.36f, 0.27f, 0.17f, 1f));
        s_btnActive = Tex(new Color(0.52f, 0.37f, 0.16f, 1f));
        Disc = MakeDisc(512, new Color(0.08f, 0.06f, 0.04f, 0.85f), new Color(0.78f, 0.6f, 0.3f, 0.9f));

        Window = new GUIStyle { normal = { background = s_bg }, padding = new RectOffset(18, 18, 14, 16) };
        Title = new GUIStyle { font = s_font, fontSize = 26, alignment = TextAnchor.MiddleCenter, normal = { textColor = new Color(1f, 0.86f, 0.55f) } };
        Hint = new GUIStyle { font = s_font, fontSize = 15, alignment = TextAnchor.MiddleCenter, wordWrap = true, normal = { textColor = new Color(0.75f, 0.7f, 0.62f) } };
        Center = new GUIStyle { font = s_font, fontSize = 22, alignment = TextAnchor.MiddleCenter, wordWrap = true, normal = { textColor = new Color(0.98f, 0.93f, 0.82f) } };
        Button = new GUIStyle
        {
            font = s_font, fontSize = 19, alignment = TextAnchor.MiddleLeft, padding = new RectOffset(14, 10, 6, 6),
            normal = { background = s_btn, textColor = new Color(0.95f, 0.9f, 0.8f) },
            hover = { background = s_btnHover, textColor = Color.white },
            active = { background = s_btnActive, textColor = Color.white }
        };
        // These copies put the hover and active look into the normal state, so s_hover and
        // n.Active can select them directly.
        Hover = new GUIStyle(Button) { normal = { background = s_btnHover, textColor = Color.white } };
        Active = new GUIStyle(Button) { normal = { background = s_btnActive, textColor = Color.white } };
        Disabled = new GUIStyle(Button)
        {
            normal = { background = s_btn, textColor = new Color(0.62f, 0.57f, 0.5f) },
            hover = { background = s_btn, textColor = new Color(0.62f, 0.57f, 0.5f) },
            active = { background = s_btn, textColor = new Color(0.62f, 0.57f, 0.5f) }
        };
        // Centred variants with tighter side padding.
        Sector = new GUIStyle(Button) { alignment = TextAnchor.MiddleCenter, padding = new RectOffset(8, 8, 6, 6) };
        SectorActive = new GUIStyle(Active) { alignment = TextAnchor.MiddleCenter, padding = new RectOffset(8, 8, 6, 6) };
        SectorDisabled = new GUIStyle(Disabled) { alignment = TextAnchor.MiddleCenter, padding = new RectOffset(8, 8, 6, 6) };
    }
}
