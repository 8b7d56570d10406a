/*
 * Checks the trophy chest: each trophy kind keeps one cell at a fixed position, and a trophy not
 * in the known list goes after the known ones. The layout follows the Columns setting once the
 * chest is reloaded, and the window title and hover text count the kinds collected. The chest's
 * item stand opens the chest with E and cycles the trophies it shows with Shift+E.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class TrophyTests
{
    // The cell of each trophy, by its prefab name.
    static string Cells(Inventory chest) =>
        string.Join(" ", chest.m_inventory.OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x).Select(i => i.m_dropPrefab.name + i.m_gridPos));

    [Fact]
    public void Trophies_stand_in_the_order_of_the_biomes_then_by_name()
    {
        Host.World();
        var chest = Game.Place("deep_trophychest").m_inventory;
        foreach (var name in new[] { "TrophyNeck", "TrophyModBeast", "TrophyDeer", "TrophyGreydwarf", "TrophyBlob", "TrophyBoar", "TrophySkeleton" })
            chest.AddItem(Host.Give(name, 1));
        // TrophyModBeast, not among the known trophies, takes the next cell after them.
        Assert.Equal("TrophyBoar(0, 0) TrophyDeer(1, 0) TrophyNeck(2, 0) TrophyGreydwarf(3, 0) TrophySkeleton(4, 0) TrophyBlob(5, 0) TrophyModBeast(6, 0)", Cells(chest));
    }

    [Fact]
    public void Trophy_chest_keeps_each_kind_in_its_cell()
    {
        Host.World();
        var container = Game.Place("deep_trophychest");
        var chest = container.m_inventory;
        Assert.Equal(8, chest.GetWidth());
        Assert.Equal(1, chest.GetHeight());
        // Asking for cell (6, 0) still puts the deer in its own cell (1, 0), and the later two
        // deer join that stack, giving the count of 3.
        Assert.True(chest.AddItem(Host.Give("TrophyDeer", 1), new Vector2i(6, 0)));
        Assert.True(chest.AddItem(Host.Give("TrophyDeer", 2)));
        Assert.True(chest.AddItem(Host.Give("TrophyModBeast", 1)));
        // Only trophies are accepted, so wood is refused.
        Assert.False(chest.AddItem(Host.Give("Wood", 1)));
        Assert.Equal("TrophyDeer(1, 0) TrophyModBeast(6, 0)", Cells(chest));
        Assert.Equal(3, chest.CountItems("$item_trophydeer"));

        Game.Setting("TrophyChest", "Columns").BoxedValue = 6;
        container = Host.Reload(container.gameObject).GetComponent<Container>();
        chest = container.m_inventory;
        // With 6 columns the chest needs a second row, and slot 6 moves to (6 mod 6, 6 div 6),
        // that is (0, 1).
        Assert.Equal(2, chest.GetHeight());
        Assert.Equal("TrophyDeer(1, 0) TrophyModBeast(0, 1)", Cells(chest));

        Game.Window(container);
        Assert.Equal("Trophy chest  2 / 7", InventoryGui.instance.m_containerName.text);
        Assert.Contains("Collected: 2 / 7", container.GetHoverText());

        // A newly added trophy takes a slot ahead of the unknown one, pushing TrophyModBeast from
        // (0, 1) to (1, 1).
        Host.AddTrophy("TrophyWolf");
        var grid = Game.Window(container);
        Assert.Equal("TrophyDeer(1, 0) TrophyModBeast(1, 1)", Cells(chest));

        var deer = chest.GetItemAt(1, 0);
        InventoryGui.instance.SetupDragItem(deer, chest, 3);
        // Dropping the dragged deer on another cell leaves it in its own cell.
        InventoryGui.instance.OnSelectedItem(grid, null, new Vector2i(4, 1));
        Assert.Equal("TrophyDeer(1, 0) TrophyModBeast(1, 1)", Cells(chest));
    }

    [Fact]
    public void Trophy_stand_opens_with_E_and_shows_trophies_with_shift()
    {
        Host.World();
        var chest = Game.Place("deep_trophychest");
        var stand = chest.GetComponent<ItemStand>();
        var player = Player.m_localPlayer;
        // Shift+E on an empty chest fails and leaves the plaque blank.
        Assert.False(stand.Interact(player, false, true));
        Assert.Equal("", stand.m_visualName);
        chest.m_inventory.AddItem(Host.Give("TrophyDeer", 1));
        chest.m_inventory.AddItem(Host.Give("TrophyBoar", 1));
        Assert.True(stand.Interact(player, false, false));
        Assert.Same(chest, InventoryGui.instance.m_currentContainer);
        // The query is lazy, so ToArray runs it once; each Shift+E moves to the next trophy in
        // cell order and wraps, giving Boar, Deer, Boar.
        var shown = Enumerable.Range(0, 3).Select(_ => { stand.Interact(player, false, true); return stand.m_visualName; });
        Assert.Equal(new[] { "TrophyBoar", "TrophyDeer", "TrophyBoar" }, shown.ToArray());
        // Showing a trophy on the plaque takes nothing out of the chest.
        Assert.Equal(2, chest.m_inventory.NrOfItems());
        Assert.Contains("Collected: 2 / 7", stand.GetHoverText());
        Assert.Contains("[Shift + E] Show a trophy on the plaque", stand.GetHoverText());
    }
}
