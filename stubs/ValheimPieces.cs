// Stand-in for the game's assembly_valheim, part 3: pieces (Piece, WearNTear, Container, ItemStand...),
// characters (Humanoid, Player), MessageHud and the inventory window (InventoryGui, InventoryGrid,
// UITooltip). Only what src and the example host call; plain bodies doing the game's work.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

static class StubHierarchy
{
    // The component on the object itself or its nearest parent that has one.
    internal static T InParents<T>(Component c) where T : Component
    {
        for (Transform t = c.transform; t != null; t = t.parent)
        {
            T found = t.gameObject.GetComponent<T>();
            if (found != null) return found;
        }
        return null;
    }

    internal static bool Within(Transform t, Transform root)
    {
        for (; t != null; t = t.parent) if (t == root) return true;
        return false;
    }

    // The rotation's forward direction (its z axis).
    internal static Vector3 Forward(Quaternion q)
    {
        return new Vector3(2f * (q.x * q.z + q.w * q.y), 2f * (q.y * q.z - q.w * q.x), 1f - 2f * (q.x * q.x + q.y * q.y));
    }
}

[Serializable]
public class DropTable
{
    [Serializable]
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
        public float m_weight;
    }

    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
}

[Serializable]
public class EffectList { }

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

public class Vagon : MonoBehaviour { }
public class Ship : MonoBehaviour { }
public class Incinerator : MonoBehaviour { }

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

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

    public string m_name = "";
    public string m_description = "";
    public bool m_enabled = true;
    public Sprite m_icon;
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
}

public class WearNTear : MonoBehaviour
{
    public Piece m_piece;
    public ZNetView m_nview;
    public float m_health = 100f;
    public Action m_onDestroyed;

    public void Awake()
    {
        m_piece = GetComponent<Piece>();
        m_nview = GetComponent<ZNetView>();
        // The engine does not copy delegates into a clone: only handlers of this object's own
        // components (hooked before this Awake) stay.
        if (m_onDestroyed == null) return;
        Action kept = null;
        foreach (Delegate d in m_onDestroyed.GetInvocationList())
            if (d.Target is Component c && !c.destroyed && c.gameObject != null && StubHierarchy.Within(c.transform, transform))
                kept += (Action)d;
        m_onDestroyed = kept;
    }

    // Takes health; at 0 the piece is destroyed. True when damage was taken.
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
    public int m_width = 4;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone;
    public bool m_autoDestroyEmpty;
    public Sprite m_bkg;
    public EffectList m_openEffects = new EffectList();
    public EffectList m_closeEffects = new EffectList();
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
        m_inventory.m_onChanged = (Action)Delegate.Combine(m_inventory.m_onChanged, new Action(OnContainerChanged));
        WearNTear wnt = StubHierarchy.InParents<WearNTear>(this);
        if (wnt != null) wnt.m_onDestroyed = (Action)Delegate.Combine(wnt.m_onDestroyed, new Action(OnDestroyed));
        // As the game's CheckForChanges, the saved items are read after Awake, on the next frame.
        StartCoroutine(LoadNextFrame());
    }

    IEnumerator LoadNextFrame()
    {
        yield return null;
        if (this != null) CheckForChanges();
    }

    // Picks up a changed ZDO.
    public void CheckForChanges()
    {
        if (m_nview != null && m_nview.IsValid()) Load();
    }

    public void OnContainerChanged()
    {
        if (m_loading || !IsOwner()) return;
        Save();
    }

    public void Save()
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo == null) return;
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        zdo.Set(ZDOVars.s_items, pkg.GetArray());
        m_lastRevision = zdo.DataRevision;
    }

    // Reads the saved items when the ZDO changed since last seen.
    public bool Load()
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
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
        string text = m_name;
        if (m_inventory != null && m_inventory.NrOfItems() == 0) text += " ( $piece_container_empty )";
        text += "\n[E] $piece_container_open";
        return Localization.instance != null ? Localization.instance.Localize(text) : text;
    }

    // The stand-in has no private owners.
    public bool CanBeRemoved() { return true; }

    // The piece broke: every stack falls out at the chest, then it is saved empty.
    public void OnDestroyed()
    {
        if (!IsOwner()) return;
        Vector3 at = transform.position;
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToArray())
            ItemDrop.DropItem(item, item.m_stack, at + Vector3.up * 0.5f + UnityEngine.Random.insideUnitSphere * 0.3f,
                Quaternion.Euler(0f, UnityEngine.Random.Range(0, 360), 0f));
        m_inventory.RemoveAll();
        Save();
    }

    public bool IsOwner() { return m_nview != null && m_nview.IsOwner(); }
    public Inventory GetInventory() { return m_inventory; }
}

public class ItemStand : MonoBehaviour
{
    public string m_name = "";
    public bool m_autoAttach;
    public ZNetView m_nview;
    public string m_visualName = "";
    public GameObject m_visualItem;

    public void Awake()
    {
        m_nview = StubHierarchy.InParents<ZNetView>(this);
    }

    // The stand-in has nothing to attach.
    public bool Interact(Humanoid user, bool hold, bool alt) { return false; }

    public string GetHoverText()
    {
        string text = m_name + "\n[E] $piece_itemstand_attach";
        return Localization.instance != null ? Localization.instance.Localize(text) : text;
    }

    // Shows that item on the stand; "" shows nothing.
    public void SetVisualItem(string itemName, int variant, int quality)
    {
        if (itemName == null) itemName = "";
        if (itemName == m_visualName) return;
        m_visualName = itemName;
        if (m_visualItem != null) UnityEngine.Object.Destroy(m_visualItem);
        m_visualItem = null;
        if (itemName.Length == 0 || ObjectDB.instance == null || ObjectDB.instance.GetItemPrefab(itemName) == null) return;
        m_visualItem = new GameObject(itemName);
        m_visualItem.transform.SetParent(transform, false);
    }
}

public class Humanoid : MonoBehaviour
{
    public Inventory m_inventory;

    public Inventory GetInventory() { return m_inventory; }

    // Takes `amount` (at most the stack) out of the inventory and spawns it in front of the humanoid.
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (inventory == null || item == null || amount <= 0) return false;
        amount = Math.Min(amount, item.m_stack);
        if (!inventory.RemoveItem(item, amount)) return false;
        Vector3 at = transform.position + StubHierarchy.Forward(transform.rotation) + Vector3.up * 0.5f;
        ItemDrop.DropItem(item, amount, at, transform.rotation);
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public string m_lastMessage = "";
    // The pieces the hammer offers, as the last UpdateAvailablePiecesList found them.
    public List<Piece> m_availablePieces = new List<Piece>();

    public void Awake()
    {
        m_inventory = new Inventory("Inventory", null, 8, 4);
        if (m_localPlayer == null) m_localPlayer = this;
    }

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
        m_lastMessage = Localization.instance != null ? Localization.instance.Localize(msg) : msg;
    }

    // Rebuilds the list of enabled pieces from the hammer's piece table.
    public void UpdateAvailablePiecesList()
    {
        m_availablePieces.Clear();
        GameObject hammer = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Hammer") : null;
        PieceTable table = hammer != null ? hammer.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces : null;
        if (table == null) return;
        foreach (GameObject go in table.m_pieces)
        {
            Piece piece = go != null ? go.GetComponent<Piece>() : null;
            if (piece != null && piece.m_enabled) m_availablePieces.Add(piece);
        }
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    public string m_lastCenterMessage = "";
    public string m_lastTopLeftMessage = "";

    public void Awake() { instance = this; }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        text = Localization.instance != null ? Localization.instance.Localize(text) : text;
        if (amount > 0) text += " x" + amount;
        if (type == MessageType.Center) m_lastCenterMessage = text;
        else m_lastTopLeftMessage = text;
    }
}

public class UITooltip : MonoBehaviour
{
    public string m_topic = "";
    public string m_text = "";
    public RectTransform m_anchor;
    public Vector2 m_anchorOffset;

    public void Set(string topic, string text, RectTransform anchor = null, Vector2 anchorOffset = default)
    {
        Localization loc = Localization.instance;
        m_topic = loc != null ? loc.Localize(topic) : topic;
        m_text = loc != null ? loc.Localize(text) : text;
        m_anchor = anchor;
        m_anchorOffset = anchorOffset;
    }
}

public class InventoryGrid : MonoBehaviour
{
    public class Element
    {
        public Vector2i m_pos;
        public GameObject m_go;
        public TMPro.TMP_Text m_amount;
        public UITooltip m_tooltip;
        public bool m_used;
    }

    public Inventory m_inventory;
    public RectTransform m_tooltipAnchor;
    public List<Element> m_elements = new List<Element>();

    // One element a cell; each shows its item's count as "stack/max" (nothing for single items).
    public void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        if (m_inventory == null) return;
        int width = m_inventory.GetWidth(), height = m_inventory.GetHeight();
        if (m_elements.Count != width * height)
        {
            foreach (Element old in m_elements) UnityEngine.Object.Destroy(old.m_go);
            m_elements.Clear();
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    var go = new GameObject("Element " + x + "," + y);
                    go.transform.SetParent(transform, false);
                    m_elements.Add(new Element
                    {
                        m_pos = new Vector2i(x, y), m_go = go,
                        m_amount = go.AddComponent<TMPro.TMP_Text>(), m_tooltip = go.AddComponent<UITooltip>()
                    });
                }
        }
        foreach (Element e in m_elements)
        {
            e.m_used = false;
            e.m_amount.enabled = false;
            e.m_amount.text = "";
            e.m_tooltip.Set("", "");
        }
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
        {
            Element e = GetElement(item.m_gridPos.x, item.m_gridPos.y, width);
            if (e == null) continue;
            e.m_used = true;
            CreateItemTooltip(item, e.m_tooltip);
            if (item.m_shared.m_maxStackSize > 1)
            {
                e.m_amount.enabled = true;
                e.m_amount.text = item.m_stack + "/" + item.m_shared.m_maxStackSize;
            }
        }
    }

    public Element GetElement(int x, int y, int width)
    {
        int index = y * width + x;
        if (x < 0 || y < 0 || x >= width || index >= m_elements.Count) return null;
        return m_elements[index];
    }

    public void CreateItemTooltip(ItemDrop.ItemData item, UITooltip tooltip)
    {
        tooltip.Set(item.m_shared.m_name, item.GetTooltip(), m_tooltipAnchor);
    }

    // The game's drop onto a cell.
    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        if (m_inventory == null || fromInventory == null || item == null) return false;
        amount = Math.Min(amount, item.m_stack);
        if (amount <= 0) return false;
        ItemDrop.ItemData on = m_inventory.GetItemAt(pos.x, pos.y);
        if (on == item) return true;
        if (fromInventory == m_inventory)
        {
            if (on == null)
            {
                if (pos.x < 0 || pos.y < 0 || pos.x >= m_inventory.GetWidth() || pos.y >= m_inventory.GetHeight()) return false;
                if (amount < item.m_stack)
                {
                    // Part of a stack: split onto the empty cell.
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
                // Another kind: whole stacks swap cells.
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

    // What the split dialog holds.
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

    public void Show(Container container) { m_currentContainer = container; }
    public void Hide() { m_currentContainer = null; SetupDragItem(null, null, 1); }

    public void UpdateContainer(Player player)
    {
        if (m_currentContainer == null) return;
        Inventory inventory = m_currentContainer.GetInventory();
        m_containerGrid.m_inventory = inventory;
        m_containerName.text = Localization.instance != null ? Localization.instance.Localize(inventory.GetName()) : inventory.GetName();
        m_containerGrid.UpdateGui(player, m_dragItem);
    }

    // Sets the drag, or clears it when item is null.
    public void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        if (item == null) { m_dragItem = null; m_dragInventory = null; m_dragAmount = 1; return; }
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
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
