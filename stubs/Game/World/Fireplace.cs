// Stand-in for the game's Fireplace: a fire that burns while it has fuel (kept in its ZDO).
using UnityEngine;

public class Fireplace : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "$piece_fire";
    public float m_startFuel = 3f;
    public float m_maxFuel = 10f;
    public float m_secPerFuel = 3000f;
    public bool m_infiniteFuel;
    public ItemDrop m_fuelItem;
    // Shown while burning (the flames).
    public GameObject m_enabledObject;
    public EffectList m_fuelAddedEffects = new EffectList();

    private static readonly int s_fuel = "fuel".GetStableHashCode();

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_nview.IsValid()) return;
        if (m_nview.IsOwner() && m_nview.GetZDO().GetFloat(s_fuel, -1f) < 0f) m_nview.GetZDO().Set(s_fuel, m_startFuel);
        UpdateVisual();
    }

    private void Update()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner() || m_infiniteFuel) return;
        float fuel = GetFuel();
        if (fuel <= 0f) return;
        // The stub burns fuel each frame from frame time, while the game's Fireplace works out the
        // burned fuel from the time elapsed since a last time saved in its ZDO.
        m_nview.GetZDO().Set(s_fuel, Mathf.Max(0f, fuel - Time.deltaTime / m_secPerFuel));
        UpdateVisual();
    }

    private void UpdateVisual()
    {
        if (m_enabledObject && m_enabledObject.activeSelf != IsBurning()) m_enabledObject.SetActive(IsBurning());
    }

    public float GetFuel() => m_nview.IsValid() ? m_nview.GetZDO().GetFloat(s_fuel, 0f) : 0f;
    public bool IsBurning() => m_infiniteFuel || GetFuel() > 0f;

    public string GetHoverText()
    {
        string text = m_name + " ( $piece_fire_fuel " + Mathf.CeilToInt(GetFuel()) + "/" + (int)m_maxFuel + " )";
        if (m_fuelItem) text += "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use " + m_fuelItem.m_itemData.m_shared.m_name;
        return Localization.instance.Localize(text);
    }

    public string GetHoverName() => m_name;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !m_fuelItem) return false;
        return UseItem(user, user.GetInventory().GetItem(m_fuelItem.m_itemData.m_shared.m_name));
    }

    // One unit of the fuel item feeds the fire, up to its capacity.
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (m_infiniteFuel || item == null || !m_fuelItem || item.m_shared.m_name != m_fuelItem.m_itemData.m_shared.m_name) return false;
        if (GetFuel() > m_maxFuel - 1f)
        {
            if (user is Player full) full.Message(MessageHud.MessageType.Center, "$msg_cantaddmore");
            return true;
        }
        user.GetInventory().RemoveItem(item, 1);
        // The stub writes the fuel straight into the ZDO from whichever process calls this, while
        // the game's Fireplace sends an add-fuel RPC to the object's owner.
        m_nview.GetZDO().Set(s_fuel, GetFuel() + 1f);
        m_fuelAddedEffects.Create(transform.position, transform.rotation, null);
        UpdateVisual();
        return true;
    }
}
