// Stand-in for the game's Hud: holds the radial menu with its own top wheel, and the build-piece panel's state.
using UnityEngine;
using Valheim.UI;

public class Hud : MonoBehaviour
{
    public static Hud instance;

    public RadialBase m_radialMenu;
    public OpenRadialConfig m_config;
    // Host: the build-piece selection panel is open.
    public bool m_pieceSelectionVisible;

    private void Awake()
    {
        instance = this;
        // The radial data is an asset, so one serves every world.
        if (!RadialData.SO) RadialData.Init(RadialDataSO.Create());
        GameObject radial = new GameObject("RadialMenu");
        radial.transform.SetParent(transform, false);
        m_radialMenu = radial.AddComponent<RadialBase>();
        m_config = ScriptableObject.CreateInstance<OpenRadialConfig>();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool InRadial() => instance && instance.m_radialMenu.IsOpen;

    public static bool IsPieceSelectionVisible() => instance && instance.m_pieceSelectionVisible;

    // Host: builds the in-world screens and the camera, as a world's scene holds them; they go with the world.
    public static void CreateScreens()
    {
        GameObject gui = new GameObject("GUI");
        gui.AddComponent<Hud>();
        gui.AddComponent<MessageHud>();
        gui.AddComponent<Chat>();
        gui.AddComponent<TextInput>();
        gui.AddComponent<InventoryGui>();
        gui.AddComponent<Minimap>();
        gui.AddComponent<Menu>();
        gui.AddComponent<Console>();
        new GameObject("GameCamera").AddComponent<GameCamera>();
    }
}
