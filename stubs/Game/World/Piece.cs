// Stand-in for the game's Piece: something a player builds, with the resources it costs.
using System;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public Requirement[] m_resources = Array.Empty<Requirement>();
    public CraftingStation m_craftingStation;

    private static readonly int s_creator = "creator".GetStableHashCode();

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    // The builder's player id; 0 for pieces that came with the world.
    public long GetCreator() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetLong(s_creator) : 0L;
    public bool IsPlacedByPlayer() => GetCreator() != 0L;

    public void SetCreator(long playerId)
    {
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(s_creator, playerId);
    }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        // Whether the resource comes back when the piece is torn down or destroyed.
        public bool m_recover = true;
    }
}
