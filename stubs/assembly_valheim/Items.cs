// Stand-in for the game's items, inventory and item registry (Valheim's assembly_valheim): only the
// members the plugin calls or patches, plus what a host needs to play the game. Not the game's code.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Attack
{
    public float m_damageMultiplier = 1f;
}

public class ItemDrop : MonoBehaviour
{
    public bool m_autoPickup = true;
    public ItemData m_itemData = new ItemData();
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    /// <summary>Spawns the item's prefab with a new, locally owned network object.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        var go = new GameObject(item.m_dropPrefab.name + "(Clone)");
        go.transform.position = position;
        var view = go.AddComponent<ZNetView>();
        var drop = go.AddComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_equipped = false;
        view.GetZDO().Set("durability", drop.m_itemData.m_durability);
        view.GetZDO().Set("quality", drop.m_itemData.m_quality);
        drop.Load();
        return drop;
    }

    /// <summary>Reads the item's saved state from its network object.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load()
    {
        if (!m_nview || !m_nview.IsValid()) return;
        m_itemData.m_durability = m_nview.GetZDO().GetFloat("durability", m_itemData.m_durability);
        m_itemData.m_quality = m_nview.GetZDO().GetInt("quality", m_itemData.m_quality);
    }

    /// <summary>
    /// autoPickupDelay is ignored here; in the game, a true value keeps a freshly dropped item from
    /// being picked up for a short time.
    /// </summary>
    public bool CanPickup(bool autoPickupDelay = true) => m_nview && m_nview.IsOwner();

    public void RequestOwn()
    {
        if (m_nview && m_nview.IsValid() && !m_nview.IsOwner()) m_nview.ClaimOwnership();
    }

    public class ItemData
    {
        public enum ItemType
        {
            None,
            OneHandedWeapon,
            Bow,
            Shield,
            TwoHandedWeapon,
            Torch,
            Attach_Atgeir,
            TwoHandedWeaponLeft
        }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType;
            public Skills.SkillType m_skillType;
            public int m_maxQuality = 1;
            public float m_maxDurability = 100f;
            public float m_blockPower = 10f;
            public float m_timedBlockBonus = 1f;
            public float m_aiAttackRange = 2f;
            public float m_aiAttackMaxAngle = 15f;
            public DamageTypes m_damages;
            public Attack m_attack = new Attack();
        }

        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public float m_durability = 100f;
        public bool m_equipped;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        public ItemData Clone()
        {
            var clone = (ItemData)MemberwiseClone();
            clone.m_customData = new Dictionary<string, string>(m_customData);
            return clone;
        }

        public float GetMaxDurability() => m_shared.m_maxDurability;

        public DamageTypes GetDamage() => m_shared.m_damages;

        public bool HavePrimaryAttack() => m_shared.m_attack != null;
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public bool AddItem(ItemDrop.ItemData item)
    {
        // Always succeeds here; the game's Inventory returns false when the item has no room.
        m_inventory.Add(item);
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);

    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    private void Awake() => instance = this;

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(item => item.name == name);
}
