// Stand-in for the game's ItemDrop: an item lying in the world, and the item data it carries.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    public ItemData m_itemData = new ItemData();

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        // A prefab's reference to itself comes out of Instantiate pointing at the copy, so the
        // prefab is looked up again by name.
        if (!m_itemData.m_dropPrefab || m_itemData.m_dropPrefab == gameObject)
        {
            string prefab = Utils.GetPrefabName(gameObject);
            m_itemData.m_dropPrefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            if (!m_itemData.m_dropPrefab && ZNetScene.instance) m_itemData.m_dropPrefab = ZNetScene.instance.GetPrefab(prefab);
        }
    }

    public bool CanPickup()
    {
        return m_nview && m_nview.IsValid();
    }

    // One process holds every object, so asking for ownership is granted at once.
    public void RequestOwn()
    {
        if (m_nview && m_nview.IsValid() && !m_nview.IsOwner()) m_nview.ClaimOwnership();
    }

    // Spawns a world copy of the item with the given stack; the item keeps its own data.
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item == null || !item.m_dropPrefab) return null;
        GameObject go = Instantiate(item.m_dropPrefab, position, rotation);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        // In this stub the item data lives only on the component, while the game's ItemDrop also
        // saves the stack, durability, quality and related values into the object's ZDO and loads
        // them back in Awake.
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_equipped = false;
        drop.m_itemData.m_dropPrefab = item.m_dropPrefab;
        if (amount > 0) drop.m_itemData.m_stack = amount;
        return drop;
    }

    public string GetHoverText()
    {
        string text = m_itemData.m_stack > 1 ? m_itemData.m_shared.m_name + " x" + m_itemData.m_stack : m_itemData.m_shared.m_name;
        return Localization.instance.Localize(text + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup");
    }

    public string GetHoverName()
    {
        return m_itemData.m_shared.m_name;
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        return !hold && CanPickup() && user.Pickup(gameObject, true, false);
    }

    public bool UseItem(Humanoid user, ItemData item)
    {
        return false;
    }

    [Serializable]
    public class ItemData
    {
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        // Shared data stays shared; the per-item custom data gets its own dictionary.
        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public bool IsWeapon()
        {
            switch (m_shared.m_itemType)
            {
                case ItemType.OneHandedWeapon:
                case ItemType.TwoHandedWeapon:
                case ItemType.TwoHandedWeaponLeft:
                case ItemType.Bow:
                case ItemType.Torch:
                    return true;
                default:
                    return false;
            }
        }

        public bool IsEquipable()
        {
            switch (m_shared.m_itemType)
            {
                case ItemType.Material:
                case ItemType.Consumable:
                case ItemType.Trophy:
                case ItemType.Misc:
                case ItemType.Customization:
                case ItemType.AmmoNonEquipable:
                case ItemType.None:
                    return false;
                default:
                    return true;
            }
        }

        public HitData.DamageTypes GetDamage()
        {
            HitData.DamageTypes damage = m_shared.m_damages;
            for (int q = 1; q < m_quality; q++) damage.Add(m_shared.m_damagesPerLevel);
            return damage;
        }

        public float GetArmor()
        {
            return m_shared.m_armor + Mathf.Max(0, m_quality - 1) * m_shared.m_armorPerLevel;
        }

        public float GetBaseBlockPower()
        {
            return m_shared.m_blockPower + Mathf.Max(0, m_quality - 1) * m_shared.m_blockPowerPerLevel;
        }

        public float GetMaxDurability()
        {
            return m_shared.m_maxDurability + Mathf.Max(0, m_quality - 1) * m_shared.m_durabilityPerLevel;
        }

        public float GetWeight()
        {
            return m_shared.m_weight * m_stack;
        }

        public enum ItemType
        {
            None,
            Material,
            Consumable,
            OneHandedWeapon,
            Bow,
            Shield,
            Helmet,
            Chest,
            Ammo,
            Customization,
            Legs,
            Trophy,
            TwoHandedWeapon,
            Torch,
            Misc,
            Shoulder,
            Utility,
            Tool,
            TwoHandedWeaponLeft,
            AmmoNonEquipable,
            Trinket
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Material;
            public Sprite[] m_icons = Array.Empty<Sprite>();
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public int m_value;
            public bool m_teleportable = true;
            public bool m_questItem;
            public bool m_useDurability;
            public float m_useDurabilityDrain = 1f;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public float m_armor;
            public float m_armorPerLevel;
            public float m_blockPower;
            public float m_blockPowerPerLevel;
            public int m_toolTier;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public List<HitData.DamageModPair> m_damageModifiers = new List<HitData.DamageModPair>();
            public Skills.SkillType m_skillType;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public string m_ammoType = "";
            public EffectList m_holdStartEffect = new EffectList();
        }
    }
}
