// Stand-in for the game's assembly_valheim, part 2: items (ItemDrop with its ItemData and SharedData) and
// Inventory, the grid of stacks with its saving. Only what src and the example host call.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public static List<ItemDrop> s_instances = new List<ItemDrop>();

    public ItemData m_itemData = new ItemData();

    public void Awake()
    {
        // A drop in the world gets its own copy, so it never changes its prefab's data.
        m_itemData = m_itemData.Clone();
        s_instances.Add(this);
    }

    // Spawns the item's drop prefab with a clone of the item holding `amount` (all of it when negative).
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item == null || item.m_dropPrefab == null) return null;
        ItemDrop drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        if (drop == null) return null;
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
        public int m_variant;
        public int m_worldLevel;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        // A member-wise copy; the shared data stays shared.
        public ItemData Clone() { return (ItemData)MemberwiseClone(); }

        public string GetTooltip(int stackOverride = -1)
        {
            int stack = stackOverride >= 0 ? stackOverride : m_stack;
            string text = m_shared.m_description ?? "";
            if (m_shared.m_maxStackSize > 1) text += "\nStack: " + stack + "/" + m_shared.m_maxStackSize;
            if (m_shared.m_maxQuality > 1) text += "\nQuality: " + m_quality;
            return text;
        }

        public Sprite GetIcon()
        {
            Sprite[] icons = m_shared.m_icons;
            if (icons == null || icons.Length == 0) return null;
            return icons[m_variant >= 0 && m_variant < icons.Length ? m_variant : 0];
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
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public PieceTable m_buildPieces;
        }
    }
}

public class Inventory
{
    public string m_name = "";
    public Sprite m_bkg;
    public int m_width = 4;
    public int m_height = 4;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    const int Version = 106;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_bkg = bkg;
        m_width = w;
        m_height = h;
    }

    public string GetName() { return m_name; }
    public int GetWidth() { return m_width; }
    public int GetHeight() { return m_height; }
    public List<ItemDrop.ItemData> GetAllItems() { return m_inventory; }
    public int NrOfItems() { return m_inventory.Count; }

    public void Changed() { m_onChanged?.Invoke(); }

    // Same name, quality and world level: they can share a stack.
    internal static bool SameKind(ItemDrop.ItemData a, ItemDrop.ItemData b)
    {
        return a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_worldLevel == b.m_worldLevel;
    }

    static int MaxStack(ItemDrop.ItemData item) { return Math.Max(1, item.m_shared.m_maxStackSize); }

    bool InGrid(int x, int y) { return x >= 0 && y >= 0 && x < m_width && y < m_height; }

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_gridPos.x == x && item.m_gridPos.y == y) return item;
        return null;
    }

    public Vector2i FindEmptySlot(bool topFirst)
    {
        for (int i = 0; i < m_height; i++)
        {
            int y = topFirst ? i : m_height - 1 - i;
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        }
        return new Vector2i(-1, -1);
    }

    public bool HaveEmptySlot() { return FindEmptySlot(true).x >= 0; }

    int EmptySlots()
    {
        int free = 0;
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) free++;
        return free;
    }

    // Room in the stacks of that name and world level.
    public int FindFreeStackSpace(string name, float worldLevel)
    {
        int room = 0;
        foreach (ItemDrop.ItemData on in m_inventory)
            if (on.m_shared.m_name == name && on.m_worldLevel == worldLevel)
                room += Math.Max(0, on.m_shared.m_maxStackSize - on.m_stack);
        return room;
    }

    // How many of the item fit: room in stacks of its kind plus the empty cells.
    int RoomFor(ItemDrop.ItemData item)
    {
        long room = (long)EmptySlots() * MaxStack(item);
        foreach (ItemDrop.ItemData on in m_inventory)
            if (on != item && SameKind(on, item)) room += Math.Max(0, MaxStack(on) - on.m_stack);
        return (int)Math.Min(room, int.MaxValue);
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (item == null) return false;
        if (stack <= 0) stack = item.m_stack;
        return stack <= RoomFor(item);
    }

    // Tops up stacks of the same kind, the rest goes into the first empty cell as the item itself
    // (more than a stack: further cells get clones). Nothing changes when not all of it fits.
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || !CanAddItem(item)) return false;
        int max = MaxStack(item), left = item.m_stack;
        foreach (ItemDrop.ItemData on in m_inventory)
        {
            if (left <= 0) break;
            if (on == item || !SameKind(on, item)) continue;
            int take = Math.Min(MaxStack(on) - on.m_stack, left);
            if (take <= 0) continue;
            on.m_stack += take;
            left -= take;
        }
        bool first = true;
        while (left > 0)
        {
            ItemDrop.ItemData put = first ? item : item.Clone();
            put.m_stack = Math.Min(left, max);
            put.m_gridPos = FindEmptySlot(true);
            m_inventory.Add(put);
            left -= put.m_stack;
            first = false;
        }
        Changed();
        return true;
    }

    // Into that cell: an empty cell takes the item, a stack of its kind takes what it has room for.
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (item == null || !InGrid(pos.x, pos.y)) return false;
        ItemDrop.ItemData on = GetItemAt(pos.x, pos.y);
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

    // A clone holding `amount` at x,y, joining a stack of its kind there; the given item is left as it is.
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool raiseChanged = true)
    {
        if (item == null || amount <= 0 || !InGrid(x, y)) return false;
        amount = Math.Min(amount, item.m_stack);
        ItemDrop.ItemData on = GetItemAt(x, y);
        if (on != null)
        {
            if (on == item || !SameKind(on, item) || on.m_stack + amount > MaxStack(on)) return false;
            on.m_stack += amount;
        }
        else
        {
            ItemDrop.ItemData put = item.Clone();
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

    // Lowers the stack; at 0 the item leaves.
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (item == null || !m_inventory.Contains(item)) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    public int CountItems(string name)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name) count += item.m_stack;
        return count;
    }

    // The game's format: version, count, then per item its prefab name, stack, durability, cell,
    // quality, variant and world level. Items without a drop prefab are not saved.
    public void Save(ZPackage pkg)
    {
        var saved = m_inventory.FindAll(i => i.m_dropPrefab != null);
        pkg.Write(Version);
        pkg.Write(saved.Count);
        foreach (ItemDrop.ItemData item in saved)
        {
            pkg.Write(item.m_dropPrefab.name);
            pkg.Write(item.m_stack);
            pkg.Write(item.m_durability);
            pkg.Write(item.m_gridPos);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_worldLevel);
        }
    }

    // Each saved item is made again from its prefab in ObjectDB, its stack clamped to the item's stack
    // size, and put at its cell through AddItem(item, pos); unknown names are skipped.
    public void Load(ZPackage pkg)
    {
        pkg.ReadInt(); // version
        int count = pkg.ReadInt();
        m_inventory.Clear();
        for (int i = 0; i < count; i++)
        {
            string name = pkg.ReadString();
            int stack = pkg.ReadInt();
            float durability = pkg.ReadSingle();
            Vector2i pos = pkg.ReadVector2i();
            int quality = pkg.ReadInt();
            int variant = pkg.ReadInt();
            int worldLevel = pkg.ReadInt();
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) continue;
            ItemDrop.ItemData item = drop.m_itemData.Clone();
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
