// Stand-in for assembly_valheim, part 2: items (ItemDrop, ItemData, SharedData) and Inventory with its saving.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public static List<ItemDrop> s_instances = new List<ItemDrop>();

    public ItemData m_itemData = new ItemData();

    // A drop in the world gets its own copy of the data.
    public void Awake() { m_itemData = m_itemData.Clone(); s_instances.Add(this); }

    // A clone of the item holding amount (all of it when negative), at the given place.
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item.m_dropPrefab == null) return null;
        ItemDrop drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        if (amount >= 0) drop.m_itemData.m_stack = amount;
        return drop;
    }

    [Serializable]
    public class ItemData
    {
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant, m_worldLevel;
        public Vector2i m_gridPos;
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();

        public string GetTooltip(int stackOverride = -1)
        {
            string text = m_shared.m_description ?? "";
            return m_shared.m_maxStackSize > 1 ? text + "\nStack: " + (stackOverride >= 0 ? stackOverride : m_stack) + "/" + m_shared.m_maxStackSize : text;
        }

        public enum ItemType
        {
            None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7,
            Ammo = 9, Customization = 10, Legs = 11, Hands = 12, Trophy = 13, TwoHandedWeapon = 14, Torch = 15,
            Misc = 16, Shoulder = 17, Utility = 18, Tool = 19, Attach_Atgeir = 20, Fish = 21, TwoHandedWeaponLeft = 22,
            AmmoNonEquipable = 23, Trinket = 24
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public PieceTable m_buildPieces;
        }
    }
}

public class Inventory
{
    public string m_name = "";
    public int m_width = 4, m_height = 4;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    const int Version = 106;

    /// <summary>
    /// The bkg sprite is dropped in this stub, unlike the game's Inventory, which stores it.
    /// </summary>
    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_width = w; m_height = h; }

    public string GetName() => m_name;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;

    public void Changed() => m_onChanged?.Invoke();

    // Same name, quality and world level: they can share a stack.
    internal static bool SameKind(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
        a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_worldLevel == b.m_worldLevel;

    static int MaxStack(ItemDrop.ItemData item) => Math.Max(1, item.m_shared.m_maxStackSize);

    bool InGrid(int x, int y) => x >= 0 && y >= 0 && x < m_width && y < m_height;

    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.Find(i => i.m_gridPos.x == x && i.m_gridPos.y == y);

    /// <summary>
    /// topFirst is ignored in this stub, which always scans from the top row, unlike the game,
    /// which scans from the bottom row when it is false.
    /// </summary>
    public Vector2i FindEmptySlot(bool topFirst)
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    public int FindFreeStackSpace(string name, float worldLevel)
    {
        int room = 0;
        foreach (var on in m_inventory)
            if (on.m_shared.m_name == name && on.m_worldLevel == worldLevel)
                room += Math.Max(0, on.m_shared.m_maxStackSize - on.m_stack);
        return room;
    }

    int RoomFor(ItemDrop.ItemData item)
    {
        long room = 0;
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) room += MaxStack(item);
        foreach (var on in m_inventory)
            if (on != item && SameKind(on, item)) room += Math.Max(0, MaxStack(on) - on.m_stack);
        return (int)Math.Min(room, int.MaxValue);
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1) => (stack <= 0 ? item.m_stack : stack) <= RoomFor(item);

    // Tops up stacks of its kind, the rest goes to empty cells; nothing changes unless all of it fits.
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || !CanAddItem(item)) return false;
        int max = MaxStack(item), left = item.m_stack;
        foreach (var on in m_inventory)
        {
            if (left <= 0) break;
            if (on == item || !SameKind(on, item)) continue;
            int take = Math.Min(MaxStack(on) - on.m_stack, left);
            if (take <= 0) continue;
            on.m_stack += take;
            left -= take;
        }
        for (bool first = true; left > 0; first = false)
        {
            var put = first ? item : item.Clone();
            put.m_stack = Math.Min(left, max);
            put.m_gridPos = FindEmptySlot(true);
            m_inventory.Add(put);
            left -= put.m_stack;
        }

        Changed();
        return true;
    }

    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (item == null || !InGrid(pos.x, pos.y)) return false;
        var on = GetItemAt(pos.x, pos.y);
        if (on == null)
        {
            item.m_gridPos = pos;
            m_inventory.Add(item);
            Changed();
            return true;
        }
        if (on == item || !SameKind(on, item)) return false;
        int take = Math.Min(MaxStack(on) - on.m_stack, item.m_stack);
        if (take <= 0) return false;
        on.m_stack += take;
        item.m_stack -= take;
        Changed();
        return item.m_stack == 0;
    }

    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool raiseChanged = true)
    {
        if (item == null || amount <= 0 || !InGrid(x, y)) return false;
        amount = Math.Min(amount, item.m_stack);
        var on = GetItemAt(x, y);
        if (on != null)
        {
            if (on == item || !SameKind(on, item) || on.m_stack + amount > MaxStack(on)) return false;
            on.m_stack += amount;
        }
        else
        {
            var put = item.Clone();
            put.m_stack = amount;
            put.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(put);
        }
        if (raiseChanged) Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public void RemoveAll() { m_inventory.Clear(); Changed(); }

    public int CountItems(string name)
    {
        int count = 0;
        foreach (var item in m_inventory)
            if (item.m_shared.m_name == name) count += item.m_stack;
        return count;
    }

    // The game's format; items without a drop prefab are left out.
    public void Save(ZPackage pkg)
    {
        var saved = m_inventory.FindAll(i => i.m_dropPrefab != null);
        pkg.Write(Version);
        pkg.Write(saved.Count);
        foreach (var i in saved)
        {
            // The game writes more for each item than these fields, such as whether it is
            // equipped.
            pkg.Write(i.m_dropPrefab.name); pkg.Write(i.m_stack); pkg.Write(i.m_durability); pkg.Write(i.m_gridPos);
            pkg.Write(i.m_quality); pkg.Write(i.m_variant); pkg.Write(i.m_worldLevel);
        }
    }

    // Each item is made again from its prefab, its stack clamped, and put back through AddItem(item, pos).
    public void Load(ZPackage pkg)
    {
        // The version is read and ignored in this stub, while the game reads some fields only for
        // newer versions.
        pkg.ReadInt();
        m_inventory.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            var prefab = ObjectDB.instance.GetItemPrefab(pkg.ReadString());
            int stack = pkg.ReadInt();
            float durability = pkg.ReadSingle();
            Vector2i pos = pkg.ReadVector2i();
            int quality = pkg.ReadInt(), variant = pkg.ReadInt(), worldLevel = pkg.ReadInt();
            if (prefab == null) continue;
            var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = Math.Min(stack, MaxStack(item));
            item.m_durability = durability;
            item.m_quality = quality;
            item.m_variant = variant;
            item.m_worldLevel = worldLevel;
            AddItem(item, pos);
        }
        Changed();
    }

}
