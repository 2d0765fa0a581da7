/*
 * Runs a radial order menu for the squad of MivoviaNpc units that Orders.Squad finds within
 * Cfg.SquadRadius of the player. Update polls each frame: it opens the wheel on modifier plus
 * scroll or on the wheel key, and it closes the wheel when the player or squad is gone. Open fixes
 * a target (a camera-ray hit or the enemy nearest the crosshair) or else a ground point, and
 * builds OrderNode entries from it with Orders.Build. Those entries go either to GameWheel or to
 * this class's own wheel. The own wheel keeps its state in static fields, tracks submenus as a
 * stack of labels, rebuilds entries each frame in HandleInput and draws the cached result in
 * OnGUI.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace Mivovia;

internal static class CommandWheel
{
    /// <summary>
    /// Set only while RawScroll reads the wheel, so that EatScroll returns false and the wheel's
    /// own read is not swallowed.
    /// </summary>
    internal static bool s_rawScroll;
    /// <summary>
    /// Length of the ground ray, while target picking uses a fixed 60.
    /// </summary>
    private const float GotoRange = 120f;

    public static bool IsOpen { get; private set; }
    /// <summary>
    /// Null whenever the wheel is closed; OnGUI and the close checks rely on that.
    /// </summary>
    private static List<MivoviaNpc> s_squad;
    private static GameObject s_target;
    private static string s_targetName = "";
    /// <summary>
    /// Filled only when no target was picked, so an order has either a target or a ground point,
    /// never both.
    /// </summary>
    private static Vector3? s_ground;
    /// <summary>
    /// Labels of the opened submenus, with the deepest on top; empty means the root menu.
    /// </summary>
    private static readonly Stack<string> s_path = new();
    private static int s_selected;
    /// <summary>
    /// The value (-1, -1) means no previous pointer sample, so the first frame after opening cannot
    /// move the selection.
    /// </summary>
    private static Vector2 s_lastMouse;
    private static float s_openedAt;
    private static int s_openFrame;
    /// <summary>
    /// Layer masks are built on first use; 0 means not built yet.
    /// </summary>
    private static int s_targetMask;
    private static int s_groundMask;
    /// <summary>
    /// Entries and title cached by HandleInput for OnGUI to draw.
    /// </summary>
    private static List<OrderNode> s_nodes = new();
    private static string s_title = "";

    // The wheel's hold key, remappable in the config. Either side of a modifier counts.
    private static bool ModifierHeld()
    {
        // Only a left modifier maps to its right twin, so LeftShift also accepts RightShift.
        // KeyCode.None turns the modifier off.
        KeyCode key = Cfg.WheelModifier;
        if (key == KeyCode.None) return false;
        if (ZInput.GetKey(key)) return true;
        if (key == KeyCode.LeftShift) return ZInput.GetKey(KeyCode.RightShift);
        if (key == KeyCode.LeftControl) return ZInput.GetKey(KeyCode.RightControl);
        return key == KeyCode.LeftAlt && ZInput.GetKey(KeyCode.RightAlt);
    }

    /// <summary>
    /// Refuses to open during death, build or cutscene mode, or while any other menu, chat focus,
    /// radial or store UI is up.
    /// </summary>
    private static bool CanOpenNow()
    {
        Player player = Player.m_localPlayer;
        if (!player || player.IsDead() || player.InPlaceMode() || player.InCutscene()) return false;
        if (CommandMenu.IsOpen || InventoryGui.IsVisible() || Menu.IsVisible() || TextInput.IsVisible()
            || Minimap.IsOpen() || Console.IsVisible() || Chat.instance && Chat.instance.HasFocus()
            || Hud.InRadial() || Hud.IsPieceSelectionVisible()) return false;
        return !StoreGui.IsVisible();
    }

    // Catching the scroll takes it from the game.
    public static bool EatScroll()
    {
        // The flag check comes first so RawScroll can read the real value while the wheel would
        // otherwise claim it.
        if (s_rawScroll) return false;
        return IsOpen || GameWheel.IsOpen || ModifierHeld() && CanOpenNow();
    }

    private static float RawScroll()
    {
        // The finally resets the flag even if the read throws; otherwise scroll would stay
        // unclaimed.
        s_rawScroll = true;
        try { return ZInput.GetMouseScrollWheel(); }
        finally { s_rawScroll = false; }
    }

    public static void Update()
    {
        if (IsOpen)
        {
            Player player = Player.m_localPlayer;
            // Destroyed or dead members are pruned before the emptiness check, so the wheel closes
            // when the last one dies.
            s_squad?.RemoveAll(static npc => !npc || npc.IsDead());
            if (!player || player.IsDead() || s_squad == null || s_squad.Count == 0
                || InventoryGui.IsVisible() || Menu.IsVisible() || TextInput.IsVisible() || Minimap.IsOpen())
            {
                Close();
                return;
            }
            HandleInput();
        }
        else if (GameWheel.IsOpen)
        {
            // While the game-style wheel is showing, the wheel key closes it instead of opening
            // another.
            if (Cfg.WheelKey != KeyCode.None && ZInput.GetKeyDown(Cfg.WheelKey)) GameWheel.Close();
        }
        else if (CanOpenNow())
        {
            // Reaching this branch needs CanOpenNow, so the player exists when Open runs.
            bool open = ModifierHeld() && RawScroll() != 0f;
            if (Cfg.WheelKey != KeyCode.None && ZInput.GetKeyDown(Cfg.WheelKey)) open = true;
            if (open) Open();
        }
    }

    public static void Open() => Open(false);

    private static void Open(bool classic)
    {
        Player player = Player.m_localPlayer;
        s_squad = Orders.Squad(player, Cfg.SquadRadius);
        if (s_squad.Count == 0)
        {
            player.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$mivovia_no_squad"));
            return;
        }
        // The first squad member decides who counts as an enemy during target picking.
        s_target = PickTarget(s_squad[0], out s_targetName);
        s_ground = !s_target ? PickGround() : null;
        s_path.Clear();
        s_selected = 0;
        // Sentinel for "no previous pointer", see HandleInput.
        s_lastMouse = new Vector2(-1f, -1f);
        s_openedAt = Time.time;
        s_openFrame = Time.frameCount;
        // For the game-style wheel the entries are built once from the picked target, and the
        // state is then cleared because GameWheel owns the menu. IsOpen stays false.
        if (!classic && Cfg.GameStyleWheel && GameWheel.Available())
        {
            List<OrderNode> nodes = CurrentNodes(out string title);
            s_squad = null;
            s_target = null;
            s_ground = null;
            if (GameWheel.Open(title, nodes)) return;
            // The control can be gone for reasons the check above didn't catch, the classic wheel is
            // the fallback so a setting can't lock the player out of ordering.
            Plugin.Log.LogWarning("The game's radial menu did not open, using the classic wheel");
            // The call passes classic=true, so this fallback cannot recurse again.
            Open(classic: true);
            return;
        }
        IsOpen = true;
        s_nodes = CurrentNodes(out s_title);
    }

    public static void Close()
    {
        // Arms the guard only if this wheel was actually open, not on a redundant Close.
        if (IsOpen) InputGuard.Arm();
        IsOpen = false;
        s_squad = null;
        s_target = null;
        s_ground = null;
        s_path.Clear();
    }

    // What the click will act on. Enemies, pickables and harvestables, nearest along this ray.
    // When the ray finds nothing, the enemy nearest the crosshair is picked instead.
    private static GameObject PickTarget(MivoviaNpc lead, out string name)
    {
        name = "";
        if (!GameCamera.instance) return null;
        if (s_targetMask == 0)
            s_targetMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid",
                "terrain", "character", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle");
        Transform cam = GameCamera.instance.transform;
        RaycastHit[] hits = Physics.RaycastAll(cam.position, cam.forward, 60f, s_targetMask, QueryTriggerInteraction.Collide);
        // RaycastAll returns hits in no particular order.
        System.Array.Sort(hits, static (a, b) => a.distance.CompareTo(b.distance));
        Player player = Player.m_localPlayer;
        foreach (RaycastHit hit in hits)
        {
            Collider col = hit.collider;
            // Uses the rigidbody's object when there is one, so colliders on child objects resolve
            // to their body.
            GameObject root = col.attachedRigidbody ? col.attachedRigidbody.gameObject : col.gameObject;
            // The ray starts inside the player's view, so the player's own colliders are passed
            // through.
            if (player && root.transform.IsChildOf(player.transform)) continue;
            Character ch = root.GetComponentInParent<Character>();
            if (ch)
            {
                // Squad members and players are transparent to the ray. A dead or non-enemy
                // creature stops the search with no target and no crosshair fallback.
                if (ch is MivoviaNpc || ch.IsPlayer()) continue;
                if (ch.IsDead() || !BaseAI.IsEnemy(lead, ch)) return null;
                name = ch.GetHoverName();
                return ch.gameObject;
            }
            Pickable pick = col.GetComponentInParent<Pickable>();
            if (pick)
            {
                // A pickable that can't be picked also blocks: the result is null.
                if (!pick.CanBePicked()) return null;
                name = Localization.instance.Localize(pick.GetHoverName());
                return pick.gameObject;
            }
            // Non-character, non-pickable triggers are passed through; only solid colliders can
            // end the search below.
            if (col.isTrigger) continue;
            GameObject hittable = Projectile.FindHitObject(col);
            // A solid object with no role ends the loop with break, not return, so a wall in front
            // leads to the crosshair search.
            if (!hittable || !Targets.RoleFor(hittable, out Role role)) break;
            Hoverable hover = hittable.GetComponent<Hoverable>();
            string found = hover != null ? Localization.instance.Localize(hover.GetHoverName()) : "";
            // An empty hover name falls back to a generic label: Role.Axe gives the tree label,
            // and any other role gives the rock label.
            name = found.Length > 0 ? found : Localization.instance.Localize(role == Role.Axe ? "$mivovia_target_tree" : "$mivovia_target_rock");
            return hittable;
        }
        return NearCrosshairCreature(lead, cam, out name);
    }

    // What crosses the aim point is where the squad walks.
    private static Vector3? PickGround()
    {
        if (!GameCamera.instance) return null;
        if (s_groundMask == 0)
            s_groundMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        Transform cam = GameCamera.instance.transform;
        // Triggers are ignored here so invisible volumes can't become walk targets.
        RaycastHit[] hits = Physics.RaycastAll(cam.position, cam.forward, GotoRange, s_groundMask, QueryTriggerInteraction.Ignore);
        System.Array.Sort(hits, static (a, b) => a.distance.CompareTo(b.distance));
        Player player = Player.m_localPlayer;
        foreach (RaycastHit hit in hits)
        {
            if (player && hit.collider.transform.IsChildOf(player.transform)) continue;
            // Creatures are skipped so the ground behind them is found.
            if (hit.collider.GetComponentInParent<Character>()) continue;
            Vector3 point = hit.point;
            // A normal with y below 0.5 means a surface steeper than 60 degrees; the point is
            // pulled back one unit against the view so the squad stands in front of the wall.
            if (hit.normal.y < 0.5f) point -= cam.forward.Horizontal().normalized * 1.0f;
            // The solid height is used only when it is less than 3 units above the hit. For a hit
            // at y=10, a height of 11.2 is taken and 14 is ignored.
            if (ZoneSystem.instance && ZoneSystem.instance.GetSolidHeight(point + Vector3.up * 1.5f, out float height)
                && height < point.y + 3f) point.y = height;
            // Only the first usable hit decides. Terrain more than 0.6 below the water level gives
            // no point at all.
            return ZoneSystem.instance && point.y < ZoneSystem.instance.m_waterLevel - 0.6f
                && hit.collider.gameObject.layer == LayerMask.NameToLayer("terrain") ? (Vector3?)null : point;
        }
        return null;
    }

    // When the ray lands empty the target is the enemy closest to where the player faces.
    private static GameObject NearCrosshairCreature(MivoviaNpc lead, Transform cam, out string name)
    {
        name = "";
        Character best = null;
        // Only creatures within 4 degrees of the view line qualify, and the smallest angle wins.
        float bestAngle = 4f;
        foreach (Character ch in Character.GetAllCharacters())
        {
            if (!ch || ch.IsDead() || ch.IsPlayer() || ch is MivoviaNpc || !BaseAI.IsEnemy(lead, ch)) continue;
            // Too far to be a deliberate pick.
            Vector3 toCh = ch.GetCenterPoint() - cam.position;
            if (toCh.magnitude > 60f) continue;
            float angle = Vector3.Angle(cam.forward, toCh);
            if (angle >= bestAngle) continue;
            best = ch;
            bestAngle = angle;
        }
        if (!best) return null;
        name = best.GetHoverName();
        return best.gameObject;
    }

    // Given the squad, what the player can currently ask it to do.
    private static List<OrderNode> CurrentNodes(out string title)
    {
        List<OrderNode> nodes = Orders.Build(s_squad, s_target, s_targetName, s_ground, false);
        title = s_squad.Count == 1 ? s_squad[0].GetHelperName() : Localization.instance.Localize("$mivovia_squad", s_squad.Count.ToString());
        // Walk back down the stack: each label was picked from its parent menu.
        List<string> descend = new(s_path);
        descend.Reverse();
        foreach (string step in descend)
        {
            OrderNode next = nodes.Find(n => n.Label == step && n.Children != null);
            if (next == null) break;
            nodes = next.Children;
            title = next.Label;
        }
        return nodes;
    }

    private static void Activate(OrderNode n)
    {
        // Disabled entries do nothing. A submenu pushes its label, and a leaf runs its action and
        // then closes the wheel.
        if (n == null || !n.Enabled) return;
        if (n.Children != null)
        {
            s_path.Push(n.Label);
            s_selected = 0;
            return;
        }
        n.Run?.Invoke();
        Close();
    }

    private static void Back()
    {
        // Back at the root closes the wheel.
        if (s_path.Count > 0)
        {
            s_path.Pop();
            s_selected = 0;
        }
        else Close();
    }

    private static void HandleInput()
    {
        // Rebuilt every frame, squad state can shift entries under the cursor.
        s_nodes = CurrentNodes(out s_title);
        int count = s_nodes.Count;
        if (count == 0) return;
        // Clamped because a rebuild can shrink the list under the current selection.
        s_selected = Mathf.Clamp(s_selected, 0, count - 1);

        Vector2 mouse = InputGuard.Pointer();
        // The pointer changes the selection only after it moves more than 2 pixels and lies beyond
        // a 70-unit dead zone (scaled) around the centre.
        if (s_lastMouse.x >= 0f && (mouse - s_lastMouse).sqrMagnitude > 4f)
        {
            Vector2 center = new(Screen.width * 0.5f, Screen.height * 0.5f);
            Vector2 offset = mouse - center;
            if (offset.magnitude > 70f * UiStyle.Scale)
            {
                // 0 deg is up, wheel slots run clockwise from there.
                float angle = Mathf.Atan2(offset.x, -offset.y) * Mathf.Rad2Deg;
                if (angle < 0f) angle += 360f;
                // With 4 entries a pointer at 90 degrees gives slot 1 (right). At 350 degrees
                // round(3.89)=4 and 4 % 4 = 0, so slots catch half a sector either side of their
                // centre.
                s_selected = Mathf.RoundToInt(angle / (360f / count)) % count;
            }
        }
        s_lastMouse = mouse;

        // Nothing else is handled in the frame the wheel opened.
        if (Time.frameCount == s_openFrame) return;

        float scroll = RawScroll();
        // Scrolling down selects the next entry. Adding count-1 steps back one while staying
        // non-negative for the modulo.
        if (scroll != 0f) s_selected = (s_selected + (scroll < 0f ? 1 : count - 1)) % count;

        if (InputGuard.KeyDown(KeyCode.Escape) || ZInput.GetButtonDown("JoyButtonB"))
        {
            Close();
            return;
        }
        // Escape works at once, but Back and activation wait 0.1 s after opening.
        if (Time.time - s_openedAt < 0.1f) return; // let the opening press go

        if (InputGuard.KeyDown(KeyCode.Backspace) || ZInput.GetMouseButtonDown(1))
        {
            Back();
            return;
        }
        if (ZInput.GetMouseButtonDown(0) || InputGuard.KeyDown(KeyCode.Return) || InputGuard.KeyDown(KeyCode.KeypadEnter) || InputGuard.KeyDown(KeyCode.Space))
        {
            Activate(s_nodes[s_selected]);
            return;
        }
        int digit = InputGuard.DigitDown();
        // A digit selects the entry at that index directly when it is in range.
        if (digit >= 0 && digit < count) Activate(s_nodes[digit]);
    }

    public static void OnGUI()
    {
        // Draws only the entries cached by HandleInput, so it shows what the last Update built.
        if (!IsOpen || s_squad == null || s_squad.Count == 0 || s_nodes == null) return;
        UiStyle.Init();

        List<OrderNode> nodes = s_nodes;
        bool sub = s_path.Count > 0;
        int count = nodes.Count;
        if (count == 0) return;
        // Clamped separately because this draw may run before HandleInput re-clamps.
        int sel = Mathf.Clamp(s_selected, 0, count - 1);

        // Laid out in unscaled units, the UI scale factor is applied through the GUI matrix.
        float s = UiStyle.Scale;
        Matrix4x4 old = GUI.matrix;
        GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(s, s, 1f));
        // The centre is in unscaled units, since the matrix multiplies every coordinate by s.
        Vector2 c = new(Screen.width / s * 0.5f, Screen.height / s * 0.5f);
        // Labels sit on an ellipse. Past 8 entries its horizontal radius widens from 290 to 345.
        float radiusY = count > 8 ? 240f : 220f;
        float radiusX = count > 8 ? 345f : 290f;
        // The backing disc reaches 130 units past the label ellipse on each side.
        float discH = radiusY * 2f + 260f;
        float discW = radiusX * 2f + 260f;
        GUI.DrawTexture(new Rect(c.x - discW * 0.5f, c.y - discH * 0.5f, discW, discH), UiStyle.Disc);

        for (int i = 0; i < count; i++)
        {
            OrderNode n = nodes[i];
            // The same clockwise-from-up layout that HandleInput uses to turn pointer angles into
            // slots.
            float angle = i * Mathf.PI * 2f / count;
            Vector2 pos = new(c.x + Mathf.Sin(angle) * radiusX, c.y - Mathf.Cos(angle) * radiusY);
            Rect rect = new(pos.x - 115f, pos.y - 22f, 230f, 44f);
            // Disabled wins over highlighting; an Active entry is drawn like the selected one.
            GUIStyle style = !n.Enabled ? UiStyle.SectorDisabled
                : i == sel || n.Active ? UiStyle.SectorActive : UiStyle.Sector;
            if (i == sel) GUI.DrawTexture(new Rect(rect.x - 3f, rect.y - 3f, rect.width + 6f, rect.height + 6f), UiStyle.Border);
            string label = n.Label + (n.Children != null ? "  ›" : "");
            GUI.Label(rect, label, style);
        }

        // The centre shows the title, the highlighted entry and the key hint.
        OrderNode current = nodes[sel];
        GUI.Label(new Rect(c.x - 150f, c.y - 70f, 300f, 34f), s_title, UiStyle.Title);
        GUI.Label(new Rect(c.x - 150f, c.y - 30f, 300f, 60f), current.Label, UiStyle.Center);
        string hint = Localization.instance.Localize(sub ? "$mivovia_wheel_hint_sub" : "$mivovia_wheel_hint");
        GUI.Label(new Rect(c.x - 150f, c.y + 32f, 300f, 50f), hint, UiStyle.Hint);
        // The matrix is restored so other GUI drawing isn't scaled.
        GUI.matrix = old;
    }
}
