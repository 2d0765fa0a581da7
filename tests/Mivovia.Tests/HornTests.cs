/*
 * Tests the horn item: crafting it from a recipe that settings rebuild at run time, and summoning
 * a helper with a random look and an empty bag. It also covers what using the horn does once the
 * per-player helper limit is reached. Horns counts horns in the player's inventory by token, which
 * shows whether a use consumed one. The last test skips the horn and calls Spawner.SpawnHelper
 * directly to check that a HelperRecord with a saved bag round-trips through the helper's ZDO.
 */
using System;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace Mivovia.Tests;

public class HornTests : Play
{
    private static string L(string text, params string[] words) => Localization.instance.Localize(text, words);


    private static int Horns() => Player.m_localPlayer.GetInventory().CountItems(Prefabs.HornToken);

    [Fact]
    public void TheHornIsCraftedAtAWorkbenchFromItsRecipe()
    {
        // The first craft has every ingredient but no workbench and fails; the second, after a
        // workbench is spawned three metres away, succeeds.
        string seen = Run("give TrophyDeer", "give LeatherScraps 6", "give Wood 10", "craft Mivovia_Horn",
            "spawn piece_workbench 3 0", "craft Mivovia_Horn", "state");
        Assert.Contains("cannot craft Mivovia_Horn: " + L("$msg_missingstation"), seen);
        Assert.Contains("crafted Mivovia_Horn", seen);
        // The trailing newline pins the count to exactly x1.
        Assert.Contains("inventory: " + L(Prefabs.HornToken) + " x1\n", seen);

        // The ingredients were used up, so a third attempt fails on requirements and the count
        // stays at one.
        Assert.Contains("cannot craft Mivovia_Horn: " + L("$msg_missingrequirement"), Run("craft Mivovia_Horn"));
        Assert.Equal(1, Horns());
    }

    [Fact]
    public void RecipeSettingsRebuildTheRecipeAtOnce()
    {
        // Unknown names are skipped, the rest still count; an empty station crafts by hand.
        string seen = Run("set Horn.Recipe Wood:2,NoSuchThing:4", "set Horn.CraftingStation ", "give Wood 3", "craft Mivovia_Horn");
        Assert.Contains("crafted Mivovia_Horn", seen);
        // Three wood less the recipe's two leaves one, showing that NoSuchThing:4 cost nothing.
        Assert.Equal(1, Player.m_localPlayer.GetInventory().CountItems("$item_wood"));
        Recipe recipe = ObjectDB.instance.m_recipes.Single(r => r.m_item && r.m_item.name == Prefabs.HornName);
        Assert.Equal(new[] { "Wood" }, recipe.m_resources.Select(r => r.m_resItem.name));

        // The recipe object found above is changed in place, so it now names the workbench and a
        // hand craft is refused.
        Run("set Horn.CraftingStation piece_workbench");
        Assert.Equal("piece_workbench", Utils.GetPrefabName(recipe.m_craftingStation.gameObject));
        Assert.Contains(L("$msg_missingstation"), Run("give Wood 2", "craft Mivovia_Horn"));
    }

    [Fact]
    public void TheHornSummonsAHelperTwoMetresAhead()
    {
        // Two horns and one use: summoning consumes one. Facing (0,33,-10) checks the two-metre
        // spawn point along a chosen facing rather than a fixed axis.
        string seen = Run("give Mivovia_Horn 2", "look 0 33 -10", "use Mivovia_Horn");
        Assert.Contains("message: " + L("$mivovia_summoned"), seen);
        Assert.Equal(1, Horns());

        MivoviaNpc npc = Assert.Single(MivoviaNpc.All);
        Player me = Player.m_localPlayer;
        // Distance is compared on the horizontal plane only, within half a metre.
        Assert.True(Vector3.Distance(npc.transform.position.Horizontal(), (me.transform.position + me.transform.forward * 2f).Horizontal()) < 0.5f);
        ZDO zdo = npc.NView.GetZDO();
        Assert.Equal(me.GetPlayerID(), npc.GetOwnerId());
        Assert.Equal(me.GetPlayerID(), npc.GetFollowId());
        Assert.Equal(Mode.Follow, npc.GetMode());
        // A helper with model index 1 has no beard, and every helper has some hair item.
        Assert.Equal(zdo.GetInt(ZDOVars.s_modelIndex) == 1, zdo.GetBool(ZDOVars.s_noBeard));
        Assert.NotEqual(0, zdo.GetInt(ZDOVars.s_hairItem));
        Assert.Contains($"helper {npc.GetHelperName()} owner {me.GetPlayerName()} mode Follow", Run("state"));
        Assert.Equal((8, 6, 0), (npc.Bag.GetWidth(), npc.Bag.GetHeight(), npc.Bag.NrOfItems()));
    }

    [Fact]
    public void AtTheLimitTheHornRecallsTheLivingAndKeepsTheHorn()
    {
        // With the limit at 1 and two horns, the first use summons and the next can only recall.
        Run("set Helpers.MaxHelpersPerPlayer 1", "give Mivovia_Horn 2", "use Mivovia_Horn");
        MivoviaNpc npc = MivoviaNpc.All.Single();
        npc.SendCommand(Mode.Wait);
        // The player warps away first, so being within four metres afterwards shows the helper was
        // brought back; "1" counts the helpers called, and the horn is kept.
        string seen = Run("warp 30 30", "use Mivovia_Horn", "frames 2");
        Assert.Contains("message: " + L("$mivovia_called", "1"), seen);
        Assert.Equal(1, Horns());
        Assert.Equal(Mode.Follow, npc.GetMode());
        Assert.True(Vector3.Distance(npc.transform.position, Player.m_localPlayer.transform.position) < 4f);

        // Once the only helper is dead, the horn reports all dead, summons nothing and is still
        // kept.
        seen = Run($"hit {npc.GetHelperName()} 5000", "use Mivovia_Horn");
        Assert.Contains("message: " + L("$mivovia_all_dead"), seen);
        Assert.Equal(1, Horns());
        Assert.Empty(MivoviaNpc.All);
    }

    [Fact]
    public void ALimitOfZeroNeverSummonsAndGravesTakeASlot()
    {
        // At limit 0 the first use summons nothing and reports all dead.
        string seen = Run("set Helpers.MaxHelpersPerPlayer 0", "give Mivovia_Horn 3", "use Mivovia_Horn");
        Assert.Contains(L("$mivovia_all_dead"), seen);
        Assert.Empty(MivoviaNpc.All);

        // At limit 2 both uses summon; after one dies its grave still fills a slot, so the next
        // use recalls the survivor. Three horns minus the two summons leaves 1, so neither the
        // refused use nor the recall consumed one.
        Run("set Helpers.MaxHelpersPerPlayer 2", "use Mivovia_Horn", "use Mivovia_Horn");
        Run($"hit {MivoviaNpc.All[0].GetHelperName()} 5000");
        Assert.Contains(L("$mivovia_called", "1"), Run("use Mivovia_Horn"));
        Assert.Single(MivoviaNpc.All);
        Assert.Equal(1, Horns());
    }

    [Fact]
    public void SpawnHelperPutsTheRecordOnTheZdo()
    {
        Player me = Player.m_localPlayer;
        // The second argument comes back as OwnerName below.
        var rec = HelperRecord.CreateRandom(me.GetPlayerID(), "Someone");
        // The bag travels on the record as the bytes of a saved 8 by 6 inventory.
        var bag = new Inventory("bag", 8, 6);
        bag.AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 7);
        var pkg = new ZPackage();
        bag.Save(pkg);
        rec.Items = pkg.GetArray();
        // 4242 goes where the follow ID is read back from, while the owner stays the local player.
        GameObject go = Spawner.SpawnHelper(rec, new Vector3(5f, 32f, 5f), Quaternion.identity, 4242, ZDOMan.GetSessionID());
        Run("frames 2");

        var npc = go.GetComponent<MivoviaNpc>();
        HelperRecord back = HelperRecord.FromZdo(npc.NView.GetZDO());
        Assert.Equal((rec.Name, "Someone", rec.ModelIndex, rec.HairColor, rec.HairItem), (back.Name, back.OwnerName, back.ModelIndex, back.HairColor, back.HairItem));
        Assert.Equal((Mode.Follow, 4242L, me.GetPlayerID()), (npc.GetMode(), npc.GetFollowId(), npc.GetOwnerId()));
        Assert.Equal(7, npc.Bag.CountItems("$item_wood"));
    }
}
