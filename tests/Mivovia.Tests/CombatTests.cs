/*
 * Each test summons a helper through Summon, which gives a horn, uses it and then hands items to
 * the helper by name. Time passes only through Run commands such as "wait" and "frames". Spawn
 * places creatures with the console and, unless told otherwise, roots them with Frozen so that
 * distances stay fixed. Target lets the AI think for 0.6 s before reading the target it aims at.
 */
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Mivovia.Tests;

// Fights: what helpers go for, what they hold, how they shoot, what hits do to them and what theirs leave alone.
public class CombatTests : Play
{
    private MivoviaNpc m_npc;
    /// <summary>
    /// The helper's name is used as the target of the "give" and "hit" console commands.
    /// </summary>
    private string N => m_npc.GetHelperName();
    private string Held => m_npc.GetCurrentWeapon().m_shared.m_name;
    private Character Target() { Run("wait 0.6"); return m_npc.m_ai.ShotTarget; }
    /// <summary>
    /// Items are counted by their name token, so "ArrowWood" is looked up as "$item_arrowwood".
    /// </summary>
    private int Count(string item) => m_npc.Bag.CountItems("$item_" + item.ToLowerInvariant());

    private void Summon(params string[] bag)
    {
        Run("give Mivovia_Horn", "use Mivovia_Horn");
        m_npc = MivoviaNpc.All[0];
        // An entry that already holds a count, such as "ArrowWood 5", is passed as it is, while
        // "SwordIron" becomes "give SwordIron 1 <helper name>".
        foreach (string item in bag) Run($"give {(item.Contains(' ') ? item : item + " 1")} {N}");
    }

    // Rooted (unless told otherwise), so distances stay as set.
    private Character Spawn(string prefab, float x, float z, bool frozen = true)
    {
        Run($"spawn {prefab} {x} {z}");
        // Of all characters with this prefab, the last one is taken as the one just spawned.
        Character c = Character.GetAllCharacters().Last(c => c && Utils.GetPrefabName(c.gameObject) == prefab);
        if (frozen) Frozen(c);
        return c;
    }

    /// <summary>
    /// With walk, run and base speed and jump force all at zero, the creature cannot move away from
    /// where it was put.
    /// </summary>
    private static void Frozen(Character c) => c.m_walkSpeed = c.m_speed = c.m_runSpeed = c.m_jumpForce = 0f;

    [Fact]
    public void KillsAHostileUnlessPassiveAndSparesGame()
    {
        Summon("SwordIron");
        m_npc.SendPassive(true);
        Character deer = Spawn("Deer", 6, 6, false), gd = Spawn("Greydwarf", 0, 14, false);
        Run("wait 4");
        // While passive, the helper leaves the Greydwarf at its full 40 health. Once passive is
        // off, the Greydwarf is destroyed, yet the deer keeps all 10 health.
        Assert.True(gd && gd.GetHealth() == 40f);
        m_npc.SendPassive(false);
        Run("wait 4");
        Assert.False(gd);
        Assert.True(deer && deer.GetHealth() == 10f);
    }

    [Fact]
    public void ListedGameThatAttacksIsFoughtApproachedAtAWalk()
    {
        Summon("SwordIron");
        Run("set Work.HuntPrefabs Deer,Greydwarf");
        Character gd = Spawn("Greydwarf", 0, 20, false);
        // The Greydwarf is turned to face towards -z, which counts as attacking. The helper must
        // then fight it while moving at no more than its walking speed.
        gd.transform.rotation = Quaternion.LookRotation(Vector3.back);
        gd.SetLookDir(Vector3.back);
        Run("wait 0.8");
        Assert.Equal(Status.Fighting, m_npc.GetStatus());
        Assert.InRange(m_npc.GetVelocity().magnitude, 1f, m_npc.m_speed + 0.1f);
    }

    [Fact]
    public void TakesNearFoesKeepsOneTillAnotherIs2mCloser()
    {
        Summon("SwordIron");
        Frozen(m_npc);
        Spawn("Greydwarf", 0, 24);
        // Measured from the origin, the foe at 24 m is out of range. The foe at 12 m becomes the
        // target. The one at (2, 10.5) is 10.69 m away, only 1.31 m closer, so the target is kept.
        // The one at (-4, 8) is 8.94 m away but screened by the wall, and the target is still
        // kept. The one at 7.5 m is 4.5 m closer and takes over.
        Assert.Null(Target());
        Character first = Spawn("Greydwarf", 0, 12);
        Assert.Same(first, Target());
        Spawn("Greydwarf", 2, 10.5f);
        Run("spawn woodwall -2.3 5.5");
        Spawn("Greydwarf", -4, 8);
        Assert.Same(first, Target());
        Assert.Same(Spawn("Greydwarf", 0, 7.5f), Target());
    }

    [Theory]
    [InlineData("SwordIron", true)]
    [InlineData("Bow", false)]
    public void OnlyAShooterTakesOnWhatItCannotReach(string weapon, bool spared)
    {
        Summon(weapon, "ArrowWood 5");
        Run("warp 95 0", "wait 4");
        Character gd = Spawn("Greydwarf", 112, 0);
        Run("wait 6");
        // The troll stands 17 m from where the helper was warped. A sword holder leaves it at full
        // health, while a bow holder shoots it.
        Assert.Equal(spared, gd && gd.GetHealth() == 40f);
    }

    [Fact]
    public void MeleeHoldsTheBestUnwornWeaponAndAShield()
    {
        Summon("AxeBronze", "Club", "ShieldWood");
        ItemDrop.ItemData club = m_npc.Bag.GetAllItems()[1];
        club.m_quality = 3;
        // A quality-3 club outranks the bronze axe. Once the club's durability is zero, the axe
        // comes back. Once the axe in the right hand breaks too, only the shield is held.
        Assert.Contains("gear [Club, Wood shield]", Run("wait 1.2", "state"));
        club.m_durability = 0f;
        Assert.Contains("gear [Bronze axe, Wood shield]", Run("wait 1.2", "state"));
        m_npc.Right.m_durability = 0f;
        Assert.Contains("gear [Wood shield]", Run("wait 1.2", "state"));
    }

    [Fact]
    public void BowDrawnToFullThenOutOfArrowsIsSaid()
    {
        Summon("Bow", "ArrowWood 2");
        Character troll = Spawn("Troll", 0, 22);
        float drawn = 0f;
        // Every 5 frames until the first arrow leaves, the test reads the private draw percentage
        // of the current attack through Traverse. The value seen last must be a full draw of 1.
        for (int i = 0; i < 60 && Count("ArrowWood") == 2; i++)
        {
            Run("frames 5");
            var attack = Traverse.Create(m_npc).Field("m_currentAttack");
            if (attack.GetValue() != null) drawn = attack.Field<float>("m_attackDrawPercentage").Value;
        }
        Assert.Equal(1f, drawn);
        string seen = Run("wait 6");
        Assert.True(troll.GetHealth() < 600f);
        Assert.Contains(Localization.instance.Localize("$mivovia_say_noammo"), seen);
        // Then the bow goes back in the bag and the fists come out.
        float health = troll.GetHealth();
        // With no arrows left, the bow goes back in the bag, the gear list is empty, and the troll
        // still loses health from unarmed hits.
        Assert.Contains("gear []", Run("wait 6", "state"));
        Assert.True(troll.GetHealth() < health);
    }

    [Theory]
    [InlineData("Troll", "ArrowWood")]
    [InlineData("Greydwarf", "ArrowFire")]
    public void ArrowsSuitTheTargetUpTo30m(string creature, string arrows)
    {
        Summon("Bow", "ArrowWood 5", "ArrowFire 5");
        Spawn(creature, 0, 26);
        Run("wait 1.5");
        // At 26 m, within 30 m, the troll gets wood arrows and the Greydwarf gets fire arrows.
        Assert.Equal(arrows, m_npc.Ammo.m_dropPrefab.name);
    }

    [Fact]
    public void CrossbowReloadsEachShotByTheSkill()
    {
        Summon();
        Run("set Combat.RangedSkill 100", $"give Crossbow 1 {N}", $"give BoltBone 5 {N}", "wait 3");
        WeaponLoadState model = m_npc.GetComponentInChildren<WeaponLoadState>();
        // A loaded state is checked in two places: IsWeaponLoaded and which of the model's loaded
        // or unloaded objects is active.
        void Loaded(bool yes) => Assert.True(m_npc.IsWeaponLoaded() == yes && model.m_loaded.activeSelf == yes && model.m_unloaded.activeSelf != yes);
        Loaded(true);
        Spawn("Greydwarf", 0, 14);
        // The loop polls until a bolt is spent. The crossbow must then show unloaded and be loaded
        // again 2.2 s later at skill 100.
        for (int i = 0; i < 100 && Count("BoltBone") == 5; i++) Run("frames 5");
        Loaded(false);
        Run("wait 2.2");
        Loaded(true);
    }

    [Theory]
    [InlineData("BlunderbussShot", null, false)]
    [InlineData("BlunderbussSlug", null, true)]
    [InlineData("BlunderbussShot BlunderbussSlug", null, false)]
    [InlineData("BlunderbussShot", "BlunderbussSlug", true)]
    [InlineData("BlunderbussShot", "BlunderbussSlug:1;BlunderbussShot:1", true)]
    public void ShotMakesAShotgunASlugARifle(string ammo, string barrels, bool firesFar)
    {
        // "BlunderbussShot BlunderbussSlug" builds the bag ["Blunderbuss", "BlunderbussShot 5",
        // "BlunderbussSlug 5"].
        Summon(ammo.Split(' ').Select(a => a + " 5").Prepend("Blunderbuss").ToArray());
        // The barrels string is set in the custom data of the first bag item, the blunderbuss. Per
        // the test data, it decides whether the shot reaches the troll 17 m away.
        if (barrels != null) m_npc.Bag.GetAllItems()[0].m_customData["blunderbuss_barrels"] = barrels;
        Frozen(m_npc);
        Character troll = Spawn("Troll", 0, 17);
        Run("wait 5");
        Assert.Equal(firesFar, troll.GetHealth() < 600f);
    }

    [Fact]
    public void ShooterGoesMeleeCloseAndBack3mBeyond()
    {
        Summon("Blunderbuss", "BlunderbussSlug 9", "SwordIron");
        Frozen(m_npc);
        Spawn("Troll", 0, 8);
        // The order matters. At 4 the troll is beyond range and the blunderbuss is held. At 6 the
        // sword comes out. Lowering the setting to 3 keeps the sword, since going back needs the
        // troll 3 m beyond the setting. At 1 the troll is more than 4 m away, so the blunderbuss
        // returns.
        foreach ((string distance, string weapon) in new[] { ("4", "blunderbuss"), ("6", "swordiron"), ("3", "swordiron"), ("1", "blunderbuss") })
        {
            Run($"set Combat.MeleeDistance {distance}", "wait 1.2");
            Assert.Equal("$item_" + weapon, Held);
        }
    }

    [Fact]
    public void ArrowsLeadARunningTarget()
    {
        Summon("Bow", "ArrowWood 20");
        m_npc.SendCommand(Mode.Wait);
        Run("warp 25 0");
        Character gd = Spawn("Greydwarf", 25, 26, false);
        // The hit makes the Greydwarf flee, so the arrows must lead a target moving faster than 5
        // m/s.
        Run("hit Greydwarf 1");
        for (int i = 0; i < 200 && Count("ArrowWood") == 20; i++) Run("frames 1");
        Assert.True(gd.GetVelocity().magnitude > 5f);
        Run("wait 0.6");
        Assert.True(gd.GetHealth() < 39f);
    }

    [Fact]
    public void ArmourHealthAndDamageSettings()
    {
        Summon();
        // Loss returns health before minus health after, so a negative value means the helper
        // healed.
        float Loss(string command) { float h = m_npc.GetHealth(); Run(command); return h - m_npc.GetHealth(); }
        Assert.Equal(50f, Loss($"hit {N} 50"), 0);
        Run($"give ArmorLeatherChest 1 {N}", "wait 1", "set Helpers.ArmorMultiplier 5");
        // A leather chest with armour multiplied by 5 cuts a hit of 50 down to 40.
        Assert.Equal(40f, Loss($"hit {N} 50"), 0);
        Assert.Contains("/500", Run("set Helpers.MaxHealth 500", "state"));
        Run($"hit {N} 200", "set Helpers.RegenSeconds 10");
        // After a 200 hit at 500 maximum health, one second heals 50. This fits 500 / 10 s of
        // RegenSeconds.
        Assert.Equal(-50f, Loss("wait 1"), 0);

        Character troll = Spawn("Troll", 0, 5);
        Run("set Helpers.DamageMultiplier 5");
        for (int i = 0; i < 300 && troll.GetHealth() == 600f; i++) Run("frames 1");
        // With DamageMultiplier 5, the first hits on the troll must take between 12 and 18 of its
        // 600 health.
        Assert.InRange(600f - troll.GetHealth(), 12f, 18f);
    }

    [Fact]
    public void NeitherBuildingsNorGroundAreHarmed()
    {
        Summon("PickaxeAntler");
        m_npc.SendCommand(Mode.Wait);
        m_npc.m_turnSpeed = 0f;
        Run("spawn woodwall 0 1", "frames 2");
        foreach (Vector3 facing in new[] { Vector3.back, Vector3.forward })
        {
            m_npc.transform.rotation = Quaternion.LookRotation(facing);
            m_npc.EquipItem(m_npc.Bag.GetAllItems()[0]);
            Assert.True(m_npc.StartAttack(null, false));
            Run("wait 1");
        }
        // Swings facing towards and away from the wall at (0, 1) must leave the wall at full
        // health and create no TerrainDig object.
        Assert.Equal(1f, Object.FindObjectsOfType<WearNTear>().Single().GetHealthPercentage());
        Assert.DoesNotContain(Object.FindObjectsOfType<ZNetView>(), v => v.name.StartsWith("TerrainDig"));
    }
}
