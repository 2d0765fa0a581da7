// Stand-in for the game's Chair: a seat (on land or a ship's bench) a player sits down on.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Chair : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "$piece_chair";
    public Transform m_attachPoint;
    public string m_attachAnimation = "attach_chair";
    // Where the player stands up to, in the seat's own space.
    public Vector3 m_detachOffset = new Vector3(0f, 0.5f, 1f);
    public bool m_inShip;
    public float m_useDistance = 2f;

    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use");
    public string GetHoverName() => m_name;

    [MethodImpl(MethodImplOptions.NoInlining)]    // Harmony patches it; an inlined copy would skip the patch
    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        Player player = human as Player;
        if (hold || !player || player.IsDead() || !m_attachPoint) return false;
        if (Vector3.Distance(player.transform.position, m_attachPoint.position) > m_useDistance + 1f || player.IsEncumbered()) return false;
        player.AttachStart(m_attachPoint, null, false, false, m_inShip, m_attachAnimation, m_detachOffset);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
