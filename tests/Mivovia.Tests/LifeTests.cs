/*
 * Tests the helper's idle life: spoken lines and who hears them, topic chatter and its cooldowns,
 * remarks on events, and welcomes. It also covers glances, emotes, sitting with the leader,
 * warming at fires, and the switches that turn these off. Each test begins with Summon, which
 * creates one horn-summoned helper called Ulf here. Orders go through Order, which aims at that
 * helper's head, opens its menu and presses a digit. Said accepts any of three numbered variants
 * of a topic line, so a check holds whichever variant was picked.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace Mivovia.Tests;

public class LifeTests : Play
{
    /// <summary>
    /// Both fields reset below are private statics, hence these flags.
    /// </summary>
    const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Static;
    /// <summary>
    /// Shared prefix: give a horn, use it, then wait three seconds.
    /// </summary>
    static readonly string[] Summon = { "give Mivovia_Horn", "use Mivovia_Horn", "wait 3" };

    // Worlds of one seed reuse ZDOIDs and time runs on across them: no welcome or chat floor carries over.
    public LifeTests()
    {
        ((IDictionary)typeof(MivoviaAI).GetField("s_lastNear", Hidden).GetValue(null)).Clear();
        // -999 puts the last chat far in the past, so the shared floor never holds back the first
        // remark.
        typeof(MivoviaNpc).GetField("s_anyChatAt", Hidden).SetValue(null, -999f);
    }

    static MivoviaNpc Ulf => MivoviaNpc.All[0];
    static Animator Anim => Ulf.GetComponentInChildren<Animator>();
    /// <summary>
    /// Angle in degrees between the helper's look and the line from its eye to the player's head;
    /// near 0 means it is looking at the player.
    /// </summary>
    static float Glance => Vector3.Angle(Ulf.GetLookDir(), Player.m_localPlayer.GetHeadPoint() - Ulf.m_eye.position);
    static bool Sits => Ulf.LoopEmote == "sit";
    static string L(string token) => Localization.instance.Localize(token);
    /// <summary>
    /// Variants 1 to 3 are tried, so the check passes for whichever one was chosen.
    /// </summary>
    static bool Said(string seen, string topic) => Enumerable.Range(1, 3).Any(i => seen.Contains("says: " + L($"$mivovia_chat_{topic}_{i}")));
    /// <summary>
    /// Digit 2 is the wait order.
    /// </summary>
    static string[] Wait => Order(2);
    static string[] Order(int key)
    {
        // The head point is read on each call, so Order must run after the helper exists;
        // Invariant keeps decimal points whatever the culture.
        Vector3 h = Ulf.GetHeadPoint();
        return new[] { FormattableString.Invariant($"look {h.x} {h.y} {h.z}"), "interact", "wait 0.3", "key " + key, "wait 3" };
    }
    /// <summary>
    /// Joins command groups, in order, into one list for a single Run.
    /// </summary>
    static string[] With(params string[][] parts) => parts.SelectMany(p => p).ToArray();

    [Fact]
    public void AnOrderIsAnsweredOverTheHeadAndToTheOwnerEvenWithChatterOff()
    {
        // Chatter is off before the summon and night then falls: the order's answer is still
        // spoken and sent to the owner, while the night line stays silent.
        Run(With(new[] { "set Life.Chatter false" }, Summon));
        string seen = Run(With(Wait, new[] { "time night", "wait 5" }));
        Assert.Contains("says: " + L("$mivovia_say_wait"), seen);
        Assert.Contains($"message: {Ulf.GetHelperName()}: " + L("$mivovia_say_wait"), seen);
        Assert.False(Said(seen, "night"));
        Assert.Equal(Mode.Wait, Ulf.GetMode());
    }

    [Fact]
    public void LinesReachPlayersWithin60MetresAndMessagesOnlyTheOwnerOrLeader()
    {
        Run(Summon);
        // Say is called directly and read after one frame: heard within range, and at 61 metres
        // the transcript is entirely empty.
        Ulf.Say("$mivovia_say_follow");
        Assert.Contains($"message: {Ulf.GetHelperName()}: ", Run("frames 1"));
        Player.m_localPlayer.transform.position = Ulf.transform.position + new Vector3(61f, 0f, 0f);
        Ulf.Say("$mivovia_say_follow");
        Assert.Equal("", Run("frames 1"));
        // At 59 metres the line is heard again, but with owner 5 and follow 6, neither of them the
        // local player, no message is sent.
        Player.m_localPlayer.transform.position = Ulf.transform.position + new Vector3(59f, 0f, 0f);
        ZDO zdo = Ulf.NView.GetZDO();
        zdo.Set(Keys.OwnerId, 5L);
        zdo.Set(Keys.FollowId, 6L);
        Ulf.Say("$mivovia_say_follow");
        string seen = Run("frames 1");
        Assert.Contains("says: " + L("$mivovia_say_follow"), seen);
        Assert.DoesNotContain("message:", seen);
    }

    [Fact]
    public void ChatterComesOncePerTopicAndNeverTwoAtOnce()
    {
        // Rain starts about two seconds after nightfall and is watched for 30 seconds, all within
        // 40 seconds of the night line.
        string seen = Run(With(Summon, new[] { "time night", "wait 2", "weather rain", "wait 30" }));
        Assert.True(Said(seen, "night"));
        Assert.False(Said(seen, "rain"));    // within 40 s of the night's line
        // Fifteen more seconds put the new rain about 47 seconds after the night line, past the
        // 40, so rain is said.
        seen = Run("weather clear", "wait 15", "weather rain", "wait 3");
        Assert.True(Said(seen, "rain"));
        // A second nightfall, watched for sixty seconds, still gets no night line.
        seen = Run("time day", "wait 2", "time night", "wait 60");
        Assert.False(Said(seen, "night"));   // the topic's own cooldown

        // Two helpers: the shared floor keeps the second quiet for 12 s.
        Run("wait 60", "use Mivovia_Horn", "give Mivovia_Horn", "use Mivovia_Horn", "wait 1");
        Assert.True(MivoviaNpc.All[0].Remark("x", 1));
        // The first remark set the shared floor, so the second helper is refused at once and
        // allowed after 13 seconds, past the 12.
        Assert.False(MivoviaNpc.All[1].Remark("y", 1));
        Run("wait 13");
        Assert.True(MivoviaNpc.All[1].Remark("y", 1));
    }

    [Fact]
    public void HurtBigKillChestAndBoredomAreRemarked()
    {
        // A troll hit near the helper brings the big-kill remark.
        string seen = Run(With(Summon, new[] { "spawn Troll 0 12", "wait 1", "hit Troll 600", "wait 3" }));
        Assert.True(Said(seen, "bigkill"));
        // Each step opens with a 45-second wait so the previous remark does not hold the next one
        // back; a 230 hit and a greydwarf bring the hurt remark.
        seen = Run("wait 45", "hit " + Ulf.GetHelperName() + " 230", "spawn Greydwarf 0 8", "wait 20");
        Assert.True(Said(seen, "hurt"));
        // Order 8 sends the helper looting a chest spawned eight metres ahead.
        seen = Run(With(new[] { "wait 45", "spawn TreasureChest_meadows 0 8" }, Order(8), new[] { "wait 15" }));
        Assert.True(Said(seen, "chest"));
        // Five idle minutes on Wait bring the bored remark.
        seen = Run(With(Wait, new[] { "wait 300" }));
        Assert.True(Said(seen, "bored"));
    }

    [Fact]
    public void AWaitingHelperWelcomesThePlayerBackAfterThreeMinutesWithAWave()
    {
        Run(Summon);
        // Away about 100 seconds is under three minutes and brings no welcome; about 200 seconds
        // away, below, does.
        string seen = Run(With(Wait, new[] { "wait 45", "walk 40 0", "wait 100", "walk 0 0", "wait 2" }));
        Assert.False(Said(seen, "welcome"));
        seen = Run("walk 40 0", "wait 200", "walk 0 0", "wait 2");
        Assert.True(Said(seen, "welcome"));
        // emote_stop triggers are skipped so the wave is found as the last real trigger.
        Assert.Equal("emote_wave", Anim.TriggerLog.Last(t => t != "emote_stop"));
    }

    [Fact]
    public void AnIdleHelperGlancesAtThePlayerThenEmotesEmotesPlayFromTheZdo()
    {
        Run(Summon);
        // Sampled every ten frames, 50 times; more than 20 samples within 10 degrees show the
        // helper keeps glancing at the player.
        int looks = 0;
        for (int i = 0; i < 50; i++)
        {
            Run("frames 10");
            if (Glance < 10f) looks++;
        }
        Assert.True(looks > 20);
        Run("wait 10");
        Assert.DoesNotContain(Anim.TriggerLog, t => t is "emote_flex" or "emote_shrug" or "emote_kneel");
        // After 100 more seconds an idle emote has played, and it matches the name stored on the
        // ZDO.
        Run("wait 100");
        string emote = Anim.TriggerLog.Last(t => t is "emote_flex" or "emote_shrug" or "emote_kneel");
        Assert.Equal("emote_" + Ulf.NView.GetZDO().GetString(ZDOVars.s_emote), emote);

        // Another player's copy would write only the ZDO: it plays all the same.
        ZDO zdo = Ulf.NView.GetZDO();
        // A raised emote ID marks a new emote; with the name and oneshot flag set, one frame later
        // the animator has fired it.
        zdo.Set(ZDOVars.s_emoteID, zdo.GetInt(ZDOVars.s_emoteID) + 1);
        zdo.Set(ZDOVars.s_emote, "bow");
        zdo.Set(ZDOVars.s_emoteOneshot, true);
        Run("frames 1");
        Assert.Equal("emote_bow", Anim.TriggerLog.Last());
    }

    [Fact]
    public void AHelperSitsOneAndAHalfSecondsAfterItsLeaderAndGetsUpWithIt()
    {
        // One second after the player sits the helper still stands; at two seconds, past 1.5, it
        // sits and the animator's sit bool agrees.
        Run(With(Summon, new[] { "sit", "wait 1" }));
        Assert.False(Sits);
        Run("wait 1");
        Assert.True(Sits);
        Assert.True(Anim.GetBool("emote_sit"));
        // The player standing up ends the helper's sit within half a second.
        Run("sit", "wait 0.5");
        Assert.False(Sits);
        Assert.False(Anim.GetBool("emote_sit"));
    }

    [Fact]
    public void AWaitingHelperWarmsAtABurningFireByNightRainOrCold()
    {
        Run(With(new[] { "time night" }, Summon));
        // A fire six metres ahead is within reach of the waiting helper; within eight seconds of
        // night it sits there Resting and says the fire line.
        string seen = Run(With(new[] { "spawn fire_pit 0 6" }, Wait, new[] { "wait 8" }));
        Assert.True(Sits);
        Assert.Equal(Status.Resting, Ulf.GetStatus());
        Assert.True(Said(seen, "fire"));
        Run("time day", "wait 4");
        Assert.False(Sits);
        // By day, rain and cold each bring the sitting back, and clear weather ends it.
        foreach (string weather in new[] { "rain", "cold" })
        {
            Run("weather " + weather, "wait 8");
            Assert.True(Sits);
            Run("weather clear", "wait 4");
            Assert.False(Sits);
        }
        // A fire gone out is no fire.
        Fireplace fire = UnityEngine.Object.FindObjectsOfType<Fireplace>()[0];
        // Fuel set to zero on the fire's ZDO.
        fire.GetComponent<ZNetView>().GetZDO().Set("fuel".GetStableHashCode(), 0f);
        Run("weather rain", "wait 8");
        Assert.False(Sits);
    }

    [Fact]
    public void AFireBeyondEightMetresOfTheAnchorIsNotSought()
    {
        Run(With(new[] { "time night" }, Summon));
        // The helper waits about two metres ahead, so a fire at 11 is about nine metres from the
        // anchor: no sitting, and it stays within two metres of the anchor.
        Run(With(new[] { "spawn fire_pit 0 11" }, Wait, new[] { "wait 10" }));
        Assert.False(Sits);
        Assert.True(Vector3.Distance(Ulf.transform.position, Ulf.GetAnchor()) < 2f);
    }

    [Fact]
    public void WithLivelyOffNoGlancingEmotesSittingOrWarming()
    {
        // Lively is off before the summon: sitting with the player, a night fire and two minutes
        // of waiting bring no sit, no trigger but emote_stop, and no glance within 30 degrees.
        Run(With(new[] { "set Life.Lively false", "time night" }, Summon, new[] { "sit", "wait 3" }));
        Assert.False(Sits);
        Run(With(new[] { "sit", "spawn fire_pit 0 6" }, Wait, new[] { "wait 120" }));
        Assert.False(Sits);
        Assert.DoesNotContain(Anim.TriggerLog, t => t != "emote_stop");
        Assert.True(Glance > 30f);
    }
}
