// Stand-in for the game's ZNetPeer: another process in the session, as its hello described it.
public class ZNetPeer
{
    public long m_uid;
    public string m_playerName;
    // The server's mirror ZDO of that peer's character (ZDOVars.s_playerID on it gives the player id).
    public ZDOID m_characterID;
}
