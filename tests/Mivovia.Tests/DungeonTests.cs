/*
 * Tests the helper's dungeon orders by issuing console-style commands through Run, then checking
 * the returned transcript and the live scene. Each test first calls Hall, which builds the crypt
 * hall high above the world and summons one helper with the horn. Hall then runs the test's own
 * setup lines with HELPER replaced by that helper's name. An order is given by looking at a fixed
 * point, interacting and pressing a digit. After waiting in game seconds, the test reads the
 * outcome from scene objects, the helper's bag and its mode, and any setting it changes is
 * restored through With.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Mivovia.Tests;

// A hall up where interiors are built (floor at 4000 m, roof over it), the player and a helper in it.
public class DungeonTests : Play
{
    /// <summary>
    /// Index 0 is the one live helper: Hall summons once, and the roof test caps the limit at 1, so
    /// its second horn use recalls rather than summons.
    /// </summary>
    private static MivoviaNpc Helper => MivoviaNpc.All[0];
    /// <summary>
    /// The localized token after "says: " is what a spoken line looks like in Run's transcript, so
    /// Contains matches it in any language.
    /// </summary>
    private static string Said(string token) => "says: " + Localization.instance.Localize(token);
    /// <summary>
    /// FindObjectOfType returns a single door, so the tests that use this spawn only one door.
    /// </summary>
    private static Door TheDoor => Object.FindObjectOfType<Door>();
    /// <summary>
    /// Single throws unless exactly one container's name starts with the prefix, so the dungeon
    /// chest and the player's chest are told apart by distinct prefixes.
    /// </summary>
    private static Container Chest(string prefab) => Object.FindObjectsOfType<Container>().Single(c => c.name.StartsWith(prefab));

    private void Hall(params string[] lines)
    {
        // The horn is used after the warp, so the helper appears beside the player inside the
        // hall; the last second lets it settle before the test's lines run.
        Run("spawn Crypt_hall 0 0 4000", "warp 0 0 4000", "give Mivovia_Horn", "use Mivovia_Horn", "wait 1");
        // HELPER is filled in only after summoning, because the name exists only once the helper
        // does; lines run in order, so a spawn comes before a give that targets it.
        Run(lines.Select(l => l.Replace("HELPER", Helper.GetHelperName())).ToArray());
    }

    /// <summary>
    /// Aims at (0,4001,2), where the helper stands two metres ahead of the player, opens its menu
    /// and presses the digit: 7 starts clearing and 8 starts looting below. Returns that transcript
    /// so later waits can be appended to it.
    /// </summary>
    private string Order(int digit) => Run("look 0 4001 2", "interact", "wait 0.2", "key " + digit);

    private void With(string setting, string value, string normal, Action act)
    {
        // The finally block puts normal back even when an assertion inside act fails, so later
        // tests see the expected value.
        Run($"set {setting} {value}");
        try { act(); }
        finally { Run($"set {setting} {normal}"); }
    }

    [Fact]
    public void ClearingKillsWhatItCanWalkToBreaksBonePilesAndCheers()
    {
        // Three targets the helper can walk to, a bone pile spawner, and a skeleton at height
        // 4005.5 on the roof.
        Hall("give SwordIron 1 HELPER", "spawn Skeleton -4 12 4000", "spawn Greydwarf -6 14 4000", "spawn BonePileSpawner -8 10 4000",
            "spawn Skeleton 0 6 4005.5");
        // Both transcripts are kept, so the cleared line counts whether it comes during the order
        // or in the forty seconds after.
        string seen = Order(7) + Run("wait 40");
        Assert.Contains(Said("$mivovia_say_cleared"), seen);
        Assert.Equal(Mode.Follow, Helper.GetMode());
        // No SpawnArea left means the bone pile spawner was broken.
        Assert.Empty(Object.FindObjectsOfType<SpawnArea>());
        // Only the one on the roof, out under the sky, is left.
        Character left = Character.GetAllCharacters().Single(c => !c.IsPlayer() && !(c is MivoviaNpc));
        Assert.True(left.transform.position.y > 4005f);
        // No item drops remain because the helper picked them up, which is where its three or more
        // bone fragments come from.
        Assert.Empty(Object.FindObjectsOfType<ItemDrop>());
        Assert.True(Helper.Bag.CountItems("$item_bonefragments") >= 3);
        // The cheer is also checked as an animator trigger, not only as a spoken line.
        Assert.Contains("emote_cheer", Helper.GetComponentInChildren<Animator>().TriggerLog);
    }

    [Fact]
    public void LootingOpensTheDoorEmptiesDungeonChestsAndLeavesPlayersChests()
    {
        // Stone is on the ignore list by default: it stays in the chest and on the floor.
        Hall("spawn wood_door 0 8 4000", "spawn TreasureChest_meadows 0 12 4000", "give Stone 5 TreasureChest_meadows",
            "spawn piece_chest_wood 4 4 4000", "give Coins 20 piece_chest_wood", "spawn Pot_Ceramic -4 4 4000",
            "spawn Coins -4 -4 4000", "spawn Stone 4 -4 4000");
        Container chest = Chest("TreasureChest");
        // Taken counts every stack in the dungeon chest except stone, measured before the order so
        // it reflects the starting contents.
        int taken = chest.GetInventory().GetAllItems().Where(i => i.m_dropPrefab.name != "Stone").Sum(i => i.m_stack);
        string seen = Order(8);
        // The door is sampled each second for thirty seconds because it is opened on the way in
        // and shut again afterwards: opened latches any nonzero state, and state 0 at the end
        // shows it was closed.
        bool opened = false;
        for (int i = 0; i < 30; i++)
        {
            seen += Run("wait 1");
            opened |= TheDoor.GetState() != 0;
        }
        Assert.True(opened);
        Assert.Equal(0, TheDoor.GetState());
        Assert.Contains(Said("$mivovia_say_looted"), seen);
        Assert.Equal(Mode.Follow, Helper.GetMode());
        Assert.Equal(5, chest.GetInventory().CountItems("$item_stone"));
        // The five stones are the only stack left, so everything else was taken.
        Assert.Single(chest.GetInventory().GetAllItems());
        Assert.Equal(0, Helper.Bag.CountItems("$item_stone"));
        // The +1 is at least the coins lying on the floor, picked up as an item drop on top of the
        // chest's contents.
        Assert.True(Helper.Bag.GetAllItems().Sum(i => i.m_stack) >= taken + 1);
        // The player-built chest keeps its 20 coins, because only dungeon chests are emptied.
        Assert.Equal(20, Chest("piece_chest_wood").GetInventory().CountItems("$item_coins"));
        // No Destructible left means the pot was broken.
        Assert.Empty(Object.FindObjectsOfType<Destructible>());
        Assert.Equal("Stone(Clone)", Object.FindObjectsOfType<ItemDrop>().Single().name);
    }

    [Fact]
    public void ALockedDoorStaysShutAndTheHelperSaysSo()
    {
        Hall("spawn dungeon_door_locked 0 8 4000", "spawn TreasureChest_meadows 0 12 4000");
        // Looting is still ordered and answered, but the locked door keeps the chest out of reach,
        // so the bag stays empty.
        string seen = Order(8) + Run("wait 8");
        Assert.Contains(Said("$mivovia_say_looted"), seen);
        Assert.Equal(0, Helper.Bag.NrOfItems());
        // Following the player behind it, the helper stops at the door.
        Assert.Contains(Said("$mivovia_say_locked"), Run("warp 0 14 4000", "wait 10"));
        Assert.Equal(0, TheDoor.GetState());
        // The helper is still on the near side, with z below the door's 8.
        Assert.True(Helper.transform.position.z < 8f);
    }

    [Fact]
    public void WithDoorsOffDoorsAreLeftAlone()
    {
        Hall("spawn wood_door 0 8 4000", "spawn TreasureChest_meadows 0 12 4000");
        // Same layout as the looting test, but with OpenDoors off the result is no items, a shut
        // door, and a helper that does not follow the player past it.
        With("Dungeon.OpenDoors", "false", "true", () =>
        {
            Order(8);
            Run("wait 8", "warp 0 14 4000", "wait 10");
            Assert.Equal(0, Helper.Bag.NrOfItems());
            Assert.Equal(0, TheDoor.GetState());
            Assert.True(Helper.transform.position.z < 8f);
        });
    }

    [Fact]
    public void ADoorIsNotShutOnSomeoneNearIt()
    {
        Hall("spawn wood_door 0 8 4000", "spawn TreasureChest_meadows 0 12 4000");
        Order(8);
        // (3,5) puts the player beside the door at z 8 before the helper comes back through.
        Run("warp 3 5 4000");
        // Stops waiting as soon as the helper has taken anything, or after thirty seconds.
        for (int i = 0; i < 30 && Helper.Bag.NrOfItems() == 0; i++) Run("wait 1");
        // Through the door and at the chest, with the player beside the door.
        Assert.True(Helper.transform.position.z > 9f);
        // A nonzero state means the door was left open with the player beside it.
        Assert.NotEqual(0, TheDoor.GetState());
    }

    [Fact]
    public void AFullBagEndsLooting()
    {
        // One slot left, and a chest with more than one kind of thing in it.
        Hall("give Stone 2350 HELPER", "spawn TreasureChest_meadows 0 8 4000", "give BoneFragments 5 TreasureChest_meadows");
        // Looting ends with the bag-full line and a return to Follow, leaving no empty slot and
        // items still in the chest.
        string seen = Order(8) + Run("wait 20");
        Assert.Contains(Said("$mivovia_say_bagfull"), seen);
        Assert.Equal(Mode.Follow, Helper.GetMode());
        Assert.Equal(0, Helper.Bag.GetEmptySlots());
        Assert.NotEmpty(Chest("TreasureChest").GetInventory().GetAllItems());
    }

    [Fact]
    public void AHelperOnTheDungeonRoofIsBroughtBackInside()
    {
        // A limit of 1 makes the second horn use in Hall recall the existing helper to the player
        // instead of summoning another.
        With("Helpers.MaxHelpersPerPlayer", "1", "5", () =>
        {
            // Called with the horn while the player stands on the roof, the helper lands there.
            Hall("give Mivovia_Horn", "warp 5 5 4005.5", "use Mivovia_Horn", "wait 1");
            Assert.True(Helper.transform.position.y > 4005f);
            // Four seconds after the player is back inside, the helper must be below 4001 and
            // within three metres of the player.
            Run("warp 0 0 4000", "wait 4");
            Assert.True(Helper.transform.position.y < 4001f);
            Assert.True(Vector3.Distance(Helper.transform.position, Player.m_localPlayer.transform.position) < 3f);
        });
    }
}
