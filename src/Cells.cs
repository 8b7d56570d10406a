using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace DeepSlots
{
    // A deep chest's inventory: every cell holds one kind of item with no stack limit, up to Cap.
    sealed class Box
    {
        internal Rules Rules;
        internal string Kind;                      // the kind's Id
        internal Dictionary<string, int> Fixed;    // a trophy chest's grid: each trophy's cell, from Trophies
        internal int FixedCount;
        internal bool Loading;                     // raised while the chest loads its saved items
        internal int Cap => 1000000000;            // "up to 1 billion"
    }

    // The cells of the boxes: adding, counting, saving and laying out their items.
    static class Cells
    {
        // The game's Inventory has no field for it, so the boxes are kept beside their inventories.
        static readonly ConditionalWeakTable<Inventory, Box> boxes = new ConditionalWeakTable<Inventory, Box>();

        internal static void Mark(Inventory inventory, Box box)
        {
            boxes.Remove(inventory);
            boxes.Add(inventory, box);
        }

        internal static Box Of(Inventory inventory) => inventory != null && boxes.TryGetValue(inventory, out Box box) ? box : null;

        internal static bool Is(Inventory inventory) => Of(inventory) != null;

        // The same kind as the game stacks them: name, quality and world level.
        static bool SameKind(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
            a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_worldLevel == b.m_worldLevel;

        // The cell that holds the item's kind; an item that never stacks keeps a cell of its own.
        static ItemDrop.ItemData KindCell(Inventory inventory, ItemDrop.ItemData item)
        {
            if (item.m_shared.m_maxStackSize <= 1) return null;
            foreach (var other in inventory.m_inventory) if (other != item && SameKind(other, item)) return other;
            return null;
        }

        static bool Free(Inventory inventory, int x, int y) =>
            x >= 0 && y >= 0 && x < inventory.GetWidth() && y < inventory.GetHeight() && inventory.GetItemAt(x, y) == null;

        // A trophy's own slot in a fixed grid, else the asked cell when it is free, else the first free
        // cell; x is -1 when the chest is full.
        static Vector2i FreeCell(Inventory inventory, Box box, ItemDrop.ItemData item, Vector2i asked)
        {
            var width = inventory.GetWidth();
            if (box.Fixed != null && box.Fixed.TryGetValue(item.m_shared.m_name, out int slot)) asked = new Vector2i(slot % width, slot / width);
            if (Free(inventory, asked.x, asked.y)) return asked;
            for (var y = 0; y < inventory.GetHeight(); y++)
                for (var x = 0; x < width; x++)
                    if (Free(inventory, x, y)) return new Vector2i(x, y);
            return new Vector2i(-1, -1);
        }

        internal static bool Add(Inventory inventory, Box box, ItemDrop.ItemData item) => Add(inventory, box, item, new Vector2i(-1, -1));

        // The whole item joins the cell of its kind or goes into a free cell itself; what does not fit
        // under Cap stays in the item, and the result is false.
        internal static bool Add(Inventory inventory, Box box, ItemDrop.ItemData item, Vector2i pos)
        {
            var cell = KindCell(inventory, item);
            var all = true;
            if (cell != null)
            {
                var room = box.Cap - cell.m_stack;
                if (room < item.m_stack) { cell.m_stack += room; item.m_stack -= room; all = false; }
                else cell.m_stack += item.m_stack;
            }
            else
            {
                var at = FreeCell(inventory, box, item, pos);
                if (at.x < 0) return false;
                var placed = item;
                if (item.m_stack > box.Cap) { placed = item.Clone(); placed.m_stack = box.Cap; item.m_stack -= box.Cap; all = false; }
                placed.m_gridPos = at;
                inventory.m_inventory.Add(placed);
            }
            Changed(inventory);
            return all;
        }

        // An amount of the item at x, y (or in the cell of its kind); what is placed is taken out of the
        // item. True when all of the amount is placed.
        internal static bool AddAt(Inventory inventory, Box box, ItemDrop.ItemData item, int amount, int x, int y)
        {
            amount = Math.Min(amount, item.m_stack);
            var cell = KindCell(inventory, item);
            int placed;
            if (cell != null)
            {
                placed = Math.Min(amount, box.Cap - cell.m_stack);
                cell.m_stack += placed;
            }
            else
            {
                var at = FreeCell(inventory, box, item, new Vector2i(x, y));
                if (at.x < 0) return false;
                placed = Math.Min(amount, box.Cap);
                var part = item.Clone();
                part.m_stack = placed;
                part.m_gridPos = at;
                inventory.m_inventory.Add(part);
            }
            item.m_stack -= placed;
            if (placed > 0) Changed(inventory);
            return placed == amount;
        }

        // Whether the whole stack fits (-1: the item's own stack).
        internal static bool CanAdd(Inventory inventory, Box box, ItemDrop.ItemData item, int stack)
        {
            if (stack < 0) stack = item.m_stack;
            var cell = KindCell(inventory, item);
            if (cell != null) return (long)cell.m_stack + stack <= box.Cap;
            return stack <= box.Cap && FreeCell(inventory, box, item, new Vector2i(-1, -1)).x >= 0;
        }

        // The room left in the cells of that name and world level, as the game's FindFreeStackSpace counts.
        internal static int FreeSpace(Inventory inventory, Box box, string name, float worldLevel)
        {
            long room = 0;
            foreach (var item in inventory.m_inventory)
                if (item.m_shared.m_name == name && item.m_worldLevel == (int)worldLevel && item.m_shared.m_maxStackSize > 1) room += box.Cap - item.m_stack;
            return (int)Math.Min(int.MaxValue, room);
        }

        // A stack larger than the game's stack, which an ordinary inventory cannot hold as one.
        internal static bool Oversized(ItemDrop.ItemData item) => item?.m_shared != null && item.m_stack > item.m_shared.m_maxStackSize;

        internal static bool FillAll(Inventory inventory, ItemDrop.ItemData item, Vector2i pos = default)
        {
            var count = item.m_stack;
            return Fill(inventory, item, count, pos) == count;
        }

        // Spreads count of the item over an ordinary inventory in game stacks: stacks of its kind are
        // topped up first, then free cells take new stacks from the asked one on. What is placed is
        // taken out of the item; returns how many.
        internal static int Fill(Inventory inventory, ItemDrop.ItemData item, int count, Vector2i pos)
        {
            var max = Max(item);
            var left = Math.Min(count, item.m_stack);
            var wanted = left;
            if (max > 1)
                foreach (var other in inventory.m_inventory)
                {
                    if (left == 0) break;
                    if (other == item || !SameKind(other, item) || other.m_stack >= max) continue;
                    var n = Math.Min(left, max - other.m_stack);
                    other.m_stack += n;
                    left -= n;
                }
            int width = inventory.GetWidth(), cells = width * inventory.GetHeight();
            var start = pos.x >= 0 && pos.y >= 0 ? pos.y * width + pos.x : 0;
            for (var i = 0; i < cells && left > 0; i++)
            {
                var at = (start + i) % cells;
                if (inventory.GetItemAt(at % width, at / width) != null) continue;
                var part = item.Clone();
                part.m_stack = Math.Min(left, max);
                part.m_gridPos = new Vector2i(at % width, at / width);
                inventory.m_inventory.Add(part);
                left -= part.m_stack;
            }
            var placed = wanted - left;
            item.m_stack -= placed;
            if (placed > 0) Changed(inventory);
            return placed;
        }

        // One game stack: the most a drag or a ground drop takes out of a box at once.
        internal static int Max(ItemDrop.ItemData item) => Math.Max(1, item.m_shared.m_maxStackSize);

        // The game's own change notice, which saves the chest.
        internal static void Changed(Inventory inventory) { inventory.Changed(); }

        // 999, 1.5k, 25k, 1.2M, 1B; cut, not rounded, so a cell never shows more than it holds.
        internal static string Short(int count, bool ru)
        {
            if (count < 1000) return count.ToString(CultureInfo.InvariantCulture);
            string[] units = ru ? new[] { "тыс", "млн", "млрд" } : new[] { "k", "M", "B" };
            long scale = 1;
            var unit = -1;
            while (count >= scale * 1000 && unit < units.Length - 1) { scale *= 1000; unit++; }
            long whole = count / scale, tenth = count * 10L / scale % 10;
            if (whole >= 10 || tenth == 0) return whole + units[unit];
            return whole + (ru ? "," : ".") + tenth + units[unit];
        }

        // 1,234,567; in Russian 1 234 567.
        internal static string Full(int count, bool ru)
        {
            var text = count.ToString("N0", CultureInfo.InvariantCulture);
            return ru ? text.Replace(",", " ") : text;
        }

        // The game's format holds no stack over the max stack: such stacks are lowered for its Save,
        // and the list returned puts them back.
        internal static List<(ItemDrop.ItemData, int)> Clamp(Inventory inventory)
        {
            var saved = new List<(ItemDrop.ItemData, int)>();
            foreach (var item in inventory.m_inventory)
                if (item.m_stack > item.m_shared.m_maxStackSize)
                {
                    saved.Add((item, item.m_stack));
                    item.m_stack = item.m_shared.m_maxStackSize;
                }
            return saved;
        }

        internal static void Restore(List<(ItemDrop.ItemData, int)> saved)
        {
            foreach (var (item, stack) in saved) item.m_stack = stack;
        }

        // Every cell's exact count, by kind, for ApplyCounts.
        internal static byte[] SaveCounts(Inventory inventory)
        {
            var pkg = new ZPackage();
            pkg.Write(inventory.m_inventory.Count);
            foreach (var item in inventory.m_inventory)
            {
                pkg.Write(item.m_shared.m_name);
                pkg.Write(item.m_quality);
                pkg.Write(item.m_worldLevel);
                pkg.Write(item.m_stack);
            }
            return pkg.GetArray();
        }

        // Puts the saved counts back on the loaded items; returns how many matched no item. A chest
        // saved without counts (data null) keeps its stacks.
        internal static int ApplyCounts(Inventory inventory, byte[] data)
        {
            if (data == null) return 0;
            var pkg = new ZPackage(data);
            var done = new HashSet<ItemDrop.ItemData>();
            var lost = 0;
            for (var n = pkg.ReadInt(); n > 0; n--)
            {
                var name = pkg.ReadString();
                int quality = pkg.ReadInt(), level = pkg.ReadInt(), stack = pkg.ReadInt();
                var item = inventory.m_inventory.Find(i => !done.Contains(i) && i.m_shared.m_name == name && i.m_quality == quality && i.m_worldLevel == level);
                if (item == null) { lost++; continue; }
                item.m_stack = stack;
                done.Add(item);
            }
            return lost;
        }

        // Puts a box in order and says whether anything moved: two cells of one kind become one, in a
        // fixed grid each trophy takes its slot, and items outside the grid or on a taken cell move to
        // free cells. With no free cell left an item stays where it is: nothing is ever lost.
        internal static bool Normalize(Inventory inventory, Box box)
        {
            var items = inventory.m_inventory;
            var moved = false;
            for (var i = items.Count - 1; i >= 0; i--)
            {
                var first = KindCell(inventory, items[i]);
                if (first == null) continue;
                var n = Math.Min(items[i].m_stack, box.Cap - first.m_stack);
                first.m_stack += n;
                items[i].m_stack -= n;
                if (items[i].m_stack <= 0) items.RemoveAt(i);
                moved |= n > 0;
            }
            int width = inventory.GetWidth(), cells = width * inventory.GetHeight();
            var taken = new HashSet<int>();
            var placed = new HashSet<ItemDrop.ItemData>();
            if (box.Fixed != null)
                foreach (var item in items)
                    if (box.Fixed.TryGetValue(item.m_shared.m_name, out int slot) && slot < cells && taken.Add(slot))
                    {
                        moved |= Put(item, slot % width, slot / width);
                        placed.Add(item);
                    }
            var homeless = new List<ItemDrop.ItemData>();
            foreach (var item in items)
            {
                if (placed.Contains(item)) continue;
                var p = item.m_gridPos;
                if (p.x < 0 || p.y < 0 || p.x >= width || p.y >= inventory.GetHeight() || !taken.Add(p.y * width + p.x)) homeless.Add(item);
            }
            var next = 0;
            foreach (var item in homeless)
            {
                while (next < cells && taken.Contains(next)) next++;
                if (next == cells) break;
                taken.Add(next);
                moved |= Put(item, next % width, next / width);
            }
            return moved;
        }

        static bool Put(ItemDrop.ItemData item, int x, int y)
        {
            if (item.m_gridPos.x == x && item.m_gridPos.y == y) return false;
            item.m_gridPos = new Vector2i(x, y);
            return true;
        }

        // A broken chest's items in the game's stack sizes.
        internal static IEnumerable<(ItemDrop.ItemData, int)> DropPlan(List<ItemDrop.ItemData> items)
        {
            foreach (var item in items)
                for (var left = item.m_stack; left > 0; left -= Max(item))
                    yield return (item, Math.Min(left, Max(item)));
        }

        // The rows of a fixed grid of the given width: enough for every listed trophy (and for count),
        // at least one.
        internal static int SortedRows(int count, int width)
        {
            var need = Math.Max(count, Trophies.List.Count);
            return Math.Max(1, (need + width - 1) / width);
        }
    }
}
