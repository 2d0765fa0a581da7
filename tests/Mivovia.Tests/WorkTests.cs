/*
 * Tests the helper's work orders (chopping, mining, gathering, hunting) and what stops them. Setup
 * summons one helper, spawns things at given spots and gives items straight into its bag. Order
 * opens the command menu and presses digits: the first picks the job, the second its kind. Wheel
 * gives the aimed target order from slot 3 of the radial menu. Results are checked by counting
 * what is left in the world, the items in the bag by their token, and the spoken lines.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Mivovia.Tests;

public class WorkTests : Play
{
    private static MivoviaNpc Helper => MivoviaNpc.All[0];
    private static string Said(string token) => "says: " + Localization.instance.Localize(token);
    private static int Count<T>() where T : Object => Object.FindObjectsOfType<T>().Length;
    /// <summary>
    /// "Wood" becomes "$item_wood" and "CopperOre" becomes "$item_copperore".
    /// </summary>
    private static int InBag(string item) => Helper.Bag.CountItems("$item_" + item.ToLowerInvariant());

    // Summons a helper (2 m ahead of the player), fills its bag, spawns the world's things.
    private void Setup(string[] bag, params string[] spawns)
    {
        Run("give Mivovia_Horn", "use Mivovia_Horn", "wait 1");
        // Spawns run before the gives, and an item with no count gets " 1": "AxeStone" becomes
        // "give AxeStone 1", while "Stone 2300" passes through unchanged.
        Run(spawns.Select(s => "spawn " + s).Concat(bag.Select(b => $"give {(b.Contains(' ') ? b : b + " 1")} {Helper.GetHelperName()}")).ToArray());
    }

    // The command menu on the helper, then the digits of the entries.
    private string Order(params int[] digits) =>
        Run(new[] { "look 0 33 2", "interact", "wait 0.2" }.Concat(digits.SelectMany(d => new[] { "key " + d, "wait 0.2" })).ToArray());

    private string Wheel(float x, float z) =>
        Run($"look {x} 33.5 {z}", "hold LeftShift", "scroll 1", "release LeftShift", "scroll 0", "radial 3");

    [Fact]
    public void ChopFellsTreesIntoWoodAndLeavesTreesAboveTheAxe()
    {
        Setup(new[] { "AxeStone" }, "Beech1 6 0", "Birch1 -6 0");
        // Chop, entry 1: every tree the stone axe can fell.
        Order(3, 1);
        string seen = Run("wait 60");
        // Tree, log, both halves and the stump are worked, their wood picked up.
        Assert.Equal("Birch1(Clone)", Object.FindObjectsOfType<TreeBase>().Single().name);
        Assert.Equal(0, Count<TreeLog>() + Count<Destructible>() + Count<ItemDrop>());
        // The beech, its log, both halves and the stump yield at least 11 wood.
        Assert.True(InBag("Wood") >= 11);
        Assert.Contains(Said("$mivovia_say_nothing"), seen);
    }

    [Fact]
    public void WithoutAnAxeItSaysSoOnceThenAKindTakesOnlyItsTrees()
    {
        Setup(new string[0], "Beech1 6 0", "Birch1 -6 0");
        // Chop, entry 3, with no axe: the helper says so once and stays within 3 m of its anchor.
        string seen = Order(3, 3) + Run("wait 10");
        Assert.Single(seen.Split('\n'), l => l.Contains(Said("$mivovia_say_noaxe")));
        Assert.True(Vector3.Distance(Helper.transform.position, Helper.GetAnchor()) < 3f);
        Assert.Equal(2, Count<TreeBase>());

        // With a bronze axe, that kind fells the birch and leaves the beech.
        Run($"give AxeBronze 1 {Helper.GetHelperName()}", "wait 60");
        Assert.Equal("Beech1(Clone)", Object.FindObjectsOfType<TreeBase>().Single().name);
        Assert.True(InBag("FineWood") >= 3);
    }

    [Fact]
    public void MiningTakesLooseStonesFirstThenOnlyOreRocks()
    {
        Setup(new string[0], "Rock_4 8 0", "rock4_copper 4 8", "Pickable_Stone 3 -3");
        // Without a pickaxe, only the loose stone is taken.
        string seen = Order(4, 1) + Run("wait 8");
        Assert.Contains(Said("$mivovia_say_nopickaxe"), seen);
        Assert.Equal(1, InBag("Stone"));
        Assert.Equal(0, Count<Pickable>());

        // With the antler pickaxe, the copper rock is mined away and the plain rock is left.
        Run($"give PickaxeAntler 1 {Helper.GetHelperName()}", "wait 40");
        Assert.Equal(0, Count<MineRock5>());
        Assert.Equal(1, Count<MineRock>());
        Assert.True(InBag("CopperOre") > 0);
    }

    [Fact]
    public void GatheringTakesTheKindAndWaitsByRegrowingBushes()
    {
        Setup(new string[0], "RaspberryBush 6 0", "Pickable_Mushroom 4 5");
        // Gather, entry 3, takes the mushroom, leaves the bush, and does not say there is nothing
        // left.
        string seen = Order(5, 3) + Run("wait 30");
        Assert.Equal(1, InBag("Mushroom"));
        Assert.Equal(0, InBag("Raspberry"));
        Assert.DoesNotContain(Said("$mivovia_say_nothing"), seen);
    }

    [Fact]
    public void HuntingKillsOnlyTheChosenGame()
    {
        Setup(new[] { "SwordIron" }, "Deer 15 5", "Boar 10 -8");
        // Hunt, entry 3: the boar is killed and the deer spared.
        Order(6, 3);
        Run("wait 40");
        string[] alive = Character.GetAllCharacters().Select(c => Utils.GetPrefabName(c.gameObject)).ToArray();
        Assert.DoesNotContain("Boar", alive);
        Assert.Contains("Deer", alive);
        Assert.True(InBag("RawMeat") > 0);
    }

    [Fact]
    public void AFullBagEndsTheWork()
    {
        // 2300 stone fills every slot of the bag before any work starts.
        Setup(new[] { "AxeStone", "Stone 2300" }, "Beech1 6 0");
        Order(3, 1);
        string seen = Run("wait 40");
        Assert.Contains(Said("$mivovia_say_bagfull"), seen);
        Assert.Equal(Mode.Follow, Helper.GetMode());
        Assert.Equal(0, Helper.Bag.GetEmptySlots());
    }

    [Fact]
    public void AnOrderedTreeIsWorkedWithItsRemainsThenTheSameKindNearby()
    {
        Setup(new[] { "AxeStone" }, "Beech1 6 0", "Beech1 9 4", "Beech1 6 20");
        // The aimed beech at 6, 0 and its remains come first, then the beech at 9, 4; the one at z
        // 20 stays.
        Assert.Contains(Said("$mivovia_say_target"), Wheel(6, 0));
        Run("wait 60");
        Assert.Equal(20f, Object.FindObjectsOfType<TreeBase>().Single().transform.position.z);
        Assert.Equal(0, Count<TreeLog>() + Count<Destructible>());
        Assert.Equal(Mode.Follow, Helper.GetMode());
    }

    [Fact]
    public void AnOrderedTargetAboveTheToolIsRefused()
    {
        Setup(new string[0], "Birch1 6 0");
        // Without an axe the birch is refused for that reason; with the stone axe, because the
        // tool is too weak. Either way the tree stands.
        Assert.Contains(Said("$mivovia_say_noaxe"), Wheel(6, 0) + Run("wait 1"));
        Run($"give AxeStone 1 {Helper.GetHelperName()}");
        Assert.Contains(Said("$mivovia_say_weaktool"), Wheel(6, 0) + Run("wait 1"));
        Run("wait 10");
        Assert.Equal(1, Count<TreeBase>());
    }
}
