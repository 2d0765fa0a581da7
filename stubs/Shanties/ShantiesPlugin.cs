// Stand-in for the shanty mod: answers "Shanty_Command" on ships by starting or fading a song kept in the ship's ZDO.
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using UnityEngine;

namespace Shanties;

[BepInPlugin(Guid, "Shanties", "1.0.0")]
public class ShantiesPlugin : BaseUnityPlugin
{
    public const string Guid = "renrivel.valheim.shanties";
    public const string CommandRpc = "Shanty_Command";
    private const float FadeSeconds = 3f;

    private static readonly int s_songKey = "shanty_song".GetStableHashCode();
    // When the current song fades out, in game-time milliseconds; 0 while it plays on.
    private static readonly int s_fadeKey = "shanty_fade".GetStableHashCode();
    private static readonly string[] s_songs = { "The Long Oar", "Salt and Tar", "Home Across the Grey Water" };
    // Ships have no registry of their own, so they are found through the ZDOs this peer knows.
    private static readonly FieldInfo s_objectsByID = typeof(ZDOMan).GetField("m_objectsByID",
        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

    private readonly HashSet<ZNetView> m_ships = new HashSet<ZNetView>();
    private int m_nextSong;

    private void Update()
    {
        if (ZDOMan.instance == null || !ZNetScene.instance)
        {
            return;
        }

        m_ships.RemoveWhere(nview => !nview);
        var zdos = (Dictionary<ZDOID, ZDO>)s_objectsByID.GetValue(ZDOMan.instance);
        foreach (ZDO zdo in zdos.Values)
        {
            ZNetView nview = ZNetScene.instance.FindInstance(zdo);
            if (!nview || !nview.GetComponent<Ship>())
            {
                continue;
            }

            if (m_ships.Add(nview))
            {
                nview.Register<int>(CommandRpc, (sender, command) => RPC_Command(nview, command));
                Logger.LogInfo("Shanties ready on " + nview.name);
            }

            long fade = zdo.GetLong(s_fadeKey, 0L);
            if (fade != 0L && Time.time * 1000f >= fade)
            {
                zdo.Set(s_songKey, "");
                zdo.Set(s_fadeKey, 0L);
            }
        }
    }

    // +1 starts the next song unless one is playing; -1 lets the playing song fade out.
    private void RPC_Command(ZNetView nview, int command)
    {
        if (!nview || !nview.IsValid())
        {
            return;
        }

        ZDO zdo = nview.GetZDO();
        bool playing = zdo.GetString(s_songKey, "").Length > 0;
        if (command > 0 && (!playing || zdo.GetLong(s_fadeKey, 0L) != 0L))
        {
            zdo.Set(s_songKey, s_songs[m_nextSong++ % s_songs.Length]);
            zdo.Set(s_fadeKey, 0L);
        }
        else if (command < 0 && playing && zdo.GetLong(s_fadeKey, 0L) == 0L)
        {
            zdo.Set(s_fadeKey, (long)((Time.time + FadeSeconds) * 1000f));
        }
    }
}
