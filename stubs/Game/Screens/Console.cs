// Stand-in for the game's Console: the command console window, open or shut.
using UnityEngine;

public class Console : MonoBehaviour
{
    public static Console instance;

    private bool m_visible;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance && instance.m_visible;

    // Host: opens or shuts the console.
    public void SetVisible(bool visible) => m_visible = visible;

    private void Update()
    {
        if (m_visible && ZInput.GetKeyDown(KeyCode.Escape)) m_visible = false;
    }
}
