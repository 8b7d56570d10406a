// Stand-in for assembly_valheim, part 3: pieces, Humanoid/Player, MessageHud and the inventory window.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

static class StubHierarchy
{
    internal static string L(string text) => Localization.instance != null ? Localization.instance.Localize(text) : text;

    // The component on the object itself or its nearest parent that has one.
    internal static T InParents<T>(Component c) where T : Component
    {
        for (Transform t = c.transform; t != null; t = t.parent)
            if (t.gameObject.GetComponent<T>() is T found && found != null) return found;
        return null;
    }

    internal static bool Within(Transform t, Transform root)
    {
        for (; t != null; t = t.parent) if (t == root) return true;
        return false;
    }

    // The rotation's forward (z) axis.
    internal static Vector3 Forward(Quaternion q) => new Vector3(2f * (q.x * q.z + q.w * q.y), 2f * (q.y * q.z - q.w * q.x), 1f - 2f * (q.x * q.x + q.y * q.y));
}

[Serializable] public class DropTable { }
[Serializable] public class EffectList { }

public class CraftingStation : MonoBehaviour { public string m_name = ""; }

public class Vagon : MonoBehaviour { }
public class Ship : MonoBehaviour { }
public class Incinerator : MonoBehaviour { }

public class PieceTable : MonoBehaviour { public List<GameObject> m_pieces = new List<GameObject>(); }

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }

    public string m_name = "", m_description = "";
    public bool m_enabled = true;
    public Sprite m_icon;
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
}

public class WearNTear : MonoBehaviour
{
    public Piece m_piece;
    public float m_health = 100f;
    public Action m_onDestroyed;

    public void Awake()
    {
        m_piece = GetComponent<Piece>();
        // A clone keeps only the handlers of its own components.
        if (m_onDestroyed == null) return;
        Action kept = null;
        foreach (var d in m_onDestroyed.GetInvocationList())
            if (d.Target is Component c && !c.destroyed && c.gameObject != null && StubHierarchy.Within(c.transform, transform)) kept += (Action)d;
        m_onDestroyed = kept;
    }

    public bool ApplyDamage(float damage)
    {
        if (damage <= 0f || m_health <= 0f) return false;
        m_health -= damage;
        if (m_health <= 0f) Destroy();
        return true;
    }

    public void Destroy()
    {
        m_onDestroyed?.Invoke();
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else UnityEngine.Object.Destroy(gameObject);
    }
}

public class Container : MonoBehaviour
{
    public enum PrivacySetting { Private, Group, Public }

    public string m_name = "Container";
    public int m_width = 4, m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_autoDestroyEmpty;
    public Sprite m_bkg;
    public EffectList m_openEffects = new EffectList(), m_closeEffects = new EffectList();
    public DropTable m_defaultItems = new DropTable();
    public GameObject m_destroyedLootPrefab;
    public Inventory m_inventory;
    public ZNetView m_nview;
    public uint m_lastRevision;
    public bool m_loading;

    public void Awake()
    {
        m_nview = StubHierarchy.InParents<ZNetView>(this);
        m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
        m_inventory.m_onChanged += OnContainerChanged;
        var wnt = StubHierarchy.InParents<WearNTear>(this);
        if (wnt != null) wnt.m_onDestroyed += OnDestroyed;
        // As in the game, the saved items are read on the next frame.
        StartCoroutine(LoadNextFrame());
    }

    IEnumerator LoadNextFrame()
    {
        yield return null;
        if (this != null) CheckForChanges();
    }

    public void CheckForChanges() { if (m_nview != null && m_nview.IsValid()) Load(); }
    public void OnContainerChanged() { if (!m_loading && IsOwner()) Save(); }

    public void Save()
    {
        var zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo == null) return;
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        zdo.Set(ZDOVars.s_items, pkg.GetArray());
        m_lastRevision = zdo.DataRevision;
    }

    // Reads the saved items when the ZDO changed since last seen.
    public bool Load()
    {
        var zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo == null || zdo.DataRevision == m_lastRevision) return false;
        byte[] data = zdo.GetByteArray(ZDOVars.s_items);
        if (data != null)
        {
            m_loading = true;
            try { m_inventory.Load(new ZPackage(data)); }
            finally { m_loading = false; }
        }
        m_lastRevision = zdo.DataRevision;
        return true;
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        if (InventoryGui.instance != null) InventoryGui.instance.Show(this);
        return true;
    }

    public string GetHoverText()
    {
        string empty = m_inventory != null && m_inventory.NrOfItems() == 0 ? " ( $piece_container_empty )" : "";
        return StubHierarchy.L(m_name + empty + "\n[E] $piece_container_open");
    }

    /// <summary>
    /// Always true in this stub, unlike the game's Container, which refuses while its inventory
    /// holds items.
    /// </summary>
    public bool CanBeRemoved() => true;

    // Every stack falls out at the chest, then it is saved empty.
    public void OnDestroyed()
    {
        if (!IsOwner()) return;
        foreach (var item in m_inventory.GetAllItems().ToArray())
            ItemDrop.DropItem(item, item.m_stack, transform.position + Vector3.up * 0.5f + UnityEngine.Random.insideUnitSphere * 0.3f,
                Quaternion.Euler(0f, UnityEngine.Random.Range(0, 360), 0f));
        m_inventory.RemoveAll();
        Save();
    }

    public bool IsOwner() => m_nview != null && m_nview.IsOwner();
    public Inventory GetInventory() => m_inventory;
}

public class ItemStand : MonoBehaviour
{
    public string m_name = "";
    public bool m_autoAttach;
    public ZNetView m_nview;
    public string m_visualName = "";
    public GameObject m_visualItem;

    public void Awake() => m_nview = StubHierarchy.InParents<ZNetView>(this);

    public bool Interact(Humanoid user, bool hold, bool alt) => false;
    public string GetHoverText() => StubHierarchy.L(m_name + "\n[E] $piece_itemstand_attach");

    // Shows that item on the stand; "" shows nothing.
    public void SetVisualItem(string itemName, int variant, int quality)
    {
        itemName = itemName ?? "";
        if (itemName == m_visualName) return;
        m_visualName = itemName;
        if (m_visualItem != null) UnityEngine.Object.Destroy(m_visualItem);
        m_visualItem = null;
        if (itemName.Length == 0 || ObjectDB.instance.GetItemPrefab(itemName) == null) return;
        m_visualItem = new GameObject(itemName);
        m_visualItem.transform.SetParent(transform, false);
    }
}

public class Humanoid : MonoBehaviour
{
    public Inventory m_inventory;

    public Inventory GetInventory() => m_inventory;

    // Takes amount (at most the stack) out of the inventory and drops it in front.
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (inventory == null || item == null || amount <= 0) return false;
        amount = Math.Min(amount, item.m_stack);
        if (!inventory.RemoveItem(item, amount)) return false;
        ItemDrop.DropItem(item, amount, transform.position + StubHierarchy.Forward(transform.rotation) + Vector3.up * 0.5f, transform.rotation);
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public string m_lastMessage = "";
    public List<Piece> m_availablePieces = new List<Piece>();

    public void Awake()
    {
        m_inventory = new Inventory("Inventory", null, 8, 4);
        if (m_localPlayer == null) m_localPlayer = this;
    }

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
        m_lastMessage = StubHierarchy.L(msg);
    }

    // The enabled pieces of the hammer's piece table.
    public void UpdateAvailablePiecesList()
    {
        m_availablePieces.Clear();
        var table = ObjectDB.instance.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
        if (table == null) return;
        foreach (var go in table.m_pieces)
            if (go.GetComponent<Piece>() is Piece piece && piece != null && piece.m_enabled) m_availablePieces.Add(piece);
    }
}

public class MessageHud : MonoBehaviour
{
    /// <summary>
    /// Only Center here; the game's enum also has TopLeft.
    /// </summary>
    public enum MessageType { Center = 2 }
    public static MessageHud instance;
    public void Awake() => instance = this;
    /// <summary>
    /// An empty body in this stub, where the game shows the message on the HUD.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null) { }
}

public class UITooltip : MonoBehaviour
{
    public string m_topic = "", m_text = "";


    /// <summary>
    /// anchor and anchorOffset are ignored in this stub; the game uses them to place the tooltip.
    /// </summary>
    public void Set(string topic, string text, RectTransform anchor = null, Vector2 anchorOffset = default)
    {
        m_topic = StubHierarchy.L(topic);
        m_text = StubHierarchy.L(text);
    }
}

public class InventoryGrid : MonoBehaviour
{
    public class Element
    {
        public GameObject m_go;
        public TMPro.TMP_Text m_amount;
        public UITooltip m_tooltip;
    }

    public Inventory m_inventory;
    public RectTransform m_tooltipAnchor;
    public List<Element> m_elements = new List<Element>();

    // One element a cell, showing its item's "stack/max" (nothing for single items) and tooltip.
    public void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        if (m_inventory == null) return;
        int width = m_inventory.GetWidth(), height = m_inventory.GetHeight();
        if (m_elements.Count != width * height)
        {
            foreach (var old in m_elements) UnityEngine.Object.Destroy(old.m_go);
            m_elements.Clear();
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    var go = new GameObject("Element " + x + "," + y);
                    go.transform.SetParent(transform, false);
                    m_elements.Add(new Element { m_go = go, m_amount = go.AddComponent<TMPro.TMP_Text>(), m_tooltip = go.AddComponent<UITooltip>() });
                }
        }
        foreach (var e in m_elements)
        {
            e.m_amount.enabled = false;
            e.m_amount.text = "";
            e.m_tooltip.Set("", "");
        }
        foreach (var item in m_inventory.GetAllItems())
        {
            var e = GetElement(item.m_gridPos.x, item.m_gridPos.y, width);
            if (e == null) continue;
            CreateItemTooltip(item, e.m_tooltip);
            if (item.m_shared.m_maxStackSize <= 1) continue;
            e.m_amount.enabled = true;
            e.m_amount.text = item.m_stack + "/" + item.m_shared.m_maxStackSize;
        }
    }

    public Element GetElement(int x, int y, int width)
    {
        int index = y * width + x;
        return x < 0 || y < 0 || x >= width || index >= m_elements.Count ? null : m_elements[index];
    }

    public void CreateItemTooltip(ItemDrop.ItemData item, UITooltip tooltip) => tooltip.Set(item.m_shared.m_name, item.GetTooltip(), m_tooltipAnchor);

    // The game's drop onto a cell: within one inventory a move, split, swap or merge; else an add.
    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        if (m_inventory == null || fromInventory == null || item == null) return false;
        amount = Math.Min(amount, item.m_stack);
        if (amount <= 0) return false;
        var on = m_inventory.GetItemAt(pos.x, pos.y);
        if (on == item) return true;
        if (fromInventory == m_inventory)
        {
            if (on == null)
            {
                if (pos.x < 0 || pos.y < 0 || pos.x >= m_inventory.GetWidth() || pos.y >= m_inventory.GetHeight()) return false;
                if (amount < item.m_stack)
                {
                    if (!m_inventory.AddItem(item, amount, pos.x, pos.y)) return false;
                    m_inventory.RemoveItem(item, amount);
                    return true;
                }
                item.m_gridPos = pos;
                m_inventory.Changed();
                return true;
            }
            if (!Inventory.SameKind(on, item))
            {
                if (amount < item.m_stack) return false;
                on.m_gridPos = item.m_gridPos;
                item.m_gridPos = pos;
                m_inventory.Changed();
                return true;
            }
            int move = Math.Min(amount, on.m_shared.m_maxStackSize - on.m_stack);
            if (move <= 0) return false;
            on.m_stack += move;
            m_inventory.RemoveItem(item, move);
            return true;
        }
        if (!m_inventory.AddItem(item, amount, pos.x, pos.y)) return false;
        fromInventory.RemoveItem(item, amount);
        return true;
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public Container m_currentContainer;
    public TMPro.TMP_Text m_containerName;
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;

    public ItemDrop.ItemData m_dragItem;
    public Inventory m_dragInventory;
    public int m_dragAmount = 1;

    public ItemDrop.ItemData m_splitItem;
    public Inventory m_splitInventory;
    public int m_splitAmount = 1;

    public void Awake()
    {
        instance = this;
        m_containerName = Child("ContainerName").AddComponent<TMPro.TMP_Text>();
        m_playerGrid = Child("PlayerGrid").AddComponent<InventoryGrid>();
        m_containerGrid = Child("ContainerGrid").AddComponent<InventoryGrid>();
    }

    GameObject Child(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(transform, false);
        return go;
    }

    /// <summary>
    /// Only remembers the container here, while the game also opens the inventory window on it.
    /// </summary>
    public void Show(Container container) => m_currentContainer = container;

    public void UpdateContainer(Player player)
    {
        if (m_currentContainer == null) return;
        var inventory = m_currentContainer.GetInventory();
        m_containerGrid.m_inventory = inventory;
        m_containerName.text = StubHierarchy.L(inventory.GetName());
        m_containerGrid.UpdateGui(player, m_dragItem);
    }

    // Sets the drag, or clears it when item is null.
    public void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        m_dragItem = item;
        m_dragInventory = item == null ? null : inventory;
        m_dragAmount = item == null ? 1 : amount;
    }

    public void OnSplitOk()
    {
        SetupDragItem(m_splitItem, m_splitInventory, m_splitAmount);
        m_splitItem = null;
        m_splitInventory = null;
    }

    public void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        if (m_dragItem != null)
        {
            if (grid.DropItem(m_dragInventory, m_dragItem, m_dragAmount, pos)) SetupDragItem(null, null, 1);
            return;
        }
        if (item != null) SetupDragItem(item, grid.m_inventory, item.m_stack);
    }

    public void OnDropOutside()
    {
        if (m_dragItem == null) return;
        if (Player.m_localPlayer != null) Player.m_localPlayer.DropItem(m_dragInventory, m_dragItem, m_dragAmount);
        SetupDragItem(null, null, 1);
    }
}
