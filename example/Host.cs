// The example's host part: what BepInEx and the game do around the plug-in, and no more. BepInEx adds
// the plug-in to a GameObject and starts it; the game sets up its language, fills ObjectDB and ZNetScene
// with a few of its prefabs (blank placeholder art) and wakes them. The tests start it the same way.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using DeepSlots;
using UnityEngine;

public static class Host
{
    public static Plugin Plugin;
    public static string StartLog;
    static GameObject assets;

    // As BepInEx does, once a process: Awake on AddComponent, then Start. The log is kept and shown.
    public static Plugin Load()
    {
        if (Plugin != null) return Plugin;
        TextWriter console = Console.Out, log = new StringWriter();
        Console.SetOut(log);
        try
        {
            Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            typeof(Plugin).GetMethod("Start", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Plugin, null);
        }
        finally { Console.SetOut(console); }
        StartLog = log.ToString();
        Console.Write(StartLog);
        return Plugin;
    }

    // As the game does when a world starts, with every setting at its default.
    public static void World(string language = "English")
    {
        foreach (var entry in Load().Config) entry.Value.BoxedValue = entry.Value.DefaultValue;
        Localization.instance = new Localization();
        Localization.instance.SetupLanguage(language);
        bool ru = language == "Russian";
        Localization.instance.AddWord("piece_chest_wood", ru ? "Сундук" : "Chest");
        Localization.instance.AddWord("piece_chest", ru ? "Укреплённый сундук" : "Reinforced chest");

        // Prefabs are assets: they sleep under an inactive object until they are instantiated.
        assets = new GameObject("assets");
        assets.SetActive(false);
        var type = typeof(ItemDrop.ItemData.ItemType);
        var items = new[] { "Hammer:Tool:1", "Wood:Material:50", "Stone:Material:50", "Resin:Material:50", "Coins:Misc:999", "SwordBronze:OneHandedWeapon:1",
            "TrophyNeck:Trophy:20", "TrophyModBeast:Trophy:20", "TrophyDeer:Trophy:20", "TrophyGreydwarf:Trophy:20", "TrophyBlob:Trophy:20", "TrophyBoar:Trophy:20", "TrophySkeleton:Trophy:20" }
            .Select(s => s.Split(':')).Select(s => Item(s[0], (ItemDrop.ItemData.ItemType)Enum.Parse(type, s[1]), int.Parse(s[2]))).ToList();
        var table = Asset("HammerPieceTable").AddComponent<PieceTable>();
        items[0].GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table;

        var bench = Piece("piece_workbench", "Wood:10");
        bench.AddComponent<CraftingStation>().m_name = "$piece_workbench";
        var wood = Piece("piece_chest_wood", "Wood:10");
        Chest(wood, 5, 2);
        var chest = Piece("piece_chest", "Wood:10,Resin:2", bench);
        Chest(chest, 6, 4);
        var cart = Piece("Cart", "Wood:20");
        cart.AddComponent<Vagon>();
        var body = Asset("Container");
        body.transform.SetParent(cart.transform, false);
        Chest(body, 6, 3);
        var stand = Piece("itemstand", "Wood:1");
        stand.AddComponent<ItemStand>().m_name = "$piece_itemstand";
        table.m_pieces.AddRange(new[] { wood, chest, cart, stand });

        Woken<ObjectDB>("_GameMain", d => d.m_items.AddRange(items));
        Woken<ZNetScene>("_ZNetScene", s => s.m_prefabs.AddRange(items.Concat(new[] { bench, wood, chest, cart, stand })));
        Player.m_localPlayer = Woken<Player>("Player", p => { });
        Woken<InventoryGui>("InventoryGui", g => { });
        Woken<MessageHud>("MessageHud", h => { });
        Time.Frame(1f);
    }

    // A new kind of trophy in the game, as another mod adds one: the item database is copied again.
    public static void AddTrophy(string name)
    {
        var db = Asset("_GameMain2").AddComponent<ObjectDB>();
        db.m_items.AddRange(ObjectDB.instance.m_items);
        db.m_items.Add(Item(name, ItemDrop.ItemData.ItemType.Trophy, 20));
        ObjectDB.instance.CopyOtherDB(db);
    }

    // A piece built in the world from its prefab.
    public static GameObject Place(string prefab) { return UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), Vector3.zero, Quaternion.identity); }

    // The piece's area is left and entered again: it wakes on its saved ZDO and loads on the next frame.
    public static GameObject Reload(GameObject placed)
    {
        var zdo = placed.GetComponent<ZNetView>().GetZDO();
        UnityEngine.Object.Destroy(placed);
        var again = ZNetScene.instance.CreateObject(zdo);
        Time.Frame();
        return again;
    }

    // A stack of an item, as it comes out of the game's item database.
    public static ItemDrop.ItemData Give(string prefab, int stack)
    {
        var item = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_stack = stack;
        return item;
    }

    static T Woken<T>(string name, Action<T> setup) where T : Component
    {
        var go = new GameObject(name);
        go.SetActive(false);
        var component = go.AddComponent<T>();
        setup(component);
        go.SetActive(true);
        return component;
    }

    static GameObject Asset(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(assets.transform, false);
        return go;
    }

    static Sprite Blank() { return Sprite.Create(new Texture2D(64, 64), new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 100f); }

    static GameObject Item(string name, ItemDrop.ItemData.ItemType type, int maxStack)
    {
        var go = Asset(name);
        var shared = new ItemDrop.ItemData.SharedData { m_name = "$item_" + name.ToLowerInvariant(), m_itemType = type, m_maxStackSize = maxStack, m_icons = new[] { Blank() } };
        go.AddComponent<ItemDrop>().m_itemData = new ItemDrop.ItemData { m_shared = shared };
        return go;
    }

    static GameObject Piece(string name, string cost, GameObject station = null)
    {
        var go = Asset(name);
        go.AddComponent<ZNetView>();
        var piece = go.AddComponent<Piece>();
        piece.m_name = "$" + name;
        piece.m_icon = Blank();
        piece.m_craftingStation = station != null ? station.GetComponent<CraftingStation>() : null;
        piece.m_resources = cost.Split(',').Select(c => c.Split(':')).Select(c => new Piece.Requirement
            { m_resItem = Find(c[0]), m_amount = int.Parse(c[1]) }).ToArray();
        go.AddComponent<WearNTear>();
        return go;
    }

    static ItemDrop Find(string name) { return assets.GetComponentsInChildren<ItemDrop>(true).First(d => d.name == name); }

    static void Chest(GameObject go, int width, int height)
    {
        var c = go.AddComponent<Container>();
        c.m_name = go.GetComponent<Piece>()?.m_name ?? "$tool_cart";
        c.m_width = width;
        c.m_height = height;
    }
}
