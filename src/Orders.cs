/*
 * Builds the command wheel for a player's helpers as a tree of OrderNode entries. Squad collects
 * the caller's living, commandable helpers within a radius, nearest first, and Build uses the
 * first one as the lead: its mode, filter and flags decide which entries are marked active, and it
 * speaks the reply. Work stances get child entries from OptionsFor, where each filter is a
 * comma-separated prefab list and an empty filter means any kind. Labels and icons are looked up
 * from the running game's prefabs, so a kind whose prefab is missing gives no entry. Running a
 * node sends commands to each helper still present in the squad captured when the menu was built.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Mivovia;

// The horn's clickable list: tree kinds, ore kinds, stances, one target.
// Lists only hold items this world has registered, so nothing dangles.
internal sealed class OrderNode
{
    /// <summary>
    /// Active marks the current choice; Children makes a submenu; Run holds what a click does; Hint
    /// is extra text shown with the label.
    /// </summary>
    public string Label;
    public bool Enabled = true;
    public bool Active;
    public List<OrderNode> Children;
    public Action Run;
    public Sprite Icon;
    public string Hint;
}

internal static class Orders
{
    struct Option
    {
        public string Label, Filter;
        public Sprite Icon;
    }

    /// <summary>
    /// Each wood prefab becomes a chop option only if ObjectDB knows it.
    /// </summary>
    static readonly string[] s_woods = { "Wood", "FineWood", "RoundLog", "ElderBark", "YggdrasilWood", "Blackwood" };
    /// <summary>
    /// An entry may list several prefabs separated by commas; the first gives the label and icon,
    /// and the whole string is the filter.
    /// </summary>
    static readonly string[] s_ores =
    {
        "CopperOre", "TinOre", "IronScrap,IronOre", "SilverOre", "BlackMarble", "FlametalOreNew", "Stone", "Grausten"
    };
    const string Berries = "Raspberry,Blueberries,Cloudberry,Lingonberry,Vineberry";
    const string Mushrooms = "Mushroom,MushroomYellow,MushroomBlue,MushroomJotunPuffs,MushroomMagecap,MushroomSmokePuff";

    static string L(string token) => Localization.instance.Localize(token);

    // --- resolvers: all item and creature names come from the running game ---

    static string ItemLabel(string prefab)
    {
        GameObject go = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab) : null;
        // Returns null for an unknown item, and OptionsFor drops that option.
        return go ? L(go.GetComponent<ItemDrop>().m_itemData.m_shared.m_name) : null;
    }

    static string CreatureLabel(string prefab)
    {
        GameObject go = ZNetScene.instance ? ZNetScene.instance.GetPrefab(prefab) : null;
        Character c = go ? go.GetComponent<Character>() : null;
        return c ? L(c.m_name) : null;
    }

    static Sprite ItemIcon(string prefab)
    {
        GameObject go = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab) : null;
        ItemDrop d = go ? go.GetComponent<ItemDrop>() : null;
        // Uses the item's first icon, or null if it has none.
        return d && d.m_itemData.m_shared.m_icons.Length > 0 ? d.m_itemData.m_shared.m_icons[0] : null;
    }

    // The creature's own trophy is the hunt option's look: boar head, troll hide, wolf pelt.
    static Sprite TrophyIcon(string prefab)
    {
        GameObject go = ZNetScene.instance ? ZNetScene.instance.GetPrefab(prefab) : null;
        CharacterDrop cd = go ? go.GetComponent<CharacterDrop>() : null;
        if (cd)
        {
            // Takes the first drop whose prefab name begins with "Trophy"; a creature with no such
            // drop gets no icon.
            foreach (CharacterDrop.Drop d in cd.m_drops)
                if (d.m_prefab && d.m_prefab.name.StartsWith("Trophy"))
                    return ItemIcon(d.m_prefab.name);
        }
        return null;
    }

    static Sprite EmoteIcon(Emotes emote)
    {
        var map = Valheim.UI.RadialData.SO ? Valheim.UI.RadialData.SO.EmoteMappings : null;
        return map ? map.GetMapping(emote).Sprite : null;
    }

    static Sprite TargetIcon(GameObject t)
    {
        // Checked in this order, so any object that is not a character, pickable, tree or log
        // falls through to the mining icon.
        if (t.GetComponent<Character>()) return EmoteIcon(Emotes.Challenge);
        if (t.GetComponent<Pickable>()) return ModeIcon(Mode.Gather);
        if (t.GetComponent<TreeBase>() || t.GetComponent<TreeLog>()) return ModeIcon(Mode.Chop);
        return ModeIcon(Mode.Mine);
    }

    // Stance icons are borrowed from shapes the game already draws.
    static Sprite ModeIcon(Mode m) => m switch
    {
        Mode.Follow => EmoteIcon(Emotes.ComeHere),
        Mode.Wait => EmoteIcon(Emotes.Sit),
        Mode.Chop => ItemIcon("AxeBronze"),
        Mode.Mine => ItemIcon("PickaxeIron"),
        Mode.Gather => ItemIcon("Raspberry"),
        Mode.Hunt => ItemIcon("Bow"),
        Mode.Clear => ItemIcon("SwordIron"),
        Mode.Loot => ItemIcon("Coins"),
        _ => null,
    };

    // The named kinds per stance. Filters are the same prefab lists sent over the network.
    static List<Option> OptionsFor(Mode mode)
    {
        var o = new List<Option>();
        switch (mode)
        {
            case Mode.Chop:
                // Each work stance starts with an "any" option whose filter is empty.
                o.Add(new Option { Label = L("$mivovia_any_tree"), Filter = "", Icon = ModeIcon(mode) });
                foreach (string p in s_woods)
                {
                    string n = ItemLabel(p);
                    if (n != null) o.Add(new Option { Label = n, Filter = p, Icon = ItemIcon(p) });
                }
                break;
            case Mode.Mine:
                o.Add(new Option { Label = L("$mivovia_any_ore"), Filter = "", Icon = ModeIcon(mode) });
                foreach (string f in s_ores)
                {
                    // For "IronScrap,IronOre" the label comes from $mivovia_iron, the icon from
                    // IronScrap, and the filter is the whole string.
                    string p = f.Split(',')[0];
                    string n = p == "IronScrap" ? L("$mivovia_iron") : ItemLabel(p); // the pile drops the Iron item
                    if (n != null) o.Add(new Option { Label = n, Filter = f, Icon = ItemIcon(p) });
                }
                break;
            case Mode.Gather:
                o.Add(new Option { Label = L("$mivovia_any_gather"), Filter = "", Icon = ModeIcon(mode) });
                o.Add(new Option { Label = L("$mivovia_berries"), Filter = Berries, Icon = ItemIcon("Blueberries") });
                o.Add(new Option { Label = L("$mivovia_mushrooms"), Filter = Mushrooms, Icon = ItemIcon("Mushroom") });
                break;
            case Mode.Hunt:
                o.Add(new Option { Label = L("$mivovia_any_game"), Filter = "", Icon = ModeIcon(mode) });
                // Hunt kinds come from the HuntPrefabs config, kept only when the scene has a
                // prefab for them.
                foreach (string p in Cfg.ParseSet(Cfg.HuntPrefabs))
                {
                    string n = CreatureLabel(p);
                    if (n != null) o.Add(new Option { Label = n, Filter = p, Icon = TrophyIcon(p) });
                }
                break;
        }
        return o;
    }

    // The stance and its filter as the wheel spells them out: "Mining: Copper ore".
    public static string FilterLabel(Mode mode, string filter)
    {
        // An empty filter gives an empty label, as does a missing localization instance.
        if (string.IsNullOrEmpty(filter) || Localization.instance == null) return "";
        foreach (Option opt in OptionsFor(mode))
            if (opt.Filter == filter) return opt.Label;
        // A filter that matches no current option is shown raw, for example a prefab this world
        // did not register.
        return filter;
    }

    // --- commands: only this player's own helpers within reach ---

    public static List<MivoviaNpc> Squad(Player p, float radius)
    {
        var list = new List<MivoviaNpc>();
        if (!p) return list;
        long pid = p.GetPlayerID();
        foreach (MivoviaNpc npc in MivoviaNpc.All)
        {
            // Drops destroyed, invalid, dead or uncommandable helpers, then helpers the player
            // neither owns nor is followed by, then those beyond the radius.
            if (!npc || !npc.NView.IsValid() || npc.IsDead() || !npc.CanBeCommandedBy(p)) continue;
            if (npc.GetOwnerId() != pid && npc.GetFollowId() != pid) continue;
            if (Vector3.Distance(npc.transform.position, p.transform.position) > radius) continue;
            list.Add(npc);
        }
        // Sorted nearest first, so squad[0], the one Build treats as lead, is the closest helper.
        list.Sort((a, b) => Vector3.Distance(a.transform.position, p.transform.position)
            .CompareTo(Vector3.Distance(b.transform.position, p.transform.position)));
        return list;
    }

    // --- tree ---

    // The shanty mod's order, when both mods are present. It owns the ship and the pipes;
    // the menu only flips the song.
    static OrderNode SingOrder(MivoviaNpc lead)
    {
        // Returns null unless that plugin is loaded and the player has a local ship with a valid
        // network view.
        if (!BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("renrivel.valheim.shanties")) return null;
        Ship ship = Ship.GetLocalShip();
        ZNetView nv = ship ? ship.GetComponent<ZNetView>() : null;
        if (!nv || !nv.IsValid()) return null;
        // The singing state is read once here, so Run sends -1 to stop or 1 to start, depending on
        // the state when the menu was built.
        bool on = Ships.Singing(ship);
        return new OrderNode
        {
            Label = L(on ? "$mivovia_cmd_quiet" : "$mivovia_cmd_sing"), Icon = EmoteIcon(on ? Emotes.NoNoNo : Emotes.Toast),
            Run = () =>
            {
                nv.InvokeRPC("Shanty_Command", on ? -1 : 1);
                lead.Say(on ? "$mivovia_say_quiet" : "$mivovia_say_sing");
            },
        };
    }

    public static List<OrderNode> Build(List<MivoviaNpc> squad, GameObject target, string targetName, Vector3? ground, bool single)
    {
        // Build expects a non-empty squad; only the lead's mode and filter decide which entries
        // show as active.
        MivoviaNpc lead = squad[0];
        Mode stance = lead.GetMode();
        string currentFilter = lead.GetFilter();

        var root = new List<OrderNode>
        {
            Command(squad, Mode.Follow, "", "$mivovia_cmd_follow", stance == Mode.Follow, ModeIcon(Mode.Follow)),
            Command(squad, Mode.Wait, "", "$mivovia_cmd_wait", stance == Mode.Wait, ModeIcon(Mode.Wait)),
            Work(squad, Mode.Chop, "$mivovia_cmd_chop", stance, currentFilter),
            Work(squad, Mode.Mine, "$mivovia_cmd_mine", stance, currentFilter),
            Work(squad, Mode.Gather, "$mivovia_cmd_gather", stance, currentFilter),
            Work(squad, Mode.Hunt, "$mivovia_cmd_hunt", stance, currentFilter),
            Command(squad, Mode.Clear, "", "$mivovia_cmd_clear", stance == Mode.Clear, ModeIcon(Mode.Clear)),
            Command(squad, Mode.Loot, "", "$mivovia_cmd_loot", stance == Mode.Loot, ModeIcon(Mode.Loot)),
        };

        // With a group: a target to focus on, or a spot on the ground where each helper gets a place to hold.
        if (!single)
        {
            // A focus entry appears only for a target with a valid network view; otherwise the
            // ground point, if any, gives a go-to entry.
            var nv = target ? target.GetComponent<ZNetView>() : null;
            if (nv && nv.IsValid())
            {
                root.Add(new OrderNode
                {
                    Label = L("$mivovia_cmd_target") + ": " + targetName, Icon = TargetIcon(target),
                    Run = () =>
                    {
                        ZDOID id = nv.GetZDO().m_uid;
                        foreach (MivoviaNpc npc in squad) if (npc) npc.SendFocus(id);
                        lead.Say("$mivovia_say_target");
                    },
                });
            }
            else if (ground.HasValue)
            {
                Vector3 point = ground.Value;
                Player me = Player.m_localPlayer;
                // The label shows the whole metres to the point, or 0 with no local player.
                int meters = me ? Mathf.RoundToInt(Vector3.Distance(me.transform.position, point)) : 0;
                // The spots are laid out along the player's line toward the point.
                Vector3? from = me ? me.transform.position : (Vector3?)null;
                root.Add(new OrderNode
                {
                    Label = Localization.instance.Localize("$mivovia_cmd_goto", meters.ToString()), Icon = EmoteIcon(Emotes.Point),
                    Run = () =>
                    {
                        // Helper i of Count gets its own formation slot at the point, facing along
                        // the player's line to it, or along a zero direction with no player.
                        for (int i = 0; i < squad.Count; i++)
                            if (squad[i]) squad[i].SendCommandAt(Mode.Wait, Formation.PlaceAt(point,
                                from.HasValue ? point - from.Value : Vector3.zero, i, squad.Count), "");
                        lead.Say("$mivovia_say_goto");
                        GroundMarker.Show(point);
                    },
                });
            }
            else
            {
                // With neither a target nor ground in reach, the go-to entry is shown disabled.
                root.Add(new OrderNode { Label = L("$mivovia_cmd_goto_far"), Enabled = false, Icon = EmoteIcon(Emotes.Point) });
            }

            // The song aboard, when the shanty mod and a ship are at hand.
            OrderNode sing = SingOrder(lead);
            if (sing != null) root.Add(sing);
        }

        // Arrangement last: which way the knot fans, and at what distance; applies to everyone.
        root.Add(FormationOrder(lead));

        // Every helper is set to the opposite of the lead's current passive flag, so mixed squads
        // all end up the same.
        bool passive = lead.IsPassive();
        root.Add(new OrderNode
        {
            Label = L(passive ? "$mivovia_cmd_passive_on" : "$mivovia_cmd_passive_off"), Active = passive, Icon = ItemIcon("ShieldWood"),
            Run = () =>
            {
                foreach (MivoviaNpc npc in squad) if (npc) npc.SendPassive(!passive);
                lead.Say(passive ? "$mivovia_say_aggressive" : "$mivovia_say_passive");
            },
        });

        if (single)
        {
            // The menu is closed before opening the bag; rename does the same.
            root.Add(new OrderNode { Label = L("$mivovia_cmd_bag"), Run = () => { CommandMenu.Close(); lead.OpenBag(Player.m_localPlayer); } });
            if (Cfg.AllowImmortality)
            {
                bool on = lead.IsImmortal();
                root.Add(new OrderNode
                {
                    Label = L(on ? "$mivovia_cmd_immortal_on" : "$mivovia_cmd_immortal_off"), Active = on,
                    Run = () => lead.SendImmortal(!on),
                });
            }
            root.Add(new OrderNode { Label = L("$mivovia_cmd_rename"), Run = () => { CommandMenu.Close(); lead.RequestRename(); } });
        }
        return root;
    }

    // --- formation ---

    public static string ShapeName(FormationShape s) => L("$mivovia_form_" + s.ToString().ToLowerInvariant());

    static string SpacingLabel(float m) => Localization.instance.Localize("$mivovia_form_meters", m.ToString("0.#"));

    static OrderNode FormationOrder(MivoviaNpc lead)
    {
        // Shape and spacing are read from the shared config, not from a helper, and
        // Formation.Choose changes them for everyone.
        FormationShape now = Cfg.FormationShape;
        float gap = Cfg.FormationSpacing;
        var node = new OrderNode
        {
            Label = L("$mivovia_cmd_formation"), Icon = Icons.FormationIcon(now), Hint = ShapeName(now) + ", " + SpacingLabel(gap),
            Children = new List<OrderNode>()
        };
        foreach (FormationShape s in new[] { FormationShape.Arc, FormationShape.Wedge, FormationShape.Column, FormationShape.Ring, FormationShape.Free })
        {
            bool on = s == now;
            node.Children.Add(new OrderNode
            {
                Label = ShapeName(s), Active = on, Hint = on ? L("$mivovia_form_now") : L("$mivovia_form_" + s.ToString().ToLowerInvariant() + "_hint"),
                Icon = Icons.FormationIcon(s),
                Run = () => { Formation.Choose(s, null); if (lead) lead.SayOnce("$mivovia_say_formation", 4f); },
            });
        }
        var spacing = new OrderNode { Label = L("$mivovia_cmd_spacing"), Icon = Icons.SpacingIcon(gap), Hint = SpacingLabel(gap), Children = new List<OrderNode>() };
        foreach (float v in Formation.WheelSpacings)
        {
            // Spacings are matched within 0.05 m, so a saved gap of 2.0 marks the 2.0 entry active
            // despite float rounding.
            bool on = Mathf.Abs(v - gap) < 0.05f;
            spacing.Children.Add(new OrderNode
            {
                Label = SpacingLabel(v), Active = on, Hint = on ? L("$mivovia_form_now") : null,
                Icon = Icons.SpacingIcon(v),
                Run = () => { Formation.Choose(null, v); if (lead) lead.SayOnce("$mivovia_say_formation", 4f); },
            });
        }
        node.Children.Add(spacing);
        return node;
    }

    /// <summary>
    /// Every helper still present gets the same mode and filter; only the first one speaks.
    /// </summary>
    static OrderNode Command(List<MivoviaNpc> squad, Mode m, string filter, string label, bool active, Sprite icon) => new()
    {
        Label = L(label), Active = active, Icon = icon, Hint = active ? L("$mivovia_now") : null, Run = () =>
        {
            foreach (MivoviaNpc npc in squad) if (npc) npc.SendCommand(m, filter);
            if (squad[0]) squad[0].Say(Loc.SayFor(m));
        },
    };

    // A stance with its kinds nested: "Mining: Copper ore".
    static OrderNode Work(List<MivoviaNpc> squad, Mode m, string label, Mode current, string currentFilter)
    {
        var node = new OrderNode { Label = L(label), Active = current == m, Children = new List<OrderNode>(), Icon = ModeIcon(m) };
        // The hint reads like "now: Copper ore" when a filter is set, or just the "now" text for
        // any kind.
        if (node.Active) node.Hint = L("$mivovia_now") + (string.IsNullOrEmpty(currentFilter) ? "" : ": " + FilterLabel(m, currentFilter));
        foreach (Option o in OptionsFor(m))
            node.Children.Add(Command(squad, m, o.Filter, o.Label, current == m && currentFilter == o.Filter, o.Icon));
        return node;
    }
}
