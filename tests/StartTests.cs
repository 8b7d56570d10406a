/*
 * Runs the plugin inside a hosted game world and checks what a player would meet: settings bound
 * and logged at start, the stack limit handed to ValheimUnified, the settings stepper, the hammer
 * pieces with their costs and icons, and localized text. Each test calls Host.World first, and the
 * Game helpers read the live singletons (ObjectDB, the local player, InventoryGui), so they are
 * only valid after that call. Tests run one at a time because they share those singletons and the
 * plugin's configuration.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Every helper looks the value up again on each call, so a read after a setting change sees the
/// refreshed hammer and pieces.
/// </summary>
static class Game
{
    public static ConfigEntryBase Setting(string section, string key) => Host.Plugin.Config[section, key];
    public static PieceTable Hammer => ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
    /// <summary>
    /// Yields null when no hammer piece has that name, so Cost on such a name fails with a
    /// NullReferenceException rather than returning an empty string.
    /// </summary>
    public static Piece OnHammer(string name) => Hammer.m_pieces.FirstOrDefault(p => p.name == name)?.GetComponent<Piece>();
    /// <summary>
    /// Lists requirements in hammer order as item:amount joined by spaces; a woodstore needing 15
    /// wood and 10 stone gives "Wood:15 Stone:10".
    /// </summary>
    public static string Cost(string name) => string.Join(" ", OnHammer(name).m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount));
    public static Inventory Player => global::Player.m_localPlayer.GetInventory();
    public static string Message => global::Player.m_localPlayer.m_lastMessage;

    // A chest placed in the world, loaded on its first frame.
    public static Container Place(string prefab)
    {
        var container = Host.Place(prefab).GetComponent<Container>();
        Time.Frame(1f);
        return container;
    }

    // The chest's window as the player sees it: each cell's amount and tooltip.
    public static InventoryGrid Window(Container container)
    {
        var gui = InventoryGui.instance;
        // Interact comes first because it makes this the open container; UpdateContainer then
        // fills the grid cells with current amounts and tooltips.
        container.Interact(global::Player.m_localPlayer, false, false);
        gui.UpdateContainer(global::Player.m_localPlayer);
        return gui.m_containerGrid;
    }
}

public class StartTests
{
    [Fact]
    public void Start_binds_the_settings_patches_and_logs()
    {
        Host.World();
        Assert.Contains("Deep Slots 0.1.1", Host.StartLog);
        foreach (var section in new[] { "General", "Woodstore", "TrophyChest", "Copies" })
            Assert.Contains(Host.Plugin.Config, e => e.Key.Section == section);
        // The plugin's GUID among the owners of the Container.Awake patch shows its Harmony
        // patches were applied during start.
        Assert.Contains(DeepSlots.Plugin.Guid, Harmony.GetPatchInfo(AccessTools.Method(typeof(Container), "Awake")).Owners);
    }

    [Fact]
    public void ValheimUnified_gets_the_deep_chests_limit()
    {
        Host.World();
        // The registered limit is a function of an inventory and an item that returns that item's
        // stack limit there.
        var limit = ValheimUnified.StackLimits.Limits[DeepSlots.Plugin.Guid];
        var store = Game.Place("deep_woodstore").m_inventory;
        // Only wood inside the woodstore gets the large limit; other items there, and wood in the
        // player's own inventory, get 0.
        Assert.Equal(1000000000, limit(store, Host.Give("Wood", 1)));
        Assert.Equal(0, limit(store, Host.Give("SwordBronze", 1)));
        Assert.Equal(0, limit(store, Host.Give("TrophyDeer", 1)));
        Assert.Equal(0, limit(Game.Player, Host.Give("Wood", 1)));
    }

    // As the configuration manager does: the drawer found on the setting's tags.
    static void Draw(ConfigEntryBase entry, string click)
    {
        // The GUI record is cleared first so Drawn holds only this draw's output, and the click
        // text picks the button that reads as pressed.
        GUILayout.Reset();
        GUILayout.Click(click);
        // The tag is matched by type name and its CustomDrawer read by reflection, the way the
        // configuration manager finds a custom drawer.
        var tag = entry.Description.Tags.First(t => t.GetType().Name == "ConfigurationManagerAttributes");
        ((Action<ConfigEntryBase>)tag.GetType().GetField("CustomDrawer").GetValue(tag))(entry);
    }

    [Fact]
    public void Stepper_steps_both_ways_wraps_and_refreshes_the_pieces()
    {
        Host.World();
        var columns = Game.Setting("Woodstore", "Columns");
        // "›" gives 5 and then "‹" from 5 gives 8, so 5 is the bottom of the range and stepping
        // below it wraps to the top.
        Draw(columns, "›");
        Assert.Equal(5, columns.BoxedValue);
        // The hammer's prefab width changes at once, without rebuilding the world.
        Assert.Equal(5, Game.OnHammer("deep_woodstore").GetComponent<Container>().m_width);
        Draw(columns, "‹");
        Assert.Equal(8, columns.BoxedValue);
        Assert.Contains(GUILayout.Drawn, d => d.Kind == "Label" && d.Text == "8");
    }

    [Fact]
    public void Scene_wake_builds_the_pieces_and_a_copy_of_each_chest()
    {
        Host.World();
        var names = Game.Hammer.m_pieces.Select(p => p.name).ToList();
        // Deep pieces appear on the hammer in this fixed order, each copy following its plain
        // chest.
        Assert.Equal(new[] { "deep_woodstore", "deep_trophychest", "deep_copy_piece_chest", "deep_copy_piece_chest_wood" },
            names.Where(n => n.StartsWith("deep_")));
        var trophy = Game.OnHammer("deep_trophychest");
        Assert.NotNull(trophy.GetComponent<ItemStand>());
        Assert.Equal("$deep_trophychest", trophy.GetComponent<Container>().m_name);
        Assert.Equal(5, Game.OnHammer("deep_copy_piece_chest_wood").GetComponent<Container>().m_width);
    }

    [Fact]
    public void Hammer_shows_recipes_stations_and_follows_the_settings()
    {
        Host.World();
        Assert.Equal("Wood:15 Stone:10", Game.Cost("deep_woodstore"));
        Assert.Equal("piece_workbench", Game.OnHammer("deep_woodstore").m_craftingStation.name);
        Assert.Equal("Wood:50 Resin:10", Game.Cost("deep_copy_piece_chest"));
        Assert.Null(Game.OnHammer("deep_copy_piece_chest_wood").m_craftingStation);
        // An unknown item name in the recipe is dropped rather than failing the whole recipe, and
        // "none" clears the crafting station.
        Game.Setting("Woodstore", "Recipe").BoxedValue = "Nothing:5,Wood:x";
        Game.Setting("Woodstore", "Station").BoxedValue = "none";
        Game.Setting("Copies", "CostMultiplier").BoxedValue = 2;
        Assert.Equal("Wood:10", Game.Cost("deep_woodstore"));
        Assert.Null(Game.OnHammer("deep_woodstore").m_craftingStation);
        // Copy costs follow CostMultiplier live, turning Wood:50 Resin:10 into Wood:20 Resin:4.
        Assert.Equal("Wood:20 Resin:4", Game.Cost("deep_copy_piece_chest"));
        Game.Setting("Woodstore", "Enabled").BoxedValue = false;
        Game.Setting("Copies", "Enabled").BoxedValue = false;
        // Disabling a section takes its pieces off the hammer; turning off Copies removes both
        // copies at once.
        Assert.Equal(new[] { "deep_trophychest" }, Game.Hammer.m_pieces.Select(p => p.name).Where(n => n.StartsWith("deep_")));
    }

    // An icon that can't be read back directly is drawn into a target and read from there.
    static Color32[] Pixels(Sprite icon)
    {
        var target = RenderTexture.GetTemporary(128, 128, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        // A scale of (1, 1) with zero offset copies the whole icon, stretched onto the 128 by 128
        // target.
        Graphics.Blit(icon.texture, target, new Vector2(1f, 1f), Vector2.zero);
        // ReadPixels reads from the active render texture, so the target must be active first and
        // is cleared afterwards.
        RenderTexture.active = target;
        var read = new Texture2D(128, 128);
        read.ReadPixels(new Rect(0, 0, 128, 128), 0, 0, false);
        RenderTexture.active = null;
        // Pixels come back row by row from the bottom left, so index y * 128 + x; 17 * 128 + 110
        // is x 110, y 17, near the bottom right.
        return read.GetPixels32();
    }

    [Fact]
    public void Every_deep_icon_gets_the_corner_mark()
    {
        Host.World();
        foreach (var piece in Game.Hammer.m_pieces.Where(p => p.name.StartsWith("deep_")).Select(p => p.GetComponent<Piece>()))
        {
            var px = Pixels(piece.m_icon);
            Assert.True(px[17 * 128 + 110].a > 200, piece.name);    // bottom right: the plate
            Assert.Equal(0, px[117 * 128 + 10].a);                  // top left: the blank icon
        }
    }

    [Fact]
    public void Words_follow_the_language()
    {
        // Starting in Russian checks translated names and descriptions as well as number
        // formatting.
        Host.World("Russian");
        var words = Localization.instance;
        Assert.Equal("Дровяной склад", words.Localize(Game.OnHammer("deep_woodstore").m_name));
        Assert.Equal("Глубокая копия: Сундук", words.Localize(Game.OnHammer("deep_copy_piece_chest_wood").m_name));
        Assert.StartsWith("Вешается на стену", words.Localize(Game.OnHammer("deep_trophychest").m_description));
        var store = Game.Place("deep_woodstore");
        store.m_inventory.AddItem(Host.Give("SwordBronze", 1));
        Assert.Equal("Этот сундук не принимает такой предмет", Game.Message);
        // The 1500 wood lands in one cell, which the hover text reports as one of 32 cells used.
        store.m_inventory.AddItem(Host.Give("Wood", 1500));
        Assert.Contains("Ячейки: 1/32", store.GetHoverText());
        var cell = Game.Window(store).m_elements[0];
        // The cell shows a shortened amount while its tooltip keeps the full total with a
        // digit-group space.
        Assert.Equal("1,5тыс", cell.m_amount.text);
        Assert.EndsWith("Всего: <color=orange>1 500</color>", cell.m_tooltip.m_text);
    }
}
