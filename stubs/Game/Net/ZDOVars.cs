// Stand-in for the game's ZDOVars: the ZDO keys the game's own objects use, as stable name hashes.
public static class ZDOVars
{
    /// <summary>
    /// Only these keys exist here; the game's own class holds many more.
    /// </summary>
    public static readonly int s_beardItem = "beardItem".GetStableHashCode();
    public static readonly int s_emote = "emote".GetStableHashCode();
    public static readonly int s_emoteID = "emoteID".GetStableHashCode();
    public static readonly int s_emoteOneshot = "emoteOneshot".GetStableHashCode();
    public static readonly int s_hairColor = "hairColor".GetStableHashCode();
    public static readonly int s_hairItem = "hairItem".GetStableHashCode();
    public static readonly int s_inUse = "inUse".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_modelIndex = "modelIndex".GetStableHashCode();
    public static readonly int s_noBeard = "noBeard".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_skinColor = "skinColor".GetStableHashCode();
    public static readonly int s_state = "state".GetStableHashCode();
    public static readonly int s_weaponLoaded = "weaponLoaded".GetStableHashCode();
}
