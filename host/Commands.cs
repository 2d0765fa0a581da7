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
        switch (a[0])
        {
            case "quit": return false;
            case "frames": Engine.Run(int.Parse(a[1])); break;
            case "wait": Engine.Run(Mathf.CeilToInt(F(a[1]) / Engine.StepSeconds)); break;
            case "spawn": Spawn(a); break;
            case "give": Give(a[1], a.Length > 2 ? int.Parse(a[2]) : 1); break;
            case "use": Use(a[1]); break;
            case "state": State(); break;
            case "set": Set(a[1], string.Join(" ", a.Skip(2))); break;
            case "settings": Settings(); break;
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
        for (int i = 0; i < n; i++) UnityEngine.Object.Instantiate(prefab, new Vector3(x + i, y, z), Quaternion.identity);
        m_out.WriteLine($"spawned {n} {a[1]}");
    }

    private void Give(string item, int n)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(item);
        if (!prefab || !Me.GetInventory().AddItem(prefab, n)) m_out.WriteLine("cannot give " + item);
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
                + $" gear [{gear}] bag [{Items(npc.Bag)}]");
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

    // As a configuration dialog reads it: the entry's value and the public properties of its description's tag.
    private void Settings()
    {
        foreach (ConfigDefinition key in Config.Keys)
        {
            ConfigEntryBase entry = Config[key];
            object tag = entry.Description.Tags.FirstOrDefault();
            if (tag == null) continue;
            string Read(string name) => Convert.ToString(tag.GetType().GetProperty(name).GetValue(tag), CultureInfo.InvariantCulture);
            var locked = (Func<bool>)tag.GetType().GetProperty("LockedByHost").GetValue(tag);
            m_out.WriteLine($"{Read("Order")}. [{Read("Section")}] {Read("Name")} = {entry.GetSerializedValue()}"
                + (locked() ? " (set by the host)" : "") + $" -- {Read("ModName")}");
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
