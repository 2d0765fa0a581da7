// Stand-in for the game's Pickable: a bush, mushroom or loose stone picked by hand, maybe regrowing.
using UnityEngine;

public class Pickable : MonoBehaviour, Hoverable, Interactable
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    // 0 means it never grows back and goes away once picked.
    public float m_respawnTimeMinutes;
    public string m_overrideName = "";
    // Shown while there is something to pick (the berries on a bush).
    public GameObject m_hideWhenPicked;
    public EffectList m_pickEffect = new EffectList();

    private static readonly int s_picked = "picked".GetStableHashCode();
    private static readonly int s_pickedTime = "picked_time".GetStableHashCode();

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        UpdateVisual();
    }

    private void Update()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner() || m_respawnTimeMinutes <= 0f) return;
        ZDO zdo = m_nview.GetZDO();
        if (zdo.GetBool(s_picked) && Time.time - zdo.GetFloat(s_pickedTime, 0f) >= m_respawnTimeMinutes * 60f)
        {
            zdo.Set(s_picked, false);
            UpdateVisual();
        }
    }

    private void UpdateVisual()
    {
        if (m_hideWhenPicked && m_nview && m_nview.IsValid()) m_hideWhenPicked.SetActive(!m_nview.GetZDO().GetBool(s_picked));
    }

    public bool CanBePicked() => m_nview && m_nview.IsValid() && !m_nview.GetZDO().GetBool(s_picked);

    public string GetHoverName()
    {
        if (m_overrideName.Length > 0 || !m_itemPrefab) return m_overrideName;
        return m_itemPrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
    }

    public string GetHoverText()
    {
        if (!CanBePicked()) return "";
        return Localization.instance.Localize(GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup");
    }

    // The picker gets the items in their inventory; what does not fit lands on the ground.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !CanBePicked() || !m_itemPrefab) return false;
        m_pickEffect.Create(transform.position, Quaternion.identity, null);
        Inventory inv = user ? user.GetInventory() : null;
        if (inv == null || !inv.AddItem(m_itemPrefab, m_amount))
        {
            ItemDrop prefab = m_itemPrefab.GetComponent<ItemDrop>();
            ItemDrop.DropItem(prefab.m_itemData, m_amount, transform.position + Vector3.up * 0.5f, Quaternion.identity);
        }
        if (m_respawnTimeMinutes <= 0f)
        {
            m_nview.Destroy();
            return true;
        }
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(s_picked, true);
        zdo.Set(s_pickedTime, Time.time);
        UpdateVisual();
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
