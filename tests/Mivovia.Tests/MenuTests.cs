/*
 * Drives one helper's command menu through scripted input and checks the screen dump, the hover
 * text or the helper's state. Each test first summons a helper with the horn and opens its menu by
 * interacting with it. It then steers the menu with digit keys, clicks on drawn text and console
 * commands. Summon must come before Open, and Pick needs its text on screen. Tests that change a
 * shared setting (Death.AllowImmortality, the formation, owner-only commands) restore it in a
 * finally block, so a failed assertion does not carry the change into later tests.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Mivovia.Tests;

public class MenuTests : Play
{
    /// <summary>
    /// Single throws when there is no helper or more than one, so every test here must summon
    /// exactly one.
    /// </summary>
    private static MivoviaNpc Helper => MivoviaNpc.All.Single();
    /// <summary>
    /// Read afresh on each use, so after a rename it returns the new name.
    /// </summary>
    private static string Name => Helper.GetHelperName();

    // A helper 2 m ahead under the crosshair, past the input guard of a menu the last world closed; its menu past its pause.
    private void Summon() => Run("give Mivovia_Horn", "use Mivovia_Horn", "look 0 33 2", "wait 0.3");
    /// <summary>
    /// Returns the screen dump taken after the menu opens, for assertions on the root page.
    /// </summary>
    private string Open() => Run("interact", "wait 0.2", "screen");

    // The pointer onto the drawn text (a menu row, an inventory slot) and a left click.
    private string Pick(string text)
    {
        // Last takes the latest drawn match, and it throws when nothing on screen holds the text.
        Rect r = GUI.Drawn.Last(d => d.Text.Contains(text)).Rect;
        // The casts truncate the centre: a box at x 700 and 480 wide is clicked at x 940.
        return Run($"mouse {(int)(r.x + r.width / 2)} {(int)(r.y + r.height / 2)}", "click 0", "frames 1", "screen");
    }

    [Fact]
    public void HoverShowsNameMarksModeKindStatusAndKeysAndAGraveItsRevival()
    {
        Summon();
        Open();
        // The two toggles come before the hover so that both marks appear in it.
        Pick("Passive: off");
        Pick("Immortal: off");
        // Key 3 opens the Chop page and key 2 picks Wood there; with no axe given, the status line
        // adds that an axe is needed.
        Run("key 3", "frames 1", "key 2", "wait 0.5");
        Assert.Contains($"hover: {Name} <color=#ffd96b>(immortal)</color> <color=#9fd0ff>(passive)</color>\n"
            + "<color=#c8c8c8>Chopping: Wood — needs an axe</color>\n[<color=yellow><b>E</b></color>] Orders\n"
            + "[<color=yellow><b>Shift + E</b></color>] Backpack", Run("hover"));

        // The name is kept before the kill, and the grave text uses it instead of reading it
        // through Helper afterwards.
        string name = Name;
        try
        {
            // With immortality allowed, the immortal toggle set above would keep the helper alive
            // through 1000 damage.
            Run("set Death.AllowImmortality false", "hit " + Name + " 1000", "wait 1");
            // The look drops to 32.5 to aim at the grave on the ground.
            Assert.Contains($"hover: Grave of {name}\n[<color=yellow><b>E</b></color>] Revive <color=#c8c8c8>(Surtling core x3)</color>",
                Run("look 0 32.5 2", "hover"));
        }
        finally
        {
            Run("set Death.AllowImmortality true");
        }
    }

    [Fact]
    public void MenuPicksByDigitOrClickGoesBackAndCloses()
    {
        Summon();
        string root = Open();
        // The leading ") " matches the end of the rectangle printed before each text, as in
        // "(700,40 480x32) name".
        Assert.Contains(") " + Name, root);
        Assert.Contains("300 / 300", root);
        Assert.Contains(") 1.  Follow me", root);
        Assert.Contains(") 13.  Rename", root);

        string chop = Run("key 3", "frames 1", "screen");
        Assert.Contains(") Chop\n", chop);
        Assert.Contains("←  Back", chop);
        Assert.Contains("2.  Wood", chop);
        // Backspace goes back from the Chop page to the root.
        Assert.Contains("1.  Follow me", Run("key Backspace", "frames 1", "screen"));
        Pick("Formation");
        Assert.Contains("5.  Free", Run("frames 1", "screen"));
        Pick("←  Back");
        // A right click goes back as well, here to the root again.
        Assert.Contains("1.  Follow me", Run("key 9", "frames 1", "click 1", "frames 1", "screen"));
        // Backspace on the root closes the menu.
        Run("key Backspace");
        Assert.False(CommandMenu.IsOpen);

        // It waits where it stands, so it is in sight again after the player comes back.
        Run("wait 0.3", "interact", "wait 0.2", "key 2");
        // Each pair is a way to close the menu and the step that undoes its side effect: Tab and M
        // are pressed again, and the warp brings the player back.
        foreach ((string close, string undo) in new[] { ("key Escape", ""), ("key E", ""), ("key Tab", "key Tab"), ("key M", "key M"),
            ("warp 0 -7", "warp 0 0"), ("hit Player 1000", "") })
        {
            // The wait lets the input guard pass, and the look aims at the helper again.
            Run("wait 0.3", "look 0 33 2");
            Open();
            // The close step is the assertion message, so a failure names the case.
            Assert.True(CommandMenu.IsOpen, close);
            Run(close, "frames 1");
            Assert.False(CommandMenu.IsOpen, close);
            Run(undo);
        }
    }

    [Fact]
    public void AnOrderClosesTheMenuButItsClickNeverSwingsTheWeapon()
    {
        Summon();
        // With a sword equipped, a click that got through to the game would start an attack.
        Run("give SwordIron", "equip SwordIron");
        Open();
        Pick("Wait");
        Assert.Equal(Mode.Wait, Helper.GetMode());
        Assert.False(CommandMenu.IsOpen);
        // For 0.3 s after the order, StoreGui reports visible and no attack starts.
        Assert.True(StoreGui.IsVisible());
        Assert.False(Player.m_localPlayer.InAttack());
        Run("wait 0.3");
        Assert.False(StoreGui.IsVisible());
        // Once that window is over, the same click does attack.
        Run("click 0");
        Assert.True(Player.m_localPlayer.InAttack());
    }

    [Fact]
    public void EveryKindOfOrderReachesTheHelperAndTogglesKeepTheMenuOpen()
    {
        Summon();
        try
        {
            Open();
            // Key 4 opens Mine and key 2 picks copper ore.
            Run("key 4", "frames 1", "key 2", "wait 0.3");
            Assert.Equal((Mode.Mine, "CopperOre"), (Helper.GetMode(), Helper.GetFilter()));
            Open();
            // Between them, the two formation orders must leave the shape at Wedge and the spacing
            // at 5.
            Run("key 9", "frames 1", "key 2", "wait 0.3");
            Open();
            Run("key 9", "frames 1", "key 6", "frames 1", "key 4", "wait 0.3");
            Assert.Equal((FormationShape.Wedge, 5f), (Cfg.FormationShape, Cfg.FormationSpacing));

            Open();
            // Pick returns the screen, which still shows the menu with the toggle's new text.
            Assert.Contains("Passive: on", Pick("Passive: off"));
            Assert.Contains("Immortal: on", Pick("Immortal: off"));
            Assert.True(CommandMenu.IsOpen);
            Assert.True(Helper.IsPassive() && Helper.IsImmortal());
            Run("hit " + Name + " 1000");
            // 1000 damage leaves an immortal helper at its full 300.
            Assert.Equal(300f, Helper.GetHealth());
            Pick("Passive: on");
            Assert.False(Helper.IsPassive());

            // With the setting off, the Immortal row disappears and the helper's flag is cleared.
            Run("set Death.AllowImmortality false", "frames 1");
            Assert.DoesNotContain("Immortal", Run("screen"));
            Assert.False(Helper.IsImmortal());
            Run("hit " + Name + " 100");
            // 100 damage from 300 should leave 200; the range allows one point of slack.
            Assert.InRange(Helper.GetHealth(), 200f, 201f);
        }
        finally
        {
            Run("set Death.AllowImmortality true", "set Formation.Shape Free", "set Formation.Spacing 3");
        }
    }

    [Fact]
    public void BagKeepsWhatIsMovedInAcrossAReloadAndTheHelperWearsIt()
    {
        Summon();
        Run("give ArmorLeatherChest", "equip ArmorLeatherChest", "give Wood 5");
        Open();
        string bag = Pick("Backpack");
        // Opening the backpack makes the helper's bag the open container.
        Assert.Same(Helper.m_bag, InventoryGui.instance.GetCurrentContainer());
        Assert.Contains("(700,40 480x32) " + Name, bag);
        // The wait lets the input guard pass before the next click.
        Run("wait 0.3");
        // Off the player, into the bag, and on the helper.
        string moved = Pick("Leather tunic");
        // A click on the player's tunic moves it into the helper's grid at x 700, where it is
        // marked equipped.
        Assert.Contains("Box (700,80 56x56) Leather tunic (equipped)", moved);
        // Split gives one more part than there are matches, so the dump must hold exactly one
        // tunic: it has left the player's side.
        Assert.Equal(1, moved.Split("Leather tunic").Length - 1);

        string state = Run("key Escape", "leave", "state");
        // After leave, both the gear and the bag still list the tunic.
        Assert.Contains("gear [Leather tunic] bag [Leather tunic x1]", state);

        // Interact alt opens the backpack directly, the Shift + E key the hover shows.
        Run("look 0 33 2", "interact alt");
        // A click takes the tunic back into the player's grid at x 100, and that clears both the
        // helper's gear and its bag.
        Assert.Contains("Box (100,80 56x56) Leather tunic\n", Pick("Leather tunic"));
        Assert.Contains("gear [] bag []", Run("state"));
        Assert.Null(Helper.SlotOf(ItemDrop.ItemData.ItemType.Chest));
    }

    [Fact]
    public void RenameTakesTheTrimmedAnswerAndKeepsTheNameOnAnEmptyOne()
    {
        Summon();
        Open();
        string prompt = Pick("Rename");
        Assert.Contains("Name your huscarl", prompt);
        Assert.Contains("Box (710,520 500x40) " + Name, prompt);
        // Spaces around the answer are trimmed.
        Run("type   Astrid  ");
        Assert.Contains("hover: Astrid\n", Run("hover"));

        // The box takes 24 characters; what is left is trimmed.
        foreach ((string typed, string name) in new[] { ("type  Sigrid the Bold of the Northern Fjords", "Sigrid the Bold of the"), ("type", "Sigrid the Bold of the") })
        {
            Run("wait 0.3");
            Open();
            Pick("Rename");
            Run(typed);
            Assert.Equal(name, Helper.GetHelperName());
        }
        // The backpack header shows the new name.
        Assert.Contains(") Sigrid the Bold of the\n", Run("wait 0.3", "interact alt", "screen"));
    }

    [Fact]
    public void SomebodyElsesHelperAnswersNotYoursWhenOnlyOwnersCommand()
    {
        Summon();
        // Setting another owner id and owner name on the helper's ZDO makes it somebody else's
        // helper.
        Helper.NView.GetZDO().Set(Keys.OwnerId, 42L);
        Helper.NView.GetZDO().Set(Keys.OwnerName, "Astrid");
        try
        {
            Run("set Helpers.OwnerOnlyCommands true");
            Assert.DoesNotContain("Orders", Run("hover"));
            string seen = Run("interact", "interact alt", "wait 0.2");
            // Both interact and interact alt show the refusal once, so the message is found twice.
            Assert.Equal(2, seen.Split("message: This huscarl takes orders only from Astrid.").Length - 1);
            Assert.False(CommandMenu.IsOpen || InventoryGui.IsVisible());
        }
        finally
        {
            Run("set Helpers.OwnerOnlyCommands false");
        }
    }
}
