/*
 * Tests what a helper's death leaves behind: a grave with a name sign, the saved bag and map pins,
 * and the grave's revive for a cost. Summon gives each test a local player's helper holding seven
 * wood. That wood is traced from the living helper into the grave's ZDO and back into the revived
 * helper. Deaths come from a 5000-point hit by helper name. Results are read from the Run
 * transcript, MivoviaGrave.All, MivoviaNpc.All, ZDOs and Minimap pins.
 */
using System;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace Mivovia.Tests;

public class GraveTests : Play
{
    /// <summary>
    /// Fills the token's placeholders from words, so expected messages match the game's text
    /// exactly.
    /// </summary>
    private static string L(string text, params string[] words) => Localization.instance.Localize(text, words);


    private static Inventory Mine => Player.m_localPlayer.GetInventory();

    // A helper of the local player two metres ahead (the player looks along +z), with wood in the bag.
    private MivoviaNpc Summon()
    {
        Run("give Mivovia_Horn", "use Mivovia_Horn");
        // Last picks the newest entry; in these tests Summon runs while no other helper exists.
        MivoviaNpc npc = MivoviaNpc.All.Last();
        // Seven wood is the marker followed through the grave's saved items and the revived bag.
        npc.Bag.AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 7);
        return npc;
    }

    private static ZDO Zdo(Component c) => c.GetComponent<ZNetView>().GetZDO();

    [Fact]
    public void AKilledHelperLeavesAGraveWithNameAndBag()
    {
        MivoviaNpc npc = Summon();
        string name = npc.GetHelperName();
        Vector3 at = npc.transform.position;
        string seen = Run($"hit {name} 5000", "wait 1", "state");
        Assert.Contains("message: " + L("$mivovia_died", name), seen);
        MivoviaGrave grave = Assert.Single(MivoviaGrave.All);
        // The grave stands within a metre of where the helper was.
        Assert.True(Vector3.Distance(at, grave.transform.position) < 1f);
        Assert.Equal(name, grave.GetComponentInChildren<TMPro.TMP_Text>().text);
        // The grave keeps the bag as a saved inventory under s_items; loading it into a fresh 8 by
        // 6 inventory, the bag's size, must give back the seven wood.
        var kept = new Inventory("kept", 8, 6);
        kept.Load(new ZPackage(Zdo(grave).GetByteArray(ZDOVars.s_items)));
        Assert.Equal(7, kept.CountItems("$item_wood"));
        // The grave has its own pin while ShowGraves is on, and no death pin besides.
        Assert.Single(Minimap.instance.m_pins.Where(p => p.m_type == Minimap.PinType.Death && p.m_name == name));
    }

    [Fact]
    public void WithoutGravesOnTheMapDeathLeavesADeathPinThatRevivalRemoves()
    {
        MivoviaNpc npc = Summon();
        string name = npc.GetHelperName();
        // With ShowGraves off the grave leaves a plain death pin, and an empty ReviveCost lets the
        // revive below succeed with nothing in the player's inventory.
        Run("set Map.ShowGraves false", "set Death.ReviveCost ", $"hit {name} 5000", "wait 3");
        // The pin is Single because the helper's own pin has gone and only the death pin is left.
        Minimap.PinData pin = Assert.Single(Minimap.instance.m_pins);
        Assert.Equal((Minimap.PinType.Death, name), (pin.m_type, pin.m_name));

        // (0,32.5,2) is where the grave lies, two metres ahead of the player.
        string seen = Run("look 0 32.5 2", "interact", "wait 1");
        Assert.Contains("message: " + L("$mivovia_revived", name), seen);
        // Reviving replaces the death pin with the live helper's Icon0 pin.
        Assert.DoesNotContain(Minimap.instance.m_pins, p => p.m_type == Minimap.PinType.Death);
        Assert.Contains(Minimap.instance.m_pins, p => p.m_type == Minimap.PinType.Icon0 && p.m_name == name);
    }

    [Fact]
    public void AnImmortalHelperDoesNotDie()
    {
        MivoviaNpc npc = Summon();
        // With the immortal flag sent, the same killing hit leaves the helper alive and creates no
        // grave.
        npc.SendImmortal(true);
        Run($"hit {npc.GetHelperName()} 5000");
        Assert.Single(MivoviaNpc.All);
        Assert.Empty(MivoviaGrave.All);
    }

    [Fact]
    public void TheGraveRevivesForItsCostWithNameLookAndBag()
    {
        MivoviaNpc npc = Summon();
        string name = npc.GetHelperName();
        // The record is taken before death so the revived helper's looks can be compared field by
        // field.
        HelperRecord was = HelperRecord.FromZdo(npc.NView.GetZDO());
        // Two cores are one fewer than the cost of three shown on hover, so the first interact is
        // refused.
        Run($"hit {name} 5000", "wait 1", "look 0 32.5 2", "give SurtlingCore 2");

        string seen = Run("hover", "interact");
        Assert.Contains($"hover: {L("$mivovia_grave")} {name}", seen);
        Assert.Contains(L("$item_surtlingcore") + " x3", seen);
        // The refusal names only the shortfall of x1 and leaves the grave in place.
        Assert.Contains("message: " + L("$mivovia_revive_need", L("$item_surtlingcore") + " x1"), seen);
        Assert.Single(MivoviaGrave.All);

        // Two more cores make four; the revive takes three, leaving the one asserted below.
        seen = Run("give SurtlingCore 2", "interact", "wait 1");
        Assert.Contains("message: " + L("$mivovia_revived", name), seen);
        Assert.Empty(MivoviaGrave.All);
        Assert.DoesNotContain(Minimap.instance.m_pins, p => p.m_type == Minimap.PinType.Death);
        Assert.Equal(1, Mine.CountItems("$item_surtlingcore"));
        MivoviaNpc back = Assert.Single(MivoviaNpc.All);
        HelperRecord now = HelperRecord.FromZdo(back.NView.GetZDO());
        // Name, model, skin, hair and beard all come back unchanged.
        Assert.Equal((name, was.ModelIndex, was.SkinColor, was.HairItem, was.BeardItem), (now.Name, now.ModelIndex, now.SkinColor, now.HairItem, now.BeardItem));
        Assert.Equal(7, back.Bag.CountItems("$item_wood"));
        Assert.Equal(Mode.Follow, back.GetMode());
    }

    [Fact]
    public void PinsFollowHelpersAndGravesAsTheSettingsSay()
    {
        MivoviaNpc npc = Summon();
        string name = npc.GetHelperName();
        // An ID one above the local player's stands for another player, so the second helper is
        // not the local player's.
        long other = Player.m_localPlayer.GetPlayerID() + 1;
        var rec = HelperRecord.CreateRandom(other, "Astrid");
        rec.Name = "Someone";
        Spawner.SpawnHelper(rec, new Vector3(60f, 32f, 60f), Quaternion.identity, other, ZDOMan.GetSessionID());

        // The helper follows the walk, and after one second its Icon0 pin must sit within half a
        // metre of it, so the pin tracks the helper.
        Assert.Contains($"pin Icon0 {name} at", Run("walk 0 20", "wait 1", "state"));
        Minimap.PinData pin = Minimap.instance.m_pins.Single(p => p.m_name == name);
        Assert.True(Vector3.Distance(pin.m_pos, npc.transform.position) < 0.5f);
        // Another player's helper gets no pin until ShowOthers is on; its pin name then carries
        // the owner in brackets.
        Assert.DoesNotContain(Minimap.instance.m_pins, p => p.m_name.StartsWith("Someone"));

        Assert.Contains("pin Icon0 Someone (Astrid) at (60.0,", Run("set Map.ShowOthers true", "wait 1", "state"));
        // Its death sends this player no died message, but still leaves a death pin under the
        // bracketed name.
        Assert.DoesNotContain(L("$mivovia_died", "Someone"), Run("hit Someone 5000", "wait 3"));
        Assert.Contains(Minimap.instance.m_pins, p => p.m_type == Minimap.PinType.Death && p.m_name == "Someone (Astrid)");

        // Turning off both helper and grave pins clears every pin, the other player's included.
        Run("set Map.ShowHelpers false", "set Map.ShowGraves false", "wait 1");
        Assert.Empty(Minimap.instance.m_pins);
    }
}
