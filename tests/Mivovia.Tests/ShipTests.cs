/*
 * Checks how helpers board a ship, ride it, fight from it and get off it, all driven by script
 * commands. Most tests start with Aboard: it summons one helper, spawns a Karve at x 103, moves
 * the player beside it and waits for the helper to follow. Ulf and Karve take the first helper and
 * the first ship found, so each test assumes the world holds only what it spawned. One test starts
 * the host as a separate dotnet process with a "-bare" config directory and reads its output, to
 * check that without the cannon mod nothing fails.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace Mivovia.Tests;

public class ShipTests : Play
{
    /// <summary>
    /// The waits give the helper time to come and then to take its place aboard.
    /// </summary>
    static readonly string[] Aboard = { "give Mivovia_Horn", "use Mivovia_Horn", "wait 3", "spawn Karve 103 0", "wait 3", "warp 103 -3", "wait 2" };

    static MivoviaNpc Ulf => MivoviaNpc.All[0];
    static Ship Karve => UnityEngine.Object.FindObjectsOfType<Ship>()[0];
    static string L(string token) => Localization.instance.Localize(token);
    /// <summary>
    /// Adds up the stacks of stone cannonballs in Ulf's bag, so shots are counted from the balls
    /// spent.
    /// </summary>
    static int Balls => Ulf.Bag.GetAllItems().Where(i => i.m_dropPrefab.name == "CannonballStone_DO").Sum(i => i.m_stack);
    /// <summary>
    /// The last character in the list whose prefab name matches.
    /// </summary>
    static Character Spawned(string name) => Character.GetAllCharacters().Last(c => Utils.GetPrefabName(c.gameObject) == name);
    /// <summary>
    /// True once the helper's synced animator has received a jump trigger.
    /// </summary>
    static bool Jumped => Ulf.GetComponent<ZSyncAnimation>().GetTriggers().Contains("jump");

    [Fact]
    public void AFollowerLeapsIntoAChairAboardItsLeadersShip()
    {
        string seen = Run(Aboard);
        Assert.Contains("says: " + L("$mivovia_say_aboard"), seen);
        // A seat in a chair reached with a jump.
        Assert.True(Ulf.SeatedChair && Jumped);
    }

    [Fact]
    public void ChairsThenDeckSeatsThenStandingSpotsAndTheLastWaitsAshore()
    {
        // The cap goes up to 11 so that all eleven horns summon a helper.
        Run("set Helpers.MaxHelpersPerPlayer 11", "give Mivovia_Horn 11");
        for (int i = 0; i < 11; i++) Run("use Mivovia_Horn", "wait 0.5");
        Run("spawn Karve 103 0", "walk 94 0", "wait 5", "warp 103 -3", "wait 5");
        // 2 chairs, 7 seats and 1 standing spot take 10 of the 11 helpers.
        Assert.Equal("2 chairs, 7 seats, 1 standing", $"{MivoviaNpc.All.Count(n => n.SeatedChair)} chairs, "
            + $"{MivoviaNpc.All.Count(n => n.Riding && !n.RideSeat.Chair && !n.RideSeat.Stand)} seats, {MivoviaNpc.All.Count(n => n.Riding && n.RideSeat.Stand)} standing");
        // The one left over waits on dry land and says there is no room.
        MivoviaNpc left = MivoviaNpc.All.Single(n => !n.Riding);
        Assert.Equal(Mode.Wait, left.GetMode());
        Assert.True(Ships.IsDryLand(left.transform.position));
        Assert.Contains(MessageHud.instance.m_messages, m => m.m_text == left.GetHelperName() + ": " + L("$mivovia_say_noroom"));
    }

    [Fact]
    public void OneLeftBehindIsSeatedAboardAfterTheCatchUpTimeNeverAtZero()
    {
        // The ship is spawned far from the helper at x 96 and sails off. With a catch-up time of
        // 0, the helper is never placed aboard.
        Run("set Ships.ShipCatchUpSeconds 0", "give Mivovia_Horn", "use Mivovia_Horn", "walk 96 0", "wait 3", "spawn Karve 130 0", "wait 3",
            "warp 130 -3", "sail 130 100", "wait 10");
        Assert.False(Ulf.Riding);
        // Not aboard 5 s after the setting becomes 40, aboard 10 s later, and placed there without
        // a jump.
        Run("set Ships.ShipCatchUpSeconds 40", "wait 5");
        Assert.False(Ulf.Riding);
        Run("wait 10");
        Assert.True(Ulf.Riding);
        Assert.False(Jumped);
    }

    [Fact]
    public void SeatedHelpersSailInPlaceFightFromThereAndGoAshoreAfterTheLeader()
    {
        Run(Aboard);
        Run("give SwordIron 1 " + Ulf.GetHelperName());
        // The seat is kept in the ship's local space, so sailing must not move the helper by more
        // than 5 cm in it.
        Vector3 seat = Karve.transform.InverseTransformPoint(Ulf.transform.position);
        Run("sail 103 60", "frames 1");
        Assert.True(Vector3.Distance(seat, Karve.transform.InverseTransformPoint(Ulf.transform.position)) < 0.05f);

        ZSyncAnimation anim = Ulf.GetComponent<ZSyncAnimation>();
        Run("spawn Greydwarf 103 61 31");
        Character foe = Spawned("Greydwarf");
        bool stood = false;
        // A destroyed Unity object tests false, so the loop ends when the foe dies or after 100
        // steps of 5 frames. It records any step on which the chair flag was off.
        for (int i = 0; i < 100 && foe; i++)
        {
            Run("frames 5");
            stood |= !anim.GetBool("attach_chair");
        }
        Assert.True(stood && !foe);    // up to strike, and struck
        Run("wait 5");
        // After the fight the helper sits in its chair again.
        Assert.True(anim.GetBool("attach_chair") && Ulf.SeatedChair);

        // The ship sails to the shore and the player walks off; the helper follows, says so and
        // ends on dry land.
        string seen = Run("sail 101 70", "walk 95 70", "wait 4");
        Assert.Contains("says: " + L("$mivovia_say_ashore"), seen);
        Assert.False(Ulf.Riding);
        Assert.True(Ships.IsDryLand(Ulf.transform.position));
    }

    [Fact]
    public void FarFromDryLandTheyGoOverTheSideTowardIt()
    {
        // Sailed out to x 125 with the player warped back to x 90, the helper leaves the ship into
        // the water.
        Run(Aboard.Concat(new[] { "sail 125 0", "warp 90 0", "wait 4" }).ToArray());
        Assert.False(Ulf.Riding);
        Assert.True(Ulf.transform.position.y < ZoneSystem.instance.m_waterLevel && Ulf.transform.position.x > 110f);
        Run("wait 30");
        Assert.True(Ships.IsDryLand(Ulf.transform.position));
    }

    [Fact]
    public void ThePlayerTakesAHelpersSeatWithEOrBySittingOnItsChair()
    {
        // The extra horn before Aboard gives two helpers, and the player walks onto the ship.
        Run(new[] { "give Mivovia_Horn", "use Mivovia_Horn" }.Concat(Aboard).Append("walk 103 0").ToArray());
        MivoviaNpc a = MivoviaNpc.All[0], b = MivoviaNpc.All[1];
        Vector3 chair = a.transform.position, h = a.GetHeadPoint();
        // Invariant formatting writes the numbers with a decimal point whatever the culture.
        Run(FormattableString.Invariant($"look {h.x} {h.y} {h.z}"), "interact", "wait 2");
        Assert.True(Player.m_localPlayer.IsAttached() && Vector3.Distance(Player.m_localPlayer.transform.position, chair) < 0.1f);
        // The displaced helper still rides but is no longer in its chair.
        Assert.True(a.Riding && !a.SeatedChair);

        chair = b.transform.position;
        // The first sit stands up from the taken chair; the player walks to 0.9 m in front of the
        // second chair and sits down.
        Run("sit", FormattableString.Invariant($"walk {chair.x} {chair.z - 0.9f}"), "sit", "wait 2");
        Assert.True(Vector3.Distance(Player.m_localPlayer.transform.position, chair) < 0.1f);
        // The second helper moves more than 0.5 m off the chair and stays aboard.
        Assert.True(b.Riding && Vector3.Distance(b.transform.position, chair) > 0.5f);
    }

    [Fact]
    public void HelpersManACannonThatReachesAndSpendABallEachShotOnItsCooldown()
    {
        Run(Aboard);
        string seen = Run("give CannonballStone_DO 5 " + Ulf.GetHelperName(), "spawn Troll 135 0 28.6", "wait 10");
        Character troll = Spawned("Troll");
        Assert.Contains("says: " + L("$mivovia_say_cannons"), seen);
        Assert.NotNull(Ulf.RideSeat.Gun);
        // Two or three shots in 10 s, at 80 damage each; with three, the troll ends at its maximum
        // health minus 240, within 1.
        int shots = 5 - Balls;
        Assert.InRange(shots, 2, 3);
        Assert.Equal(troll.GetMaxHealth() - 80f * shots, troll.GetHealth(), 1f);

        // The rules: the gun's own traverse, friends near the target or in the line.
        Cannons.Gun gun = Ulf.RideSeat.Gun;
        Assert.True(Cannons.FindLoad(gun, Ulf.Bag, out Cannons.Load load) && Cannons.Aim(gun, troll, load, out _, out _));
        // Thirty metres ahead of the ship is beyond the gun's traverse, so Aim refuses.
        troll.transform.position = Karve.transform.position + Karve.transform.forward * 30f;
        Assert.False(Cannons.Aim(gun, troll, load, out _, out _));
        // SafeToFire is private and static, so it is called through reflection.
        MethodInfo safe = typeof(MivoviaAI).GetMethod("SafeToFire", BindingFlags.NonPublic | BindingFlags.Static);
        bool Safe() => (bool)safe.Invoke(null, new object[] { gun, troll });
        Transform m = gun.Muzzle, me = Player.m_localPlayer.transform;
        // The troll sits 20 m along the muzzle. The player is then moved to 23 m, next to the
        // target, and to 10 m, into the line of fire.
        troll.transform.position = m.position + m.forward * 20f;
        Assert.True(Safe());
        me.position = m.position + m.forward * 23f;    // by the target
        Assert.False(Safe());
        me.position = m.position + m.forward * 10f;    // in the line
        Assert.False(Safe());
    }

    [Fact]
    public void WithoutTheCannonModBallsStayInTheBagAndNothingFails()
    {
        string script = Path.GetTempFileName();
        // The script ends with state, so the bag's contents appear in the output.
        File.WriteAllLines(script, Aboard.Concat(new[] { "give CannonballStone_DO 5 Ulf", "spawn Troll 135 0 28.6", "wait 15", "state" }));
        var run = Process.Start(new ProcessStartInfo("dotnet", $"\"{typeof(Host.World).Assembly.Location}\" --config \"{ConfigDir}-bare\" \"{script}\"") { RedirectStandardOutput = true });
        // The output is read to its end before WaitForExit, so a full pipe cannot block the child
        // process.
        string seen = run.StandardOutput.ReadToEnd();
        run.WaitForExit();
        // Exit code 0 and no cannon line: the aboard logic runs, and the cannonballs stay in the
        // bag.
        Assert.Equal(0, run.ExitCode);
        Assert.Contains("says: " + L("$mivovia_say_aboard"), seen);
        Assert.DoesNotContain(L("$mivovia_say_cannons"), seen);
        Assert.Contains("Stone cannonball x5", seen);
        Assert.DoesNotContain("Artisan Mastery found", seen);
    }

    [Fact]
    public void TheWheelAboardStartsAndStopsTheShipsSongAndRidersEmoteAlong()
    {
        // Shift with scroll opens the wheel, and the screen dump lists its entries.
        string[] wheel = { "hold LeftShift", "scroll 1", "release LeftShift", "scroll 0", "screen" };
        string seen = Run(Aboard.Concat(wheel).ToArray());
        Assert.Contains("9: " + L("$mivovia_cmd_sing"), seen);
        // Slot 9 starts the song. Within 30 s the ship is singing and the rider's animator has
        // logged a toast or a cheer.
        Run("radial 9", "wait 30");
        Assert.True(Ships.Singing(Karve));
        Assert.Contains(Ulf.GetComponentInChildren<Animator>().TriggerLog, t => t is "emote_toast" or "emote_cheer");
        // With the song on, slot 9 offers quiet instead, and picking it stops the song.
        seen = Run(wheel);
        Assert.Contains("9: " + L("$mivovia_cmd_quiet"), seen);
        Run("radial 9", "wait 4");
        Assert.False(Ships.Singing(Karve));
    }
}
