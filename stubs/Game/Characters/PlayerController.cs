// Stand-in for the game's PlayerController: passes the player's input on, except for a short while
// after a menu closed so the click that closed it does not also swing a weapon.
using UnityEngine;

public class PlayerController : MonoBehaviour
{
    private static float s_takeInputDelay;

    public static void SetTakeInputDelay(float delay)
    {
        s_takeInputDelay = Mathf.Max(s_takeInputDelay, delay);
    }

    // The host asks this before handing the player's input on.
    public static bool TakeInput() => s_takeInputDelay <= 0f;

    // The game's own use of the mouse: a left click swings the local player's weapon unless a screen holds the input.
    private void Update()
    {
        Player player = GetComponent<Player>();
        if (player == Player.m_localPlayer && Input.GetMouseButtonDown(0) && TakeInput() && !StoreGui.IsVisible()) player.StartAttack(null, false);
    }

    private void FixedUpdate()
    {
        if (s_takeInputDelay > 0f) s_takeInputDelay -= Time.fixedDeltaTime;
    }
}
