// Stand-in for the game's GameCamera: a camera at the local player's head, looking where the player looks.
using UnityEngine;

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // After the frame's movement, as a camera follows what it films.
    private void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        if (!player) return;
        transform.position = player.GetHeadPoint();
        Vector3 look = player.GetLookDir();
        if (look.sqrMagnitude > 0f) transform.rotation = Quaternion.LookRotation(look);
    }
}
