/*
 * Tests the squad command wheel in both its styles: the classic CommandWheel, and the GameWheel
 * built on the game's RadialBase menu. Controls.GameStyleWheel chooses between them. Wheel shuts
 * any open wheel, waits out the input guard, runs one setup line and opens the wheel with Shift
 * and scroll. Aim uses Wheel to read what the wheel offers for a look direction, and Pick selects
 * an entry of the game radial by its shown name. Results are checked in screen dumps, in spoken
 * lines counted by Says, in helper modes, and in the player's ZDO and config file for the
 * formation.
 */
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;
using Valheim.UI;
using Xunit;

namespace Mivovia.Tests;

public class WheelTests : Play
{

    static readonly string[] Open = { "hold LeftShift", "scroll 1", "release LeftShift" };
    static string L(string token, params string[] a) => Localization.instance.Localize(token, a);
    static RadialBase Radial => Hud.instance.m_radialMenu;
    /// <summary>
    /// FindIndex returns -1 when no element has the name.
    /// </summary>
    static int Slot(string name) => Radial.Elements.ToList().FindIndex(e => e.Name == name);
    /// <summary>
    /// Counts the output lines that hold " says: ", one for each spoken line.
    /// </summary>
    static int Says(string seen) => seen.Split('\n').Count(l => l.Contains(" says: "));
    // Any wheel shut and the input guard over, the first line, the wheel opened, then the rest.
    string Wheel(string first, params string[] then) => Run(new[] { "key Escape", "wait 0.3", first }.Concat(Open).Concat(then).ToArray());
    string Aim(string look) => Wheel("look " + look, "screen");
    /// <summary>
    /// The radial pick runs first, then the extra steps, whose output is returned with it.
    /// </summary>
    string Pick(string name, params string[] then) => Run(then.Prepend("radial " + Slot(name)).ToArray());

    string Summon(int n, bool classic)
    {
        for (int i = 0; i < n; i++) Run("give Mivovia_Horn", "use Mivovia_Horn");
        // Classic sets GameStyleWheel to false. The wait lets the horns' helpers appear before the
        // first name is read.
        Run("wait 0.5", "set Controls.GameStyleWheel " + !classic);
        return MivoviaNpc.All[0].GetHelperName();
    }

    [Fact]
    public void ClassicWheelSelectsByScrollPointerDigitsOpensGroupsAndRuns()
    {
        string name = Summon(1, classic: true), hint = L("$mivovia_wheel_hint"), sub = L("$mivovia_wheel_hint_sub");
        // RightShift with scroll down opens the wheel too; the top box shows the name and the
        // hint.
        string seen = Run("hold RightShift", "scroll -1", "release RightShift", "wait 0.2", "screen");
        Assert.Contains("(810,470 300x34) " + name, seen);
        Assert.Contains(hint, seen);
        // Scrolling moves the selection, which the detail box shows.
        Assert.Contains("(810,510 300x60) " + L("$mivovia_cmd_wait"), Run("scroll -1", "screen"));
        // 11 entries: straight right of the centre is 90 degrees, nearest slot 3.
        Assert.Contains("(810,510 300x60) " + L("$mivovia_cmd_mine"), Run("mouse 1500 540", "screen"));
        // Digits pick by number, whatever the pointer selects: key 3 opens the group that lists
        // any tree.
        Assert.Contains(L("$mivovia_any_tree"), Run("key 3", "frames 1", "screen"));
        // A right click goes back to the root page with its hint.
        Assert.Contains(hint, Run("click 1", "frames 1", "screen"));
        Assert.Contains(sub, Run("key 3", "frames 1", "screen"));
        Assert.Contains(hint, Run("key Backspace", "frames 1", "screen"));
        // Key 2 runs Wait and shuts the wheel.
        Assert.DoesNotContain(hint, Run("key 2", "screen"));
        Assert.Equal(Mode.Wait, MivoviaNpc.All[0].GetMode());
        // Space runs an order as well, which here leaves the helper following.
        Wheel("", "wait 0.2", "key Space");
        Assert.Equal(Mode.Follow, MivoviaNpc.All[0].GetMode());
        Wheel("", "key Escape");
        Assert.False(CommandWheel.IsOpen);
        // A killing hit on the helper shuts the wheel.
        Wheel("", "hit " + name + " 100000");
        Assert.False(CommandWheel.IsOpen);
    }

    [Fact]
    public void OpensOnlyWithASquadInReachAndNoOtherScreenTakingTheZoomScroll()
    {
        Assert.Contains("message: " + L("$mivovia_no_squad"), Wheel(""));
        Summon(1, classic: true);
        // A plain scroll zooms the camera by 1; opening the wheel must not zoom it again.
        float zoom = GameCamera.instance.m_distance - 1f;
        Run("scroll 1");
        Assert.Equal(zoom, GameCamera.instance.m_distance);
        Run(Open);
        Assert.True(CommandWheel.IsOpen);
        Assert.Equal(zoom, GameCamera.instance.m_distance);
        // Told to wait, she stays behind when the player goes 60 m off.
        Run("wait 0.2", "key 2", "wait 0.3", "warp 60 0");
        Assert.Contains("message: " + L("$mivovia_no_squad"), Run(Open));
        // After rebinding, key G opens the wheel.
        Run("warp 0 0", "set Controls.WheelKey G", "key G");
        Assert.True(CommandWheel.IsOpen);
        Vector3 at = MivoviaNpc.All[0].transform.position;
        // With the backpack open, neither G nor Shift and scroll opens the wheel.
        Run("key Escape", "wait 0.3", System.FormattableString.Invariant($"look {at.x} {at.y + 1f} {at.z}"), "interact alt");
        Assert.True(InventoryGui.IsVisible());
        Run("key G", "hold LeftShift", "scroll 1");
        Assert.False(CommandWheel.IsOpen);
    }

    [Fact]
    public void GameStyleWheelRunsStancesDimsDisabledSetsFormationElseFallsBack()
    {
        Summon(2, classic: false);
        // A look high up marks the far go-there entry as dimmed.
        string seen = Aim("0 40 10"), far = L("$mivovia_cmd_goto_far");
        Assert.Contains(L("$mivovia_squad", "2"), seen);
        Assert.Contains(far + " (dimmed)", seen);
        Assert.DoesNotContain("[throw hint]", seen);
        // Picking a dimmed entry leaves the wheel open.
        Pick(far);
        Assert.True(GameWheel.IsOpen);
        // One spoken line for the whole squad, the wheel shuts, and every helper clears.
        Assert.Equal(1, Says(Pick(L("$mivovia_cmd_clear"))));
        Assert.False(GameWheel.IsOpen);
        Assert.All(MivoviaNpc.All, n => Assert.Equal(Mode.Clear, n.GetMode()));

        Run(Open);
        // The formation page has Back at 0, each shape with its hint, and each shape's own icon.
        seen = Pick(L("$mivovia_cmd_formation"), "screen");
        Assert.Contains("0: " + L("$radial_back"), seen);
        Assert.Contains(L("$mivovia_form_arc") + " - " + L("$mivovia_form_arc_hint"), seen);
        Assert.Same(Icons.FormationIcon(FormationShape.Ring), Radial.Elements[Slot(L("$mivovia_form_ring"))].Icon.sprite);
        seen = Pick(L("$mivovia_form_wedge"));
        Run(Open);
        Pick(L("$mivovia_cmd_formation"));
        Pick(L("$mivovia_cmd_spacing"));
        // Choosing the shape and then the spacing yields one spoken line across both picks.
        Assert.Equal(1, Says(seen + Pick(L("$mivovia_form_meters", "5"))));
        ZDO zdo = Player.m_localPlayer.GetComponent<ZNetView>().GetZDO();
        // The shape is stored as an int and the spacing as a float in the player's ZDO, under
        // stable-hash keys, and both are written to the plugin's config file.
        Assert.Equal((int)FormationShape.Wedge, zdo.GetInt("mivovia_form_shape".GetStableHashCode()));
        Assert.Equal(5f, zdo.GetFloat("mivovia_form_spacing".GetStableHashCode()));
        Assert.Matches("Shape = Wedge(.|\n)*Spacing = 5", File.ReadAllText(Path.Combine(ConfigDir, Plugin.Guid + ".cfg")));

        // A hidden radial cannot open: the classic wheel does, with a warning.
        Radial.gameObject.SetActive(false);
        Run(Open);
        Assert.True(CommandWheel.IsOpen);
        Assert.Contains("[Warning: Mivovia] The game's radial menu did not open, using the classic wheel", BepInEx.Logging.Logger.Lines);
        Run("key Escape");
    }

    [Fact]
    public void AimedEnemyOnOrNearTheRaySendsTheSquadATamedOneGivesNoTarget()
    {
        Summon(2, classic: false);
        Run("spawn Greydwarf 20 0", "spawn Boar 0 12");
        string target = L("$mivovia_cmd_target") + ": " + L("$enemy_greydwarf");
        // Over the creature's head the ray misses it, the crosshair search finds it within 4 degrees.
        Assert.Contains(target, Aim("20 34 0"));
        Assert.Contains(target, Aim("20 33 0"));
        Pick(target);
        // Picking the target sets both helpers to fighting.
        Assert.All(MivoviaNpc.All, n => Assert.Equal(Status.Fighting, n.GetStatus()));
        // A tamed boar in front gives no target (a target would take the place of going): the ground beyond it is where to go.
        Character.GetAllCharacters().First(c => c.m_name == "$enemy_boar").m_tamed = true;
        Assert.Contains(L("$mivovia_cmd_goto", "17"), Aim("0 32.5 12"));
    }

    [Fact]
    public void AimedTreeIsFelledWithItsLogsThenTheNextTreeAndABushIsPicked()
    {
        Summon(1, classic: false);
        // The axe goes straight into the bag, so no give command is needed.
        MivoviaNpc.All[0].Bag.AddItem(ObjectDB.instance.GetItemPrefab("AxeBronze"), 1);
        Run("spawn Beech1 0 10", "spawn Beech1 6 14", "spawn RaspberryBush 0 -6");
        Aim("0 36 10");
        // Over 60 s the aimed tree is felled with its logs, then the other beech.
        Pick(L("$mivovia_cmd_target") + ": " + L("$mivovia_target_tree"), "wait 60");
        Assert.Empty(Object.FindObjectsOfType<TreeBase>());
        Assert.Empty(Object.FindObjectsOfType<TreeLog>());
        Aim("0 32.4 -6");
        // Aiming at the bush picks it, and its raspberries end up in the bag.
        Pick(L("$mivovia_cmd_target") + ": " + L("$item_raspberry"), "wait 20");
        Assert.Contains(MivoviaNpc.All[0].Bag.GetAllItems(), i => i.m_shared.m_name == "$item_raspberry");
    }

    [Fact]
    public void GoThereGivesEachHelperItsSpotInWaitAndRingsTheGround()
    {
        Summon(3, classic: true);
        // A column 3 m apart sets the spots the helpers are sent to.
        Run("set Formation.Shape Column", "set Formation.Spacing 3");
        Assert.Contains(L("$mivovia_cmd_goto", "20"), Aim("20 32 0"));
        // On the classic wheel key 9 is go-there, and the squad gives one spoken line.
        Assert.Equal(1, Says(Run("wait 0.2", "key 9")));
        // The ground ring is the line with 41 points; its first point lies 1.2 m along z from the
        // aimed point.
        LineRenderer ring = Object.FindObjectsOfType<LineRenderer>().Single(l => l.positionCount == 41);
        Assert.True(Vector3.Distance(new Vector3(20f, 32.08f, 1.2f), ring.GetPosition(0)) < 0.01f);
        Run("wait 10");
        // The ring is gone after 10 s.
        Assert.Empty(Object.FindObjectsOfType<LineRenderer>());
        // A column along the player's line to the point, 3 m apart (helpers that brush past each other end a little aside).
        Assert.All(MivoviaNpc.All, n => Assert.True(n.GetMode() == Mode.Wait && Mathf.Abs(n.transform.position.z) < 1f));
        // Sorted along x, neighbouring helpers must stand 2.5 to 3.5 m apart.
        float[] x = MivoviaNpc.All.Select(n => n.transform.position.x).OrderBy(v => v).ToArray();
        Assert.All(new[] { x[1] - x[0], x[2] - x[1] }, gap => Assert.InRange(gap, 2.5f, 3.5f));
    }
}
