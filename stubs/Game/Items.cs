// Stand-in for the game's items (ObjectDB, ItemDrop with its ItemData, Inventory); written for this project.
using System.Collections.Generic;
using UnityEngine;

/// <summary>The list of every item prefab in the world.</summary>
public class ObjectDB : MonoBehaviour
{
    private static ObjectDB m_instance;
    public static ObjectDB instance { get { return m_instance; } }

    public List<GameObject> m_items = new List<GameObject>();

    private void Awake() { m_instance = this; }
    private void OnDestroy() { if (m_instance == this) m_instance = null; }

    public GameObject GetItemPrefab(string name)
    {
        foreach (GameObject item in m_items)
        {
            if (item != null && item.name == name) return item;
        }
        return null;
    }
}

/// <summary>An item prefab: the item data every copy starts from.</summary>
public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public enum ItemType
        {
            Material,
            Chest,
            Legs
        }

        /// <summary>What all items of one kind share.</summary>
        public class SharedData
        {
            public string m_name = "";
            public int m_maxStackSize = 1;
            public ItemType m_itemType;
        }

        public int m_stack = 1;
        public bool m_equipped;
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        public ItemData Clone() { return (ItemData)MemberwiseClone(); }
    }
}

/// <summary>A character's items: a fixed number of slots, one stack each.</summary>
public class Inventory
{
    public int m_width = 8;
    public int m_height = 4;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    /// <summary>Adds a new stack of the named prefab; null when no such prefab exists or no slot is free.</summary>
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || m_inventory.Count >= m_width * m_height) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = Mathf.Min(stack, item.m_shared.m_maxStackSize);
        item.m_equipped = false;
        m_inventory.Add(item);
        return item;
    }

    /// <summary>Adds an item made elsewhere (e.g. one with no prefab); false when full.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || m_inventory.Count >= m_width * m_height) return false;
        m_inventory.Add(item);
        return true;
    }

    public List<ItemDrop.ItemData> GetAllItems() { return m_inventory; }

    public List<ItemDrop.ItemData> GetEquippedItems()
    {
        var list = new List<ItemDrop.ItemData>();
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_equipped) list.Add(item);
        }
        return list;
    }
}
