// Stand-in for the game's GameCamera: a camera at the local player's head, looking where the player looks; the scroll zooms.
using UnityEngine;

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    // How far out the view is zoomed; each step of the wheel moves it by m_zoomSens. Only the picture would change.
    public float m_distance = 4f, m_minDistance = 1f, m_maxDistance = 8f, m_zoomSens = 1f;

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
        m_distance = Mathf.Clamp(m_distance - ZInput.GetMouseScrollWheel() * m_zoomSens, m_minDistance, m_maxDistance);
        transform.position = player.GetHeadPoint();
        Vector3 look = player.GetLookDir();
        if (look.sqrMagnitude > 0f) transform.rotation = Quaternion.LookRotation(look);
    }
}
