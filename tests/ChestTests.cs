/*
 * xUnit checks of chests that hold far larger stacks than the player's inventory: a
 * "deep_woodstore" that takes only some kinds of items, and "deep_copy_piece_chest" prefabs that
 * take anything. Each test starts a world with Host.World, places a chest by prefab name and fills
 * it with stacks from Host.Give. It then asserts on the inventory, the hover text, the grid's
 * labels and tooltips, moves made through InventoryGui, saving and reloading, and breaking the
 * chest. Settings change mid-test through Game.Setting, and some effects show only after
 * Time.Frame or Time.RunCoroutines.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class ChestTests
{
    static Container Woodstore() { Host.World(); return Game.Place("deep_woodstore"); }

    [Fact]
    public void Cells_hold_one_kind_each_with_no_stack_limit()
    {
        var chest = Woodstore();
        var store = chest.m_inventory;
        Assert.True(store.AddItem(Host.Give("Wood", 3000)));
        // The 2000 wood aimed at cell (5,3) is expected to join the 3000 already stored, not take
        // that cell, so two items remain: 5000 wood and 3000 stone at (7,3).
        Assert.True(store.AddItem(Host.Give("Wood", 2000), new Vector2i(5, 3)));
        Assert.True(store.AddItem(Host.Give("Stone", 3000), 3000, 7, 3, true));
        Assert.Equal(2, store.NrOfItems());
        Assert.Equal(3000, store.GetItemAt(7, 3).m_stack);
        Assert.True(store.CanAddItem(Host.Give("Resin", 900)));
        // Wood may only grow its own cell, whose room is 1,000,000,000 − 5000 = 999,995,000, so
        // one more than that is refused even though 30 cells are empty.
        Assert.False(store.CanAddItem(Host.Give("Wood", 1000000000 - 4999)));
        Assert.Equal(1000000000 - 5000, store.FindFreeStackSpace("$item_wood", 0));
        var grid = Game.Window(chest);
        // Labels shorten counts to "5k" and "3k", while the tooltip keeps the full number with a
        // thousands separator; the grid is 8 wide and the hover text counts 2 of 32 cells.
        Assert.Equal("5k", grid.GetElement(0, 0, 8).m_amount.text);
        Assert.Equal("3k", grid.GetElement(7, 3, 8).m_amount.text);
        Assert.EndsWith("Total: <color=orange>5,000</color>", grid.GetElement(0, 0, 8).m_tooltip.m_text);
        Assert.Contains("Cells: 2/32", chest.GetHoverText());
    }

    [Fact]
    public void Short_and_full_forms_and_the_cap()
    {
        Host.World();
        var chest = Game.Place("deep_copy_piece_chest");
        // Each count checks one label form: under 1000 as it is, 1500 as "1.5k", 25000 without
        // decimals, and 1,234,567 cut to "1.2M". The last fills a stack to the 1,000,000,000 cap,
        // so one more trophy is refused.
        var counts = new[] { ("Wood", 999), ("Stone", 1500), ("Resin", 25000), ("Coins", 1234567), ("TrophyDeer", 1000000000) };
        foreach (var (name, count) in counts) Assert.True(chest.m_inventory.AddItem(Host.Give(name, count)));
        Assert.False(chest.m_inventory.AddItem(Host.Give("TrophyDeer", 1)));
        var grid = Game.Window(chest);
        Assert.Equal(new[] { "999", "1.5k", "25k", "1.2M", "1B" }, grid.m_elements.Take(5).Select(e => e.m_amount.text));
        Assert.EndsWith("1,234,567</color>", grid.m_elements[3].m_tooltip.m_text);
    }

    [Fact]
    public void Rules_decide_what_a_chest_takes()
    {
        var store = Woodstore().m_inventory;
        Assert.True(store.AddItem(Host.Give("Wood", 10)));
        Assert.True(store.AddItem(Host.Give("Stone", 10)));
        // By default the woodstore takes wood and stone but refuses a sword, a trophy and coins,
        // and a refusal sets the message asserted next.
        Assert.False(store.AddItem(Host.Give("SwordBronze", 1)));
        Assert.Equal("This chest does not take that item", Game.Message);
        Assert.False(store.AddItem(Host.Give("TrophyDeer", 1)));
        Assert.False(store.AddItem(Host.Give("Coins", 5)));
        // The lists are expected to be split on commas and trimmed, so "Coins " matches.
        // NeverAccept beats the default, so stone is refused afterwards.
        Game.Setting("Woodstore", "AlsoAccept").BoxedValue = "Resin, Coins ";
        Game.Setting("Woodstore", "NeverAccept").BoxedValue = " Stone";
        Assert.True(store.AddItem(Host.Give("Coins", 5)));
        Assert.False(store.AddItem(Host.Give("Stone", 10)));
        // ItemTypes set to Trophy is expected to replace the default kinds: trophies are taken and
        // wood is not, while the copy chest still takes a sword.
        Game.Setting("Woodstore", "ItemTypes").BoxedValue = "Trophy";
        Assert.True(store.AddItem(Host.Give("TrophyDeer", 1)));
        Assert.False(store.AddItem(Host.Give("Wood", 1)));
        Assert.True(Game.Place("deep_copy_piece_chest").m_inventory.AddItem(Host.Give("SwordBronze", 1)));
    }

    [Fact]
    public void Items_move_in_game_stacks_swap_within_and_stay_out_without_room()
    {
        var chest = Woodstore();
        var store = chest.m_inventory;
        store.AddItem(Host.Give("Wood", 5000));
        store.AddItem(Host.Give("Stone", 3000));
        var gui = InventoryGui.instance;
        var wood = store.GetItemAt(0, 0);
        gui.m_playerGrid.m_inventory = Game.Player;
        // Dragging all 5000 wood onto a player cell moves only one stack of 50; the rest stays in
        // the chest.
        gui.SetupDragItem(wood, store, wood.m_stack);
        gui.OnSelectedItem(gui.m_playerGrid, null, new Vector2i(0, 0));
        Assert.Equal(50, Game.Player.CountItems("$item_wood"));
        // A split of 120 dropped on (4,0) is spread over several player cells, none above 50, for
        // 170 in all.
        gui.m_splitItem = wood; gui.m_splitInventory = store; gui.m_splitAmount = 120;
        gui.OnSplitOk();
        gui.OnSelectedItem(gui.m_playerGrid, null, new Vector2i(4, 0));
        Assert.Equal(170, Game.Player.CountItems("$item_wood"));
        Assert.All(Game.Player.m_inventory, i => Assert.True(i.m_stack <= 50));
        gui.SetupDragItem(wood, store, wood.m_stack);
        // The drop outside spawns a single drop of 50, so the chest has lost 50 + 120 + 50 = 220
        // wood.
        gui.OnDropOutside();
        Assert.Equal(50, ItemDrop.s_instances.Last().m_itemData.m_stack);
        Assert.Equal(5000 - 220, wood.m_stack);

        Game.Window(chest);
        // Inside the chest, wood dragged onto the stone's cell swaps places with it.
        gui.SetupDragItem(wood, store, wood.m_stack);
        gui.OnSelectedItem(gui.m_containerGrid, null, new Vector2i(1, 0));
        Assert.Equal("$item_stone", store.GetItemAt(0, 0).m_shared.m_name);
        Assert.Same(wood, store.GetItemAt(1, 0));

        var full = Game.Place("deep_copy_piece_chest_wood");
        // Ten single swords are expected to leave no room, so the player's drag is refused with a
        // message and the item stays in the player's first cell.
        for (var i = 0; i < 10; i++) full.m_inventory.AddItem(Host.Give("SwordBronze", 1));
        Game.Window(full);
        Time.Frame(1f);
        var mine = Game.Player.GetItemAt(0, 0);
        gui.SetupDragItem(mine, Game.Player, mine.m_stack);
        gui.OnSelectedItem(gui.m_containerGrid, null, new Vector2i(0, 0));
        Assert.Equal("Not enough room", Game.Message);
        Assert.Same(mine, Game.Player.GetItemAt(0, 0));
    }

    [Fact]
    public void An_oversized_stack_is_spread_over_an_ordinary_inventory()
    {
        Host.World();
        Assert.True(Game.Player.AddItem(Host.Give("Wood", 500)));
        // The 500 wood becomes ten stacks of 50 in the player's inventory.
        Assert.Equal(Enumerable.Repeat(50, 10), Game.Player.m_inventory.Select(i => i.m_stack));
    }

    [Fact]
    public void Exact_counts_survive_a_reload_and_a_narrower_grid()
    {
        var chest = Woodstore();
        var store = chest.m_inventory;
        store.AddItem(Host.Give("Wood", 5000), new Vector2i(7, 0));
        store.AddItem(Host.Give("Stone", 3000), new Vector2i(5, 2));
        // After narrowing to 5 columns and reloading, the items from columns 7 and 5 must sit
        // within the first five, with counts above 50 kept exact.
        Game.Setting("Woodstore", "Columns").BoxedValue = 5;
        var again = Host.Reload(chest.gameObject).GetComponent<Container>().m_inventory;
        Assert.Equal(5, again.GetWidth());
        Assert.Equal(5000, again.CountItems("$item_wood"));
        Assert.Equal(3000, again.CountItems("$item_stone"));
        Assert.All(again.m_inventory, i => Assert.True(i.m_gridPos.x < 5));
    }

    [Fact]
    public void A_chest_saved_without_counts_keeps_the_game_stacks()
    {
        Host.World();
        var plain = new Inventory("plain", null, 8, 4);
        plain.AddItem(Host.Give("Wood", 40));
        var pkg = new ZPackage();
        plain.Save(pkg);
        var zdo = new ZDO { m_prefab = "deep_woodstore".GetStableHashCode() };
        zdo.Set(ZDOVars.s_items, pkg.GetArray());
        var chest = ZNetScene.instance.CreateObject(zdo).GetComponent<Container>();
        // A plain Inventory writes the ordinary save format. Container reads it on the next frame,
        // so after one frame the woodstore holds the 40 wood.
        Time.Frame();
        Assert.Equal(40, chest.m_inventory.CountItems("$item_wood"));
    }

    [Fact]
    public void A_filled_chest_is_protected()
    {
        var chest = Woodstore();
        var wear = chest.GetComponent<WearNTear>();
        chest.m_inventory.AddItem(Host.Give("Wood", 100));
        // While filled, damage and removal are both refused and the hover text says so; once
        // emptied, both are allowed.
        Assert.False(wear.ApplyDamage(10f));
        Assert.False(chest.CanBeRemoved());
        Assert.Contains("Not empty: it cannot be removed", chest.GetHoverText());
        chest.m_inventory.RemoveAll();
        Assert.True(chest.CanBeRemoved());
        Assert.True(wear.ApplyDamage(10f));
    }

    [Fact]
    public void A_broken_chest_is_saved_empty_and_spills_in_game_stacks()
    {
        var chest = Woodstore();
        Game.Setting("General", "ProtectWhileFilled").BoxedValue = false;
        chest.m_inventory.AddItem(Host.Give("Wood", 500));
        chest.m_inventory.AddItem(Host.Give("Stone", 120));
        var zdo = chest.m_nview.GetZDO();
        var before = ItemDrop.s_instances.Count;
        chest.GetComponent<WearNTear>().ApplyDamage(1000f);
        // Eight drops appear right away and the rest only after coroutines run. The 500 wood and
        // 120 stone in stacks of at most 50 make 10 + 3 = 13 drops.
        Assert.Equal(8, ItemDrop.s_instances.Count - before);
        Time.RunCoroutines();
        var spilled = ItemDrop.s_instances.Skip(before).Select(d => d.m_itemData).ToList();
        Assert.Equal(13, spilled.Count);
        Assert.Equal(500, spilled.Where(i => i.m_shared.m_name == "$item_wood").Sum(i => i.m_stack));
        Assert.All(spilled, i => Assert.True(i.m_stack <= 50));
        // The ZDO fetched before the break must now load as an empty inventory.
        var saved = new Inventory("saved", null, 8, 4);
        saved.Load(new ZPackage(zdo.GetByteArray(ZDOVars.s_items)));
        Assert.Equal(0, saved.NrOfItems());
    }
}
