using System;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace Mivovia.Tests;

public class FollowTests : Play
{
    private static Player Me => Player.m_localPlayer;
    private static MivoviaNpc H(int i) => MivoviaNpc.All[i];
    private static float XZ(Component c, Vector3 p) => Utils.DistanceXZ(c.transform.position, p);
    private static Vector3 At(float x, float z) => new Vector3(x, 32f, z);

    // n helpers summoned in a row ahead of the player, which faces along +x.
    private void Summon(int n)
    {
        Vector3 p = Me.transform.position;
        Run("give Mivovia_Horn " + n, $"look {p.x + 10f} {p.y + 1.6f} {p.z}", "wait 0.5");
        for (int i = 0; i < n; i++) Run("use Mivovia_Horn");
        Run("wait 2");
    }

    // The helper at its place: a look and the menu's "Wait".
    private void WaitHere(int i)
    {
        Vector3 p = H(i).transform.position;
        Run($"look {p.x} {p.y + 1f} {p.z}", "interact", "wait 0.3", "key 2", "wait 0.5");
        Assert.Equal(Mode.Wait, H(i).GetMode());
    }

    // Slots of three at spacing 3 in the leader's frame (x right, z ahead), in slot order.
    [Theory]
    [InlineData("Arc", -2.77f, -2.77f, 0f, -3.92f, 2.77f, -2.77f)]
    [InlineData("Wedge", -2.16f, -2.16f, 2.16f, -2.16f, 0f, -3.46f)]
    [InlineData("Ring", 2.6f, 1.5f, 0f, -3f, -2.6f, 1.5f)]
    [InlineData("Column", 0f, -3f, 0f, -6f, 0f, -9f)]
    public void FollowersKeepTheirSlotsAndTurnWithThePlayer(string shape, params float[] slots)
    {
        Summon(3);
        Run("set Formation.Shape " + shape, "walk 30 0", "wait 3");
        InSlots(shape, slots, Vector3.right);
        // Turning south: rigid shapes turn about the player, a column bends round the corner of the trail.
        Run("walk 30 -5", "wait 3");
        InSlots(shape, slots, Vector3.back);
    }

    private static void InSlots(string shape, float[] slots, Vector3 ahead)
    {
        Vector3 p = Me.transform.position;
        ZDO zdo = Me.GetComponent<ZNetView>().GetZDO();
        string[] order = zdo.GetString("mivovia_form_order".GetStableHashCode()).Split(';', StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal((int)Enum.Parse<FormationShape>(shape), zdo.GetInt("mivovia_form_shape".GetStableHashCode()));
        Assert.Equal(3f, zdo.GetFloat("mivovia_form_spacing".GetStableHashCode()));
        Assert.InRange(Mathf.DeltaAngle(zdo.GetFloat("mivovia_form_heading".GetStableHashCode()), Quaternion.LookRotation(ahead).eulerAngles.y), -5f, 5f);
        for (int j = 0; j < 3; j++)
        {
            Vector3 slot = p + Quaternion.LookRotation(ahead) * new Vector3(slots[2 * j], 0f, slots[2 * j + 1]);
            // A column keeps to the trail: one 3 m back on the way south, the others round the corner on the way east.
            if (shape == "Column" && ahead == Vector3.back) slot = j == 0 ? p + Vector3.forward * 3f : At(29.7f - 3f * (j + 1) - p.z, 0f);
            // Settled there once the player stopped.
            MivoviaNpc there = MivoviaNpc.All.Single(h => XZ(h, slot) < 1f && h.GetVelocity().magnitude < 0.1f);
            // The player's ZDO names the helper of each slot, so another game places the same one there.
            ZDOID id = there.GetZDOID();
            Assert.Equal($"{id.UserID}:{id.ID}", order[j]);
        }
    }

    [Fact]
    public void FreeFollowersStandNearThePlayerSpreadApart()
    {
        Summon(3);
        Run("set Formation.Shape Free", "walk 30 0", "wait 3", "walk 30 -20", "wait 3");
        // Nearer than 0.6 spacing pushes a helper off, and it settles within spacing + 0.5.
        for (int i = 0; i < 3; i++)
        {
            Assert.InRange(XZ(H(i), Me.transform.position), 1.75f, 3.6f);
            Assert.True(XZ(H(i), H((i + 1) % 3).transform.position) > 2f);
        }
    }

    [Theory]
    [InlineData(20, true)]
    [InlineData(50, false)]
    public void AFollowerFartherThanTheLimitIsPutNextToThePlayer(int limit, bool put)
    {
        Summon(1);
        Run("set Formation.Shape Free", "set Work.FollowTeleportDistance " + limit, "warp 40 0", "wait 0.2");
        Assert.Equal(put, XZ(H(0), Me.transform.position) < 2f);
    }

    // A floor and another 13 m above it; the player goes up, where the follower cannot.
    [Theory]
    [InlineData(3001f, true)]
    [InlineData(40f, false)]
    public void IndoorsAFollowerKeptApartIsBroughtBack(float floor, bool brought)
    {
        Run($"spawn piece_workbench 0 0 {floor} 12", $"spawn piece_workbench 0 0 {floor + 13f} 12", $"warp 5 0 {floor + 1.5f}");
        Summon(1);
        Run("set Formation.Shape Free", "set Work.FollowTeleportDistance 50", $"warp 5 0 {floor + 14.5f}", "wait 7");
        Assert.True(H(0).transform.position.y < floor + 2f);
        Run("wait 2.5");
        Assert.Equal(brought, H(0).transform.position.y > floor + 13.5f);
    }

    [Theory]
    [InlineData(32.5f, true)]
    [InlineData(33.5f, false)]
    public void AFollowerHopsUpAfterThePlayerOnALedge(float ledge, bool up)
    {
        for (int z = -1; z <= 1; z++) Run($"spawn piece_workbench 0 {z} {ledge} 6");
        Run("set Formation.Shape Free", "warp -8 0");
        Summon(1);
        Run($"warp 2 0 {ledge + 1.5f}", "wait 4");
        Assert.Equal(up, H(0).transform.position.y > 33f);
    }

    [Fact]
    public void AWaitingHelperGoesBackToItsPlaceUnlessThePlayerStandsOnIt()
    {
        Summon(1);
        WaitHere(0);
        Vector3 anchor = H(0).GetAnchor();
        // Walking onto its place: it steps aside and stays off while the player stands there.
        Run("set Life.PassThrough false", $"walk {anchor.x} {anchor.z}", "wait 3");
        Assert.InRange(XZ(H(0), anchor), 1.5f, 3.5f);
        Run("walk 10 0", "wait 3");
        Assert.InRange(XZ(H(0), anchor), 0f, 1.5f);
    }

    [Fact]
    public void APortalTakesTheFollowersWithinFortyMetres()
    {
        Summon(1);
        WaitHere(0);
        Run("walk -5 0");
        Summon(1);
        Vector3 waiting = H(0).transform.position;
        Run("portal 60 60");
        Assert.InRange(XZ(H(1), Me.transform.position), 0.5f, 2f);
        Assert.True(Vector3.Dot(H(1).transform.position - Me.transform.position, Me.transform.forward) < 0f);
        Assert.Equal(waiting, H(0).transform.position);
        Run("set Work.FollowTeleportDistance 200", "warp 15 60", "portal 15 100");
        Assert.True(XZ(H(1), Me.transform.position) > 30f);
    }

    [Fact]
    public void AFollowerInThePlayersWayStepsAside()
    {
        Summon(1);
        float start = Time.time;
        Run("set Formation.Shape Free", "set Life.PassThrough false", "walk 8 0");
        Assert.True(Time.time - start < 2.5f);
    }

    // A dead end between two walls with a ward at its end: nowhere to step aside.
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void PressingOnAHelperThatCannotStepAsideLetsThePlayerThrough(bool on)
    {
        Run("set Life.PassThrough " + on, "spawn woodwall 10 0.7 32 6", "spawn woodwall 10 -0.7 32 6", "spawn guard_stone 16.2 0", "warp 13 0");
        Summon(1);
        WaitHere(0);
        Run("walk 11 0");
        float start = Time.time;
        Run("walk 16 0");
        Collider me = Me.GetCollider(), it = H(0).GetCollider();
        Assert.Equal(on, Physics.GetIgnoreCollision(me, it));
        Assert.Equal(on, Time.time - start < 3f);
        Run("walk 10 0");
        Assert.False(Physics.GetIgnoreCollision(me, it));
    }
}
