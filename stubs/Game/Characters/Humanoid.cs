// Stand-in for the game's Humanoid: a character with an inventory, worn gear and weapon attacks.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Humanoid : Character
{
    private static readonly int s_defaultItemsGiven = "defaultItemsGiven".GetStableHashCode();

    // What a fresh one of these is handed (once, by its owner).
    public GameObject[] m_defaultItems = Array.Empty<GameObject>();
    public GameObject[] m_randomWeapon = Array.Empty<GameObject>();
    public GameObject[] m_randomArmor = Array.Empty<GameObject>();
    public GameObject[] m_randomShield = Array.Empty<GameObject>();
    public ItemSet[] m_randomSets = Array.Empty<ItemSet>();
    public RandomItem[] m_randomItems = Array.Empty<RandomItem>();
    // Bare hands, when nothing is held.
    public ItemDrop m_unarmedWeapon;
    public int m_inventoryWidth = 8;
    public int m_inventoryHeight = 4;

    protected Inventory m_inventory;
    protected VisEquipment m_visEquipment;

    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_leftItem;
    protected ItemDrop.ItemData m_chestItem;
    protected ItemDrop.ItemData m_legItem;
    protected ItemDrop.ItemData m_helmetItem;
    protected ItemDrop.ItemData m_shoulderItem;
    protected ItemDrop.ItemData m_utilityItem;
    protected ItemDrop.ItemData m_trinketItem;
    protected ItemDrop.ItemData m_ammoItem;

    // Seconds a bow has been held drawn; 0 when not drawing.
    protected float m_attackDrawTime;
    protected Attack m_currentAttack;

    protected override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
        m_inventory = new Inventory("Inventory", m_inventoryWidth, m_inventoryHeight);
    }

    protected override void Start()
    {
        base.Start();
        if (m_nview.IsValid() && m_nview.IsOwner() && !m_nview.GetZDO().GetBool(s_defaultItemsGiven))
        {
            m_nview.GetZDO().Set(s_defaultItemsGiven, true);
            GiveDefaultItems();
        }
        SetupVisEquipment(m_visEquipment, false);
    }

    private void GiveDefaultItems()
    {
        foreach (GameObject prefab in m_defaultItems) GiveItem(prefab);
        GiveItem(Pick(m_randomWeapon));
        GiveItem(Pick(m_randomArmor));
        GiveItem(Pick(m_randomShield));
        if (m_randomSets.Length > 0)
        {
            foreach (GameObject prefab in m_randomSets[UnityEngine.Random.Range(0, m_randomSets.Length)].m_items) GiveItem(prefab);
        }
        foreach (RandomItem random in m_randomItems)
        {
            if (UnityEngine.Random.value <= random.m_chance) GiveItem(random.m_prefab);
        }
    }

    private static GameObject Pick(GameObject[] prefabs) => prefabs.Length > 0 ? prefabs[UnityEngine.Random.Range(0, prefabs.Length)] : null;

    private void GiveItem(GameObject prefab)
    {
        ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (!drop) return;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_durability = item.GetMaxDurability();
        if (m_inventory.AddItem(item) && item.IsEquipable()) EquipItem(item, false);
    }

    public Inventory GetInventory() => m_inventory;

    // The attack runs on even while attached: a helper on a ship's bench still shoots.
    public override void CustomFixedUpdate(float dt)
    {
        if (m_nview.IsOwner() && m_currentAttack != null && !m_currentAttack.Update(dt)) m_currentAttack = null;
        base.CustomFixedUpdate(dt);
    }

    public bool InAttack() => m_currentAttack != null;
    public ItemDrop.ItemData GetAmmoItem() => m_ammoItem;

    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null && m_rightItem.IsWeapon()) return m_rightItem;
        if (m_leftItem != null && m_leftItem.IsWeapon()) return m_leftItem;
        return m_unarmedWeapon ? m_unarmedWeapon.m_itemData : null;
    }

    public float GetAttackDrawPercentage()
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || !weapon.m_shared.m_attack.m_bowDraw || m_attackDrawTime <= 0f) return 0f;
        // Practice draws faster.
        float duration = Mathf.Lerp(weapon.m_shared.m_attack.m_drawDurationMin, weapon.m_shared.m_attack.m_drawDurationMin * 0.5f, GetSkillFactor(weapon.m_shared.m_skillType));
        return duration > 0f ? Mathf.Clamp01(m_attackDrawTime / duration) : 1f;
    }

    // Each attack works on its own copy of the weapon's attack, so two swings never share state.
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || InAttack() || IsDead() || !CanMove()) return false;
        Attack template = secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        if (template == null || template.m_requiresReload && !IsWeaponLoaded()) return false;
        Attack attack = template.Clone();
        if (!attack.Start(this, weapon, GetAttackDrawPercentage())) return false;
        m_currentAttack = attack;
        if (m_zanim && attack.m_attackAnimation != "") m_zanim.SetTrigger(attack.m_attackAnimation);
        if (template.m_requiresReload) ResetLoadedWeapon();
        return true;
    }

    // Crossbows and guns shoot only when loaded; the loaded flag is in the ZDO for everyone to see.
    public virtual bool IsWeaponLoaded() => m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_weaponLoaded);

    public virtual void ResetLoadedWeapon()
    {
        if (m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_weaponLoaded, false);
    }

    public bool IsItemEquiped(ItemDrop.ItemData item)
    {
        return item != null && (item == m_rightItem || item == m_leftItem || item == m_chestItem || item == m_legItem || item == m_helmetItem
            || item == m_shoulderItem || item == m_utilityItem || item == m_trinketItem || item == m_ammoItem);
    }

    // Only what is carried can be worn. Two-handed things (and bows) free the other hand.
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        // triggerEquipEffects is never read, so no equip effect plays, unlike the game, which
        // plays the item's equip effects when the flag is true.
        if (item == null || !item.IsEquipable() || !m_inventory.ContainsItem(item)) return false;
        if (IsItemEquiped(item)) return true;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Tool:
            case ItemDrop.ItemData.ItemType.Torch:
                if (IsTwoHanded(m_leftItem)) UnequipItem(m_leftItem, false);
                Swap(ref m_rightItem, item);
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                UnequipItem(m_leftItem, false);
                Swap(ref m_rightItem, item);
                break;
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                UnequipItem(m_rightItem, false);
                Swap(ref m_leftItem, item);
                break;
            case ItemDrop.ItemData.ItemType.Shield:
                if (IsTwoHanded(m_rightItem)) UnequipItem(m_rightItem, false);
                Swap(ref m_leftItem, item);
                break;
            case ItemDrop.ItemData.ItemType.Chest: Swap(ref m_chestItem, item); break;
            case ItemDrop.ItemData.ItemType.Legs: Swap(ref m_legItem, item); break;
            case ItemDrop.ItemData.ItemType.Helmet: Swap(ref m_helmetItem, item); break;
            case ItemDrop.ItemData.ItemType.Shoulder: Swap(ref m_shoulderItem, item); break;
            case ItemDrop.ItemData.ItemType.Utility: Swap(ref m_utilityItem, item); break;
            case ItemDrop.ItemData.ItemType.Trinket: Swap(ref m_trinketItem, item); break;
            case ItemDrop.ItemData.ItemType.Ammo: Swap(ref m_ammoItem, item); break;
            default: return false;
        }
        SetupVisEquipment(m_visEquipment, false);
        return true;
    }

    private static bool IsTwoHanded(ItemDrop.ItemData item)
    {
        return item != null && (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon
            || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow);
    }

    private static void Swap(ref ItemDrop.ItemData slot, ItemDrop.ItemData item)
    {
        if (slot != null) slot.m_equipped = false;
        slot = item;
        item.m_equipped = true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        // triggerEquipEffects is ignored here too, while the game plays unequip effects when it is
        // set.
        if (item == null) return;
        if (item == m_rightItem) m_rightItem = null;
        if (item == m_leftItem) m_leftItem = null;
        if (item == m_chestItem) m_chestItem = null;
        if (item == m_legItem) m_legItem = null;
        if (item == m_helmetItem) m_helmetItem = null;
        if (item == m_shoulderItem) m_shoulderItem = null;
        if (item == m_utilityItem) m_utilityItem = null;
        if (item == m_trinketItem) m_trinketItem = null;
        if (item == m_ammoItem) m_ammoItem = null;
        item.m_equipped = false;
        SetupVisEquipment(m_visEquipment, false);
    }

    // Using an item from a bag: gear is put on or taken off, food and potions are used up.
    [MethodImpl(MethodImplOptions.NoInlining)]    // Harmony patches it; an inlined copy would skip the patch
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui = false)
    {
        if (inventory == null) inventory = m_inventory;
        if (item == null || !inventory.ContainsItem(item)) return;
        // A consumable is only removed and the eat animation triggered. The game also applies its
        // food or status effect and can refuse it.
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
        {
            inventory.RemoveItem(item, 1);
            if (m_zanim) m_zanim.SetTrigger("eat");
            return;
        }
        if (inventory != m_inventory || !item.IsEquipable()) return;
        if (IsItemEquiped(item)) UnequipItem(item);
        else EquipItem(item);
    }

    // Picks an item up off the ground into the inventory; the world copy goes.
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        ItemDrop drop = go ? go.GetComponent<ItemDrop>() : null;
        if (!drop || IsDead()) return false;
        ZNetView view = go.GetComponent<ZNetView>();
        if (!view || !view.IsValid()) return false;
        drop.RequestOwn();
        ItemDrop.ItemData item = drop.m_itemData;
        if (!m_inventory.CanAddItem(item)) return false;
        item.m_equipped = false;
        if (!m_inventory.AddItem(item)) return false;
        view.Destroy();
        if (autoequip && item.IsEquipable() && m_inventory.ContainsItem(item) && FreeSlotFor(item)) EquipItem(item, false);
        return true;
    }

    private bool FreeSlotFor(ItemDrop.ItemData item)
    {
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.Tool:
            case ItemDrop.ItemData.ItemType.Torch:
                return m_rightItem == null && m_leftItem == null;
            case ItemDrop.ItemData.ItemType.Ammo:
                return m_ammoItem == null;
            default:
                return false;
        }
    }

    // Faces what it works on and plays the reach-out.
    public void DoInteractAnimation(GameObject target)
    {
        Vector3 dir = target.transform.position - transform.position;
        dir.y = 0f;
        SetLookDir(dir);
        if (m_zanim) m_zanim.SetTrigger("interact");
    }

    public override float GetBodyArmor()
    {
        float armor = 0f;
        if (m_chestItem != null) armor += m_chestItem.GetArmor();
        if (m_legItem != null) armor += m_legItem.GetArmor();
        if (m_helmetItem != null) armor += m_helmetItem.GetArmor();
        if (m_shoulderItem != null) armor += m_shoulderItem.GetArmor();
        m_seman.ApplyArmorMods(ref armor);
        return armor;
    }

    protected override void ApplyArmorDamageMods(ref HitData.DamageModifiers mods)
    {
        if (m_chestItem != null) mods.Apply(m_chestItem.m_shared.m_damageModifiers);
        if (m_legItem != null) mods.Apply(m_legItem.m_shared.m_damageModifiers);
        if (m_helmetItem != null) mods.Apply(m_helmetItem.m_shared.m_damageModifiers);
        if (m_shoulderItem != null) mods.Apply(m_shoulderItem.m_shared.m_damageModifiers);
    }

    protected virtual void SetupVisEquipment(VisEquipment visEq, bool isRagdoll)
    {
        if (!visEq) return;
        visEq.SetRightItem(PrefabName(m_rightItem));
        visEq.SetLeftItem(PrefabName(m_leftItem));
        visEq.SetChestItem(PrefabName(m_chestItem));
        visEq.SetLegItem(PrefabName(m_legItem));
        visEq.SetHelmetItem(PrefabName(m_helmetItem));
        visEq.SetShoulderItem(PrefabName(m_shoulderItem));
        visEq.SetUtilityItem(PrefabName(m_utilityItem));
    }

    private static string PrefabName(ItemDrop.ItemData item) => item != null && item.m_dropPrefab ? item.m_dropPrefab.name : "";

    // Ends the networked emote; each change bumps the emote id so everyone notices.
    protected virtual void StopEmote()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        if (zdo.GetString(ZDOVars.s_emote) == "") return;
        zdo.Set(ZDOVars.s_emoteID, zdo.GetInt(ZDOVars.s_emoteID) + 1);
        zdo.Set(ZDOVars.s_emote, "");
    }

    [Serializable]
    public class ItemSet
    {
        public string m_name = "";
        public GameObject[] m_items = Array.Empty<GameObject>();
    }

    [Serializable]
    public class RandomItem
    {
        public GameObject m_prefab;
        public float m_chance = 0.5f;
    }
}
