// Stand-in for the game's Minimap: the map's pins and whether the large map is open; nothing is drawn.
using System.Collections.Generic;
using UnityEngine;

public class Minimap : MonoBehaviour
{
    public enum PinType
    {
        Icon0,
        Icon1,
        Icon2,
        Icon3,
        Icon4,
        Death,
        Player
    }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
        // A pin may carry its own icon instead of its type's.
        public Sprite m_icon;
    }

    public static Minimap instance;

    // Every pin on the map; the host prints them.
    public readonly List<PinData> m_pins = new List<PinData>();
    private bool m_largeMap;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsOpen() => instance && instance.m_largeMap;

    // Host: opens or shuts the large map.
    public void SetLargeMap(bool open) => m_largeMap = open;

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0)
    {
        PinData pin = new PinData { m_name = name, m_type = type, m_pos = pos, m_save = save, m_checked = isChecked, m_ownerID = ownerID };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) => m_pins.Remove(pin);

    // Removes the pin nearest to pos, when one lies within radius.
    public bool RemovePin(Vector3 pos, float radius)
    {
        PinData nearest = null;
        float best = radius;
        foreach (PinData pin in m_pins)
        {
            float d = Vector3.Distance(pin.m_pos, pos);
            if (d < best)
            {
                best = d;
                nearest = pin;
            }
        }
        return nearest != null && m_pins.Remove(nearest);
    }

    // The map key opens and shuts the large map unless a text box has the keyboard; Escape shuts it.
    private void Update()
    {
        if (ZInput.GetKeyDown(KeyCode.M) && !TextInput.IsVisible()) m_largeMap = !m_largeMap;
        else if (m_largeMap && ZInput.GetKeyDown(KeyCode.Escape)) m_largeMap = false;
    }
}
