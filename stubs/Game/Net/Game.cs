// Stand-in for the game's Game: the world session, from its start through spawning the local player to leaving the world.
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;

    private void Awake()
    {
        instance = this;
    }

    // The session begins once ZNet and the scene are awake; plug-ins register their routed RPCs in a postfix here.
    public void Start()
    {
        Debug.Log("World session started as peer " + ZNet.GetUID());
    }

    public void SpawnPlayer(Vector3 pos)
    {
        GameObject go = Instantiate(ZNetScene.instance.GetPrefab("Player"), pos, Quaternion.identity);
        Player player = go.GetComponent<Player>();
        Player.m_localPlayer = player;
        player.OnSpawned();
    }

    // Leaving the world: every scene object goes (plug-ins survive under DontDestroyOnLoad), and with them the instances,
    // so a new world can start in this process.
    public void Shutdown()
    {
        Player.m_localPlayer = null;
        Engine.Reset();
        instance = null;
    }
}
