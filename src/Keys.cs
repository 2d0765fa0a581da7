/*
 * Integer keys for a helper's fields on a ZDO, each a stable hash of a fixed string, so every peer
 * computes the same key.
 */
namespace Mivovia;

internal static class Keys
{
    /// <summary>
    /// Changing any of these strings moves its value to a new key and leaves data saved under the
    /// old key unread.
    /// </summary>
    public static readonly int OwnerId = "mivovia_owner".GetStableHashCode();
    public static readonly int OwnerName = "mivovia_owner_name".GetStableHashCode();
    public static readonly int Name = "mivovia_name".GetStableHashCode();
    public static readonly int Mode = "mivovia_mode".GetStableHashCode();
    public static readonly int Anchor = "mivovia_anchor".GetStableHashCode();
    public static readonly int FollowId = "mivovia_follow".GetStableHashCode();
    public static readonly int Immortal = "mivovia_immortal".GetStableHashCode();
    public static readonly int Status = "mivovia_status".GetStableHashCode();
    public static readonly int Filter = "mivovia_filter".GetStableHashCode();
    public static readonly int Passive = "mivovia_passive".GetStableHashCode();
}
