using System.Linq;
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
        Run("give Mivovia_Horn " + n, "look 10 33 0", "wait 0.5");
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
        string[] order = zdo.GetString("mivovia_form_order".GetStableHashCode()).Split(';', System.StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal((int)System.Enum.Parse<FormationShape>(shape), zdo.GetInt("mivovia_form_shape".GetStableHashCode()));
        Assert.Equal(3f, zdo.GetFloat("mivovia_form_spacing".GetStableHashCode()));
        Assert.InRange(Mathf.DeltaAngle(zdo.GetFloat("mivovia_form_heading".GetStableHashCode()), Quaternion.LookRotation(ahead).eulerAngles.y), -5f, 5f);
        for (int j = 0; j < 3; j++)
        {
            Vector3 slot = p + Quaternion.LookRotation(ahead) * new Vector3(slots[2 * j], 0f, slots[2 * j + 1]);
            // Three metres back along the trail: past the corner it runs west.
            if (shape == "Column" && ahead == Vector3.back) slot = j == 0 ? p + Vector3.forward * 3f : At(29.7f - 3f * (j + 1) - p.z, 0f);
            MivoviaNpc there = MivoviaNpc.All.Single(h => XZ(h, slot) < 1f);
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
        for (int i = 0; i < 3; i++)
        {
            Assert.InRange(XZ(H(i), Me.transform.position), 1.75f, 3.6f);
            Assert.True(XZ(H(i), H((i + 1) % 3).transform.position) > 2f);
        }
    }
}
