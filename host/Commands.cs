// The player's part: one command a line, run against the world, then what the player would see printed.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Mivovia;
using UnityEngine;

namespace Host;

public sealed class Commands
{
    private readonly TextWriter m_out;
    private int m_messagesSeen, m_linesSeen;

    public Commands(TextWriter output)
    {
        m_out = output;
    }

    private static Player Me => Player.m_localPlayer;
    private static ConfigFile Config => Chainloader.PluginInfos[Plugin.Guid].Instance.Config;

    // False once the script asks to quit.
    public bool Run(string line)
    {
        string[] a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (a.Length == 0 || a[0].StartsWith("#")) return true;
        // A mistyped line (an argument missing, no such setting, a value it cannot take) is answered, and the world goes on.
        try
        {
            return Run(line, a);
        }
        catch (Exception e) when (e is IndexOutOfRangeException or KeyNotFoundException or FormatException or ArgumentException)
        {
            m_out.WriteLine($"cannot run '{line}': {e.Message}");
            return true;
        }
    }

    private bool Run(string line, string[] a)
    {
        switch (a[0])
        {
            case "quit": return false;
            case "frames": Engine.Run(int.Parse(a[1])); break;
            case "wait": Engine.Run(Mathf.CeilToInt(F(a[1]) / Engine.StepSeconds)); break;
            case "spawn": Spawn(a); break;
            case "give": Give(a[1], a.Length > 2 ? int.Parse(a[2]) : 1, a.Length > 3 ? a[3] : null); break;
            case "use": Use(a[1]); break;
            case "state": State(); break;
            case "set": Set(a[1], string.Join(" ", a.Skip(2))); break;
            case "settings": Settings(); break;
            case "save": Config.Save(); break;
            case "language": Language(a[1]); break;
            case "leave": World.Start(World.Seed, World.Leave()); m_messagesSeen = m_linesSeen = 0; break;
            case "craft": Craft(a[1]); break;
            case "equip": Me.EquipItem(Held(a[1])); Engine.Step(); break;
            case "walk": Walk(new Vector3(F(a[1]), 0f, F(a[2]))); break;
            case "warp": Warp(F(a[1]), F(a[2]), a.Length > 3 ? F(a[3]) : (float?)null); break;
            case "look": Me.SetLookDir(new Vector3(F(a[1]), F(a[2]), F(a[3])) - Me.GetHeadPoint()); Engine.Step(); break;
            case "key": Input.Tap(Key(a[1])); Engine.Step(); break;
            case "hold": Input.SetKey(Key(a[1]), true); Engine.Step(); break;
            case "release": Input.SetKey(Key(a[1]), false); Engine.Step(); break;
            case "scroll": Input.mouseScrollDelta = new Vector2(0f, F(a[1])); Engine.Step(); break;
            case "mouse": Input.mousePosition = new Vector3(F(a[1]), Screen.height - F(a[2]), 0f); Engine.Step(); break;
            case "click": Click(int.Parse(a[1])); break;
            // The text as typed, spaces and all.
            case "type": TextInput.instance.Submit(line.Substring(Math.Min(line.Length, line.IndexOf("type") + 5))); Engine.Step(); break;
            case "radial": Hud.instance.m_radialMenu.Interact(int.Parse(a[1])); Engine.Step(); break;
            case "interact": Interact(a.Length > 1 && a[1] == "alt"); break;
            case "hover": m_out.WriteLine("hover: " + (Hovered() is Hoverable h ? Localization.instance.Localize(h.GetHoverText()) : "nothing")); break;
            case "screen": Screen_(); break;
            case "time": EnvMan.instance.SetDayFraction(a[1] == "night" ? 0f : 0.5f); Engine.Step(); break;
            case "weather": EnvMan.instance.SetEnvironment(char.ToUpperInvariant(a[1][0]) + a[1].Substring(1)); Engine.Step(); break;
            case "portal": Portal(F(a[1]), F(a[2])); break;
            case "sail": Sail(new Vector3(F(a[1]), 0f, F(a[2]))); break;
            case "sit": Sit(); break;
            case "hit": Hit(a[1], F(a[2])); break;
            default: m_out.WriteLine("unknown command: " + a[0]); break;
        }
        Seen();
        return true;
    }

    private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    private void Spawn(string[] a)
    {
        GameObject prefab = ZNetScene.instance.GetPrefab(a[1]);
        if (!prefab)
        {
            m_out.WriteLine("no prefab " + a[1]);
            return;
        }
        float x = F(a[2]), z = F(a[3]);
        float y = a.Length > 4 ? F(a[4]) : World.GroundAt(x, z);
        int n = a.Length > 5 ? int.Parse(a[5]) : 1;
        for (int i = 0; i < n; i++)
        {
            GameObject go = UnityEngine.Object.Instantiate(prefab, new Vector3(x + i, y, z), Quaternion.identity);
            // A piece players build comes out as the player's own, as if placed with a hammer.
            Piece piece = go.GetComponent<Piece>();
            if (piece && piece.m_resources.Length > 0) piece.SetCreator(Me.GetPlayerID());
        }
        m_out.WriteLine($"spawned {n} {a[1]}");
    }

    // To the player, or into the bag of the helper named.
    // To the player, or straight into a helper's bag (by name) or the nearest chest of a prefab, as the player would move it
    // there on the inventory screen.
    private void Give(string item, int n, string holder)
    {
        Inventory inv = holder == null ? Me.GetInventory() : MivoviaNpc.All.FirstOrDefault(h => h.GetHelperName() == holder)?.Bag
            ?? UnityEngine.Object.FindObjectsOfType<Container>().Where(c => Utils.GetPrefabName(c.gameObject) == holder)
                .OrderBy(c => Vector3.Distance(c.transform.position, Me.transform.position)).FirstOrDefault()?.GetInventory();
        GameObject prefab = ObjectDB.instance.GetItemPrefab(item);
        if (inv == null || !prefab || !inv.AddItem(prefab, n)) m_out.WriteLine("cannot give " + item);
        Engine.Step();
    }

    private static ItemDrop.ItemData Held(string item) =>
        Me.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab && i.m_dropPrefab.name == item);

    private void Use(string item)
    {
        ItemDrop.ItemData data = Held(item);
        if (data == null) m_out.WriteLine("no " + item + " in the inventory");
        else Me.UseItem(Me.GetInventory(), data);
        Engine.Step();
    }

    private static KeyCode Key(string name) => name.Length == 1 && char.IsDigit(name[0])
        ? KeyCode.Alpha0 + (name[0] - '0') : (KeyCode)Enum.Parse(typeof(KeyCode), name, true);

    private static void Click(int button)
    {
        Input.SetMouseButton(button, true);
        Engine.Step();
        Input.SetMouseButton(button, false);
        Engine.Step();
    }

    private void Craft(string item)
    {
        Recipe recipe = ObjectDB.instance.m_recipes.FirstOrDefault(r => r.m_item && r.m_item.name == item);
        string refusal = recipe ? recipe.CheckCraft(Me.GetInventory(), Me.transform.position) : "no recipe";
        if (refusal == null && recipe.Craft(Me.GetInventory(), Me.transform.position)) m_out.WriteLine("crafted " + item);
        else m_out.WriteLine($"cannot craft {item}: {Localization.instance.Localize(refusal)}");
    }

    // The player's legs: heads for the spot a frame at a time, for at most a minute.
    private void Walk(Vector3 to)
    {
        for (int i = 0; i < 3000; i++)
        {
            Vector3 d = to - Me.transform.position;
            d.y = 0f;
            if (d.magnitude < 0.3f) break;
            Me.SetMoveDir(d.normalized);
            Me.SetLookDir(d.normalized);
            Engine.Step();
        }
        Me.SetMoveDir(Vector3.zero);
        Engine.Step();
    }

    // On the ground (or the water), or at a height given, to fall onto whatever is below.
    private static void Warp(float x, float z, float? y)
    {
        // Onto a ship's deck there, not under it, unless a height is given.
        float ground = Mathf.Max(World.GroundAt(x, z), ZoneSystem.instance.m_waterLevel);
        if (y == null && Physics.Raycast(new Vector3(x, ground + 20f, z), Vector3.down, out RaycastHit deck, 20f, LayerMask.GetMask("vehicle"), QueryTriggerInteraction.Ignore))
            ground = deck.point.y;
        Me.AttachStop();
        Me.transform.position = new Vector3(x, y ?? ground, z);
        Engine.Step();
    }

    // What the crosshair is on: the first hoverable along the player's look within reach.
    private static Component Hovered()
    {
        Vector3 eye = Me.GetHeadPoint();
        foreach (RaycastHit hit in Physics.RaycastAll(eye, Me.GetLookDir(), 4f).OrderBy(h => h.distance))
        {
            if (hit.collider.transform.root == Me.transform) continue;
            var h = hit.collider.GetComponentInParent<Hoverable>() as Component;
            if (h) return h;
        }
        return null;
    }

    // The game's use key on what the crosshair is on, unless a screen holds the input.
    private void Interact(bool alt)
    {
        if (StoreGui.IsVisible() || !(Hovered() is Interactable target)) m_out.WriteLine("nothing to interact with");
        else target.Interact(Me, false, alt);
        Engine.Step();
    }

    private void Screen_()
    {
        foreach (GUI.Record r in GUI.Drawn.Where(r => !string.IsNullOrEmpty(r.Text)))
            m_out.WriteLine($"{r.Kind} ({r.Rect.x:0},{r.Rect.y:0} {r.Rect.width:0}x{r.Rect.height:0}) {r.Text}");
        if (Hud.InRadial()) m_out.WriteLine(Hud.instance.m_radialMenu.Describe());
    }

    private void Portal(float x, float z)
    {
        Me.TeleportTo(new Vector3(x, World.GroundAt(x, z), z), Me.transform.rotation, true);
        for (int i = 0; i < 500 && Me.IsTeleporting(); i++) Engine.Step();
        Engine.Step();
    }

    // At the helm of the nearest ship, then along its course until it stops.
    private void Sail(Vector3 to)
    {
        ShipControlls helm = UnityEngine.Object.FindObjectsOfType<ShipControlls>()
            .OrderBy(c => Vector3.Distance(c.transform.position, Me.transform.position)).FirstOrDefault();
        if (!helm)
        {
            m_out.WriteLine("no ship");
            return;
        }
        if (Me.GetControlledShip() == null) helm.Interact(Me, false, false);
        Ship ship = helm.GetComponentInParent<Ship>();
        ship.SailTo(to);
        for (int i = 0; i < 6000 && ship.IsSailing(); i++) Engine.Step();
    }

    // On the nearest chair within reach, else down on the ground; again to stand up, which takes a step as in the game.
    private static void Sit()
    {
        if (Me.IsAttached() || Me.InEmote())
        {
            Me.SetMoveDir(Me.transform.forward);
            Engine.Step();
            Me.SetMoveDir(Vector3.zero);
        }
        else
        {
            Chair chair = UnityEngine.Object.FindObjectsOfType<Chair>()
                .Where(c => Vector3.Distance(c.transform.position, Me.transform.position) < 2.5f)
                .OrderBy(c => Vector3.Distance(c.transform.position, Me.transform.position)).FirstOrDefault();
            if (chair) chair.Interact(Me, false, false);
            else Me.StartEmote("sit", false);
        }
        Engine.Step();
    }

    // A blow from the player on a helper (by name) or the nearest creature of a prefab, however far.
    private void Hit(string target, float damage)
    {
        Character c = MivoviaNpc.All.FirstOrDefault(n => n.GetHelperName() == target) as Character
            ?? Character.GetAllCharacters().Where(ch => ch && Utils.GetPrefabName(ch.gameObject) == target)
                .OrderBy(ch => Vector3.Distance(ch.transform.position, Me.transform.position)).FirstOrDefault();
        if (!c)
        {
            m_out.WriteLine("no " + target);
            return;
        }
        var hit = new HitData { m_point = c.GetCenterPoint(), m_dir = (c.transform.position - Me.transform.position).normalized };
        hit.m_damage.m_slash = damage;
        hit.SetAttacker(Me);
        c.Damage(hit);
        Engine.Step();
    }

    private static string P(Vector3 v) => string.Format(CultureInfo.InvariantCulture, "({0:0.0}, {1:0.0}, {2:0.0})", v.x, v.y, v.z);

    private static string Items(Inventory inv) => inv == null ? "-" :
        string.Join(", ", inv.GetAllItems().Select(i => $"{Localization.instance.Localize(i.m_shared.m_name)} x{i.m_stack}"));

    private void State()
    {
        m_out.WriteLine($"player {Me.GetPlayerName()} at {P(Me.transform.position)} health {Me.GetHealth():0}");
        m_out.WriteLine("inventory: " + Items(Me.GetInventory()));
        foreach (MivoviaNpc npc in MivoviaNpc.All)
        {
            string gear = npc.Bag == null ? "-" : string.Join(", ", npc.Bag.GetAllItems().Where(i => i.m_equipped)
                .Select(i => Localization.instance.Localize(i.m_shared.m_name)));
            m_out.WriteLine($"helper {npc.GetHelperName()} owner {npc.GetOwnerName()} mode {npc.GetMode()} filter '{npc.GetFilter()}'"
                + $" status {npc.GetStatus()} at {P(npc.transform.position)} health {npc.GetHealth():0}/{npc.GetMaxHealth():0}"
                + $" gear [{gear}] bag [{Items(npc.Bag)}]" + (npc.InEmote() ? " emote " + npc.GetComponent<ZNetView>().GetZDO().GetString(ZDOVars.s_emote) : ""));
        }
        foreach (MivoviaGrave grave in MivoviaGrave.All)
            m_out.WriteLine($"grave {grave.GetHoverName()} at {P(grave.transform.position)}");
        foreach (Minimap.PinData pin in Minimap.instance.m_pins)
            m_out.WriteLine($"pin {pin.m_type} {pin.m_name} at {P(pin.m_pos)}");
    }

    private void Set(string setting, string value)
    {
        int dot = setting.IndexOf('.');
        ConfigEntryBase entry = Config[setting.Substring(0, dot), setting.Substring(dot + 1)];
        entry.SetSerializedValue(value);
        m_out.WriteLine($"{setting} = {entry.GetSerializedValue()}");
    }

    // As the game's options do: the choice is kept in the player's preferences and the game sets the language up.
    private static void Language(string name)
    {
        PlatformPrefs.SetString("language", name);
        Localization.instance.SetupLanguage(name);
    }

    // As a configuration dialog reads it: the mod's name and description over its entries, then each entry's value and the
    // public properties of its description's tag, greyed while the tag says the host decides it.
    private void Settings()
    {
        string mod = null;
        foreach (ConfigDefinition key in Config.Keys)
        {
            ConfigEntryBase entry = Config[key];
            object tag = entry.Description.Tags.FirstOrDefault();
            if (tag == null) continue;
            string Read(string name) => Convert.ToString(tag.GetType().GetProperty(name).GetValue(tag), CultureInfo.InvariantCulture);
            var locked = (Func<bool>)tag.GetType().GetProperty("LockedByHost").GetValue(tag);
            if (Read("ModName") != mod) m_out.WriteLine($"{mod = Read("ModName")}: {Read("ModDescription")}");
            m_out.WriteLine($"{Read("Order")}. [{Read("Section")}] {Read("Name")} = {entry.GetSerializedValue()}"
                + (locked() ? " (greyed: set by the host)" : ""));
            m_out.WriteLine("    " + Read("Description").Replace("\n", " "));
        }
    }

    // What reached the player's screen since the last command: messages and lines over heads.
    private void Seen()
    {
        List<MessageHud.Message> messages = MessageHud.instance.m_messages;
        for (; m_messagesSeen < messages.Count; m_messagesSeen++) m_out.WriteLine("message: " + messages[m_messagesSeen].m_text);
        List<Chat.NpcText> lines = Chat.instance.m_npcTexts;
        for (; m_linesSeen < lines.Count; m_linesSeen++)
            m_out.WriteLine($"{(lines[m_linesSeen].m_talker ? lines[m_linesSeen].m_talker.name : "?")} says: {lines[m_linesSeen].m_text}");
    }
}
