// Stand-in for the game's PrivateArea: a ward that keeps others out of chests and doors around it.
using System.Collections.Generic;
using UnityEngine;

public class PrivateArea : MonoBehaviour
{
    public string m_name = "$piece_guardstone";
    public float m_radius = 32f;
    public bool m_enabledByDefault = true;
    public EffectList m_flashEffect = new EffectList();

    private static readonly int s_enabled = "enabled".GetStableHashCode();
    private static readonly List<PrivateArea> s_allAreas = new List<PrivateArea>();

    private ZNetView m_nview;
    private Piece m_piece;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        s_allAreas.Add(this);
    }

    private void OnDestroy()
    {
        s_allAreas.Remove(this);
    }

    public bool IsEnabled() => m_nview.IsValid() && m_nview.GetZDO().GetBool(s_enabled, m_enabledByDefault);

    public void SetEnabled(bool enabled)
    {
        if (m_nview.IsValid()) m_nview.GetZDO().Set(s_enabled, enabled);
    }

    private bool IsInside(Vector3 point, float radius)
    {
        return Utils.DistanceXZ(transform.position, point) < m_radius + radius;
    }

    // False when an area of another player covers the point (a disabled ward counts only for
    // wardCheck); flash shows the ward that refused.
    public static bool CheckAccess(Vector3 point, float radius, bool flash, bool wardCheck)
    {
        long me = Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID() : 0L;
        bool access = true;
        foreach (PrivateArea area in s_allAreas)
        {
            if (!area.IsInside(point, radius) || (!wardCheck && !area.IsEnabled())) continue;
            long owner = area.m_piece ? area.m_piece.GetCreator() : 0L;
            if (owner == me) continue;
            access = false;
            if (flash) area.m_flashEffect.Create(area.transform.position, Quaternion.identity, null);
        }
        return access;
    }
}
