// Stand-in for the game's ZDOID: a networked object's id, the creating peer's uid plus a per-peer counter.
using System;

public struct ZDOID : IEquatable<ZDOID>, IComparable<ZDOID>
{
    private readonly long m_userID;
    private readonly uint m_id;

    public ZDOID(long userID, uint id)
    {
        m_userID = userID;
        m_id = id;
    }

    public static ZDOID None => default;
    public long UserID => m_userID;
    public uint ID => m_id;

    public bool IsNone() => m_userID == 0 && m_id == 0;

    public int CompareTo(ZDOID other) => m_userID != other.m_userID ? m_userID.CompareTo(other.m_userID) : m_id.CompareTo(other.m_id);
    public bool Equals(ZDOID other) => m_userID == other.m_userID && m_id == other.m_id;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => m_userID.GetHashCode() ^ (int)m_id * 397;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => m_userID + ":" + m_id;
}
