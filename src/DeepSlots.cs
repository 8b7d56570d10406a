using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace DeepSlots
{
    // One kind of chest in the hammer's menu: its defaults and, once bound, its config entries.
    sealed class Kind
    {
        internal string Id;       // the prefab's name; with "$" in front, the piece's and container's name
        internal string Source;   // the prefab whose model it copies
        internal string Fallback; // used when the source is not there
        internal string IconItem;
        internal string Section;
        internal string En;
        internal string Ru;
        internal string DescEn;
        internal string DescRu;
        internal int DefColumns;
        internal int DefRows;
        // A chest whose grid is laid out from the trophy list instead of the configured rows.
        internal bool FixedLayout;
        internal string DefTypes;
        internal string DefInclude;
        internal string DefExclude;
        internal string DefRecipe;
        internal ConfigEntry<bool> Enabled;
        internal ConfigEntry<int> Columns;
        internal ConfigEntry<int> Rows;
        internal ConfigEntry<string> Types;
        internal ConfigEntry<string> Include;
        internal ConfigEntry<string> Exclude;
        internal ConfigEntry<string> Recipe;
        internal ConfigEntry<string> Station;
        internal readonly Rules Rules = new Rules();

        // A deep copy of another chest of the hammer.
        internal bool Copy;

        // The chest this kind copies, held once the prefabs are made.
        internal Piece SourcePiece;

        // The rows it shows: enough for the trophies when it keeps a fixed grid, otherwise the config,
        // or the default when the rows are not bound.
        internal int RowsNow(int width)
        {
            if (FixedLayout) return Cells.SortedRows(0, width);
            return Rows != null ? Rows.Value : DefRows;
        }

        // The piece's and container's name: the translation key itself.
        internal string Name
        {
            get { return "$" + Id; }
        }
        internal int Hash
        {
            // Stable across runs and machines, unlike string.GetHashCode.
            get { return Id.GetStableHashCode(); }
        }
        internal bool On
        {
            // All copies share one switch in the Copies section.
            get { return Copy ? Kinds.CopiesEnabled.Value : Enabled.Value; }
        }

        internal void Bind(ConfigFile config)
        {
            var ui = new ConfigurationManagerAttributes { CustomDrawer = Plugin.Stepper };
            Enabled = config.Bind(Section, "Enabled", true,
                En + " in the hammer's menu. Off: it is not built any more; the ones standing keep working.\n" +
                "«" + Ru + "» в меню молотка. Выключено: новые не строятся, стоящие работают как прежде.");
            Columns = config.Bind(Section, "Columns", DefColumns,
                new ConfigDescription("Cells in a row. Applies to a chest when it is loaded again (come back to the area or log in again); items never get lost, a narrower grid moves them to free cells.\n" +
                                      "Ячеек в ряду. Применяется к сундуку, когда он загрузится заново (вернуться в эту местность или перезайти); предметы не теряются, при более узкой сетке они переезжают в свободные ячейки.",
                    new AcceptableValueList<int>(5, 6, 7, 8), ui));
            // A fixed-grid kind binds no Rows, which stays null; RowsNow then never reads it.
            if (!FixedLayout)
                Rows = config.Bind(Section, "Rows", DefRows,
                    new ConfigDescription("Rows of cells (over 4 the game's window scrolls). Applies when the chest is loaded again.\n" +
                                          "Рядов ячеек (больше 4 - родное окно прокручивается). Применяется, когда сундук загрузится заново.",
                        new AcceptableValueList<int>(2, 3, 4, 5, 6, 7, 8, 9, 10), ui));
            Types = config.Bind(Section, "ItemTypes", DefTypes,
                "Item types it takes, comma-separated (the game's names: Material, Trophy, Consumable, Ammo, Fish...). Only stackable items, never tools, weapons or armour.\n" +
                "Типы предметов, которые он принимает, через запятую (названия игры: Material, Trophy, Consumable, Ammo, Fish...). Только стакаемые предметы, никогда инструменты, оружие и броня.");
            Include = config.Bind(Section, "AlsoAccept", DefInclude,
                "Prefab names it takes besides the types, comma-separated (e.g. Coins, Raspberry).\n" +
                "Имена префабов, которые он принимает сверх типов, через запятую (например Coins, Raspberry).");
            Exclude = config.Bind(Section, "NeverAccept", DefExclude,
                "Prefab names it never takes, comma-separated (over the types and AlsoAccept).\n" +
                "Имена префабов, которые он никогда не принимает, через запятую (важнее типов и AlsoAccept).");
            Recipe = config.Bind(Section, "Recipe", DefRecipe,
                "Price to build: Prefab:amount, comma-separated. A wrong name is left out (see the log).\n" +
                "Цена постройки: Префаб:количество через запятую. Неверное имя пропускается (см. журнал).");
            Station = config.Bind(Section, "Station", "piece_workbench",
                new ConfigDescription("The crafting station that must be near to build it; none: no station.\n" +
                                      "Станция, рядом с которой его можно строить; none - без станции.",
                    new AcceptableValueList<string>("piece_workbench", "forge", "piece_stonecutter", "piece_artisanstation", "blackforge", "piece_magetable", "none"), ui));
            // The rules take the values read at bind time; Reload has to be called to pick up
            // later changes.
            Rules.Set(Types.Value, Include.Value, Exclude.Value);
        }

        internal void Reload()
        {
            Rules.Set(Types.Value, Include.Value, Exclude.Value);
        }
    }

    static class Kinds
    {
        internal const string CopyPrefix = "deep_copy_";
        internal static ConfigEntry<bool> CopiesEnabled;
        internal static ConfigEntry<int> CopyCost;

        /// <summary>
        /// Built-in kinds come first, then the copies; a lookup returns the first match.
        /// </summary>
        internal static IEnumerable<Kind> Every()
        {
            foreach (var k in All) yield return k;
            foreach (var k in Copies) yield return k;
        }

        internal static void BindCopies(ConfigFile config)
        {
            var ui = new ConfigurationManagerAttributes { CustomDrawer = Plugin.Stepper };
            CopiesEnabled = config.Bind("Copies", "Enabled", true,
                "A Deep copy of every chest of the hammer (wooden, reinforced, black metal, personal, barrel... and other mods' chests): the same model and number of cells, but a cell has no stack limit (up to 1 billion), one kind of item per cell. Any item goes in. Off: the copies leave the hammer's menu, the ones standing keep working.\n" +
                "«Глубокая» копия каждого сундука молотка (деревянный, укреплённый, из чёрного металла, личный, бочка... и сундуки других модов): та же модель и столько же ячеек, но в ячейке нет предела стопки (до 1 млрд), один вид предмета в ячейке. Принимает любые предметы. Выключено: копии пропадают из меню молотка, стоящие работают как прежде.");
            // Index i holds i + 2, so the list runs from 2 at index 0 to 100 at index 98.
            var multipliers = new int[99];
            for (var i = 0; i < multipliers.Length; i++) multipliers[i] = i + 2;
            CopyCost = config.Bind("Copies", "CostMultiplier", 5,
                new ConfigDescription("A copy costs the original's price times this (2x to 100x), at the original's crafting station.\n" +
                                      "Копия стоит как оригинал, умноженный на это число (от 2x до 100x), у той же станции.",
                    new AcceptableValueList<int>(multipliers), ui));
        }

        internal static Kind ByContainerName(string name)
        {
            // Only a name with the mod's prefix is looked up; a copy's name starts with
            // "$deep_copy_", so copies match too.
            if (string.IsNullOrEmpty(name) || !name.StartsWith("$deep_", StringComparison.Ordinal)) return null;
            foreach (var kind in Every()) if (kind.Name == name) return kind;
            return null;
        }

        internal static Kind ByPrefab(string prefab)
        {
            // Compared with the Id, which has no "$" in front.
            foreach (var kind in Every()) if (kind.Id == prefab) return kind;
            return null;
        }

        internal static readonly Kind Wood = new Kind { Id = "deep_woodstore", Source = "piece_chest",
            IconItem = "Wood", Section = "Woodstore", En = "Woodstore", Ru = "Дровяной склад",
            DescEn = "Wood, stone, ore and other resources. Every cell keeps one kind of item with no stack limit (up to 1 billion).",
            DescRu = "Дерево, камень, руда и другие ресурсы. В каждой ячейке один вид предмета без предела стопки (до 1 млрд).",
            DefColumns = 8, DefRows = 4, DefTypes = "Material", DefInclude = "", DefExclude = "", DefRecipe = "Wood:15,Stone:10" };

        internal static readonly Kind Trophy = new Kind { Id = "deep_trophychest", Source = "itemstand",
            Fallback = "piece_chest_wood",
            IconItem = "TrophyDeer", Section = "TrophyChest", En = "Trophy chest", Ru = "Сундук трофеев",
            DescEn = "Hangs on a wall. Trophies only, every kind in one cell, as many as you have, in the order of the biomes; always a free cell for the next new kind. Shift + E shows one of its trophies on the plaque.",
            DescRu = "Вешается на стену. Только трофеи: каждый вид в одной ячейке, сколько бы их ни было, по порядку биомов; всегда есть свободная ячейка под новый вид. Shift + E - показать на подставке один из его трофеев.",
            FixedLayout = true, DefColumns = 8, DefRows = 6, DefTypes = "Trophy", DefInclude = "", DefExclude = "", DefRecipe = "Wood:10,Resin:4" };

        internal static readonly Kind[] All = { Wood, Trophy };

        // One per chest of the hammer, in the Copies section.
        internal static readonly List<Kind> Copies = new List<Kind>();
    }

    /// <summary>
    /// The configuration manager finds this class by its name and reads CustomDrawer from it.
    /// </summary>
    sealed class ConfigurationManagerAttributes
    {
        public Action<ConfigEntryBase> CustomDrawer;
    }

    // The mod's chests: their inventory is marked as a box whose cells hold one kind of item each with
    // no stack limit; these patches keep the game's saving, adding, dragging, dropping, window, hover
    // text and removal working with it. Only containers named "$deep_..." are touched.
    static class Hooks
    {
        /// <summary>
        /// Eight stacks a frame: a chest of 40 stacks is thrown out over 5 frames.
        /// </summary>
        const int SpillPerFrame = 8;

        static float lastMessage;
        static bool fromSplit;

        // A centre message to the local player, at most once every half second.
        internal static void Say(string key)
        {
            var player = Player.m_localPlayer;
            // No player, or a message less than half a second ago, and nothing is shown.
            if (player == null || Time.time - lastMessage < 0.5f) return;
            lastMessage = Time.time;
            player.Message(MessageHud.MessageType.Center, "$" + key);
        }

        // A broken chest's items are thrown on the ground from a coroutine, a few stacks a frame,
        // all around its own place.
        static IEnumerator Spill(List<ItemDrop.ItemData> items, Vector3 at)
        {
            var dropped = 0;
            var total = 0;
            foreach (var (item, count) in Cells.DropPlan(items))
            {
                // An item with no drop prefab cannot be spawned, so it is passed over and not
                // counted.
                if (item.m_dropPrefab == null) continue;
                // Half a unit above the chest's position, scattered within half a unit around it.
                var pos = at + Vector3.up * 0.5f + UnityEngine.Random.insideUnitSphere * 0.5f;
                ItemDrop.DropItem(item, count, pos, Quaternion.Euler(0f, UnityEngine.Random.Range(0, 360), 0f));
                total++;
                if (++dropped >= SpillPerFrame)
                {
                    dropped = 0;
                    yield return null;
                }
            }
            Plugin.Debug("spilled " + total + " stacks");
        }

        // Where the exact stack counts are saved beside the game's item list.
        internal static readonly int CountsKey = "welvotra_deepslots_counts".GetStableHashCode();

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        static class SceneAwake
        {
            /// <summary>
            /// Runs as a low-priority prefix, so other mods' prefixes on ZNetScene.Awake run first;
            /// the prefabs are registered before the game's Awake reads its prefab list.
            /// </summary>
            [HarmonyPriority(Priority.Low)]
            static void Prefix(ZNetScene __instance)
            {
                // Caught so a failure here does not stop the scene from waking.
                try { Prefabs.Register(__instance); }
                catch (Exception exception) { Plugin.Warn("ZNetScene: " + exception); }
            }
            /// <summary>
            /// The hammer's menu and the words need the scene's prefabs, so they come after Awake.
            /// </summary>
            static void Postfix() { Prefabs.Hammer(); Words.Refresh(); }
        }

        // A new or copied item database: the trophy list and the prefabs are made again.
        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        static class DbAwake { static void Postfix() { Trophies.Build(true); Prefabs.Refresh(); } }
        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        static class DbCopy { static void Postfix() { Trophies.Build(true); Prefabs.Refresh(); } }

        // A language set up later gets the mod's words too.
        [HarmonyPatch(typeof(Localization), "SetupLanguage")]
        static class Language
        {
            static void Postfix(Localization __instance, string language)
            {
                Words.Add(__instance, language);
            }
        }

        // The size is set before Awake makes the inventory; the inventory is marked as a box after it.
        [HarmonyPatch(typeof(Container), "Awake")]
        static class ContainerAwake
        {
            static void Prefix(Container __instance)
            {
                var kind = Kinds.ByContainerName(__instance.m_name);
                if (kind == null) return; // not one of ours
                // A copy keeps the size it was built with.
                if (kind.Copy) return;
                // Read only when a chest wakes, which is why a changed size applies only when the
                // chest is loaded again.
                __instance.m_width = kind.Columns.Value;
                // The trophy list is made first: a fixed grid's rows come from it.
                if (kind.FixedLayout) Trophies.Build();
                __instance.m_height = kind.RowsNow(kind.Columns.Value);
            }

            static void Postfix(Container __instance)
            {
                var kind = Kinds.ByContainerName(__instance.m_name);
                // Marked only when Awake actually made an inventory.
                if (kind == null || __instance.m_inventory == null) return;
                var box = new Box { Rules = kind.Rules, Kind = kind.Id };
                // With no trophies listed, the box gets no fixed grid and behaves like an ordinary
                // deep chest.
                if (kind.FixedLayout && Trophies.Slots != null && Trophies.List.Count > 0)
                {
                    box.Fixed = Trophies.Slots;
                    box.FixedCount = Trophies.List.Count;
                }
                Cells.Mark(__instance.m_inventory, box);
            }
        }

        // Saved as the game saves, with every stack clamped for the game's format; the exact counts
        // are saved beside it under CountsKey.
        [HarmonyPatch(typeof(Container), "Save")]
        static class ContainerSave
        {
            static bool Prefix(Container __instance)
            {
                var inv = __instance.m_inventory;
                if (!Cells.Is(inv)) return true;
                var zdo = __instance.m_nview?.GetZDO();
                if (zdo == null) return false;
                var pkg = new ZPackage();
                // The stacks are clamped only for the game's own Save and put back in the finally,
                // so the live chest keeps its real counts even when Save throws; a box's counts
                // can exceed what the game's format holds, so they must never be saved unclamped.
                var saved = Cells.Clamp(inv);
                try { inv.Save(pkg); }
                finally { Cells.Restore(saved); }
                zdo.Set(ZDOVars.s_items, pkg.GetArray());
                // Written after the item list, under its own key; a chest saved without this key
                // loads with the clamped stacks only.
                zdo.Set(CountsKey, Cells.SaveCounts(inv));
                // Recorded from the zdo just written, so the revision this save produced counts as
                // already seen by this chest.
                __instance.m_lastRevision = zdo.DataRevision;
                return false;
            }
        }

        // While loading, the box takes every saved item past its rules; afterwards the exact counts
        // are put back.
        [HarmonyPatch(typeof(Container), "Load")]
        static class ContainerLoad
        {
            /// <summary>
            /// Loading is raised before the game's Load adds the saved items, so the box rules
            /// cannot refuse anything already inside; the Finalizer lowers it again on every path.
            /// </summary>
            static void Prefix(Container __instance, out Box __state)
            {
                __state = Cells.Of(__instance.m_inventory);
                if (__state != null) __state.Loading = true;
            }

            static void Postfix(Container __instance, bool __result, Box __state)
            {
                if (__state == null) return;
                __state.Loading = false;
                // A failed load leaves the inventory as it was and applies no counts.
                if (!__result) return;
                var zdo = __instance.m_nview?.GetZDO();
                if (zdo == null) return;
                // The exact counts: a chest saved without them keeps the clamped stacks.
                var lost = Cells.ApplyCounts(__instance.m_inventory, zdo.GetByteArray(CountsKey));
                if (lost != 0) Plugin.Warn(__instance.name + ": " + lost + " saved counts did not match an item");
                Cells.Normalize(__instance.m_inventory, __state);
            }

            static Exception Finalizer(Exception __exception, Box __state)
            {
                // Also when Load throws, the box stops taking everything.
                if (__state != null) __state.Loading = false;
                return __exception;
            }
        }

        [HarmonyPatch(typeof(Inventory), "AddItem", new[] { typeof(ItemDrop.ItemData) })]
        static class AddItem
        {
            static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
            {
                // A null item goes on to the game's method.
                if (item == null) return true;
                var box = Cells.Of(__instance);
                if (box != null)
                {
                    // While the chest is loading its saved grid, any item goes in.
                    if (!box.Loading && !box.Rules.Accepts(item)) { Say("deep_refused"); __result = false; return false; }
                    __result = Cells.Add(__instance, box, item);
                    return false;
                }
                // A stack too big for an ordinary inventory is spread over its cells instead of
                // going in as one stack.
                if (Cells.Oversized(item)) { __result = Cells.FillAll(__instance, item); return false; }
                return true;
            }
        }

        [HarmonyPatch(typeof(Inventory), "AddItem", new[] { typeof(ItemDrop.ItemData), typeof(Vector2i) })]
        static class AddItemAt
        {
            static bool Prefix(Inventory __instance, ItemDrop.ItemData item, Vector2i pos, ref bool __result)
            {
                if (item == null) return true;
                var box = Cells.Of(__instance);
                if (box != null)
                {
                    if (!box.Loading && !box.Rules.Accepts(item)) { Say("deep_refused"); __result = false; return false; }
                    __result = Cells.Add(__instance, box, item, pos);
                    return false;
                }
                if (Cells.Oversized(item)) { __result = Cells.FillAll(__instance, item, pos); return false; }
                return true;
            }
        }

        // The five-argument one puts an amount of an item at a given cell.
        [HarmonyPatch(typeof(Inventory), "AddItem",
            new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) })]
        static class AddItemAmount
        {
            static bool Prefix(Inventory __instance, ItemDrop.ItemData item, int amount, int x, int y, ref bool __result)
            {
                if (item == null) return true;
                var box = Cells.Of(__instance);
                if (box != null)
                {
                    if (!box.Loading && !box.Rules.Accepts(item)) { Say("deep_refused"); __result = false; return false; }
                    __result = Cells.AddAt(__instance, box, item, amount, x, y);
                    return false;
                }
                // Only an amount over the item's stack size is spread here; the count is capped at
                // what the item holds (amount 500 of a stack of 300 places 300), and it succeeds
                // only when all of it is placed.
                if (Cells.Oversized(item) && amount > item.m_shared.m_maxStackSize)
                {
                    var count = Math.Min(amount, item.m_stack);
                    __result = Cells.Fill(__instance, item, count, new Vector2i(x, y)) == count;
                    return false;
                }
                return true;
            }
        }

        [HarmonyPatch(typeof(Inventory), "CanAddItem", new[] { typeof(ItemDrop.ItemData), typeof(int) })]
        static class CanAddItem
        {
            static bool Prefix(Inventory __instance, ItemDrop.ItemData item, int stack, ref bool __result)
            {
                var box = Cells.Of(__instance);
                if (box == null) return true;
                __result = Cells.CanAdd(__instance, box, item, stack);
                return false;
            }
        }

        // How many more of an item fit, counted by the box's own cells.
        [HarmonyPatch(typeof(Inventory), "FindFreeStackSpace")]
        static class FreeStackSpace
        {
            static bool Prefix(Inventory __instance, string name, float worldLevel, ref int __result)
            {
                var box = Cells.Of(__instance);
                if (box == null) return true;
                __result = Cells.FreeSpace(__instance, box, name, worldLevel);
                return false;
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "SetupDragItem")]
        static class DragItem
        {
            static void Prefix(ItemDrop.ItemData item, Inventory inventory, ref int amount)
            {
                // The split dialog's amount is left as chosen; only a plain drag is capped.
                if (item == null || fromSplit || !Cells.Is(inventory)) return;
                // A drag out of a box is capped at Cells.Max; the split dialog's amount goes through as it is.
                var max = Cells.Max(item);
                if (amount > max) amount = max;
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "OnSplitOk")]
        static class SplitOk
        {
            static void Prefix() { fromSplit = true; }
            /// <summary>
            /// As a finalizer it clears the flag even when OnSplitOk throws, so later drags are
            /// capped again.
            /// </summary>
            static void Finalizer() { fromSplit = false; }
        }

        // A drop into or out of a box is handled here: within one box the cells swap, into a box the
        // whole amount goes through its rules, out of a box it fills the other inventory.
        [HarmonyPatch(typeof(InventoryGrid), "DropItem")]
        static class GridDrop
        {
            static bool Prefix(InventoryGrid __instance, Inventory fromInventory, ItemDrop.ItemData item,
                int amount, Vector2i pos, ref bool __result)
            {
                var inventory = __instance.m_inventory;
                var toBox = Cells.Of(inventory);
                var fromBox = Cells.Of(fromInventory);
                // The game handles it when neither side is a box, or when there is no item or
                // source.
                if ((toBox == null && fromBox == null) || item == null || fromInventory == null) return true;
                // Within a fixed-grid chest nothing moves.
                if (inventory == fromInventory && toBox.Fixed != null) { __result = true; return false; }
                if (inventory == fromInventory)
                {
                    // Within one box the item takes the cell and what was there takes its old one.
                    var onCell = inventory.GetItemAt(pos.x, pos.y);
                    if (onCell != item)
                    {
                        // A swap: what was on the target cell takes the dragged item's old
                        // position, so no two items share a cell.
                        if (onCell != null) onCell.m_gridPos = item.m_gridPos;
                        item.m_gridPos = pos;
                        Cells.Changed(inventory);
                    }
                    __result = true;
                    return false;
                }
                // Never more than the stack holds: dragging 50 from a stack of 30 moves 30.
                amount = Math.Min(amount, item.m_stack);
                var before = item.m_stack;
                if (toBox != null)
                {
                    // No Loading check here; a drag always goes through the rules.
                    if (!toBox.Rules.Accepts(item)) { Say("deep_refused"); __result = false; return false; }
                    Cells.AddAt(inventory, toBox, item, amount, pos.x, pos.y);
                }
                else Cells.Fill(inventory, item, amount, pos);
                // What moved is read off how far item.m_stack fell, since AddAt and Fill take the
                // amount out of the item itself.
                var added = before - item.m_stack;
                // All of it moved: the item leaves the source; part of it: the source is refreshed.
                if (item.m_stack <= 0) fromInventory.RemoveItem(item);
                else if (added > 0) Cells.Changed(fromInventory);
                if (added < amount) Say("deep_noroom");
                // Counts as a drop only if at least one item moved; the rest stays in the source.
                __result = added > 0;
                return false;
            }
        }

        // Dropping out of a box on the ground is capped at Cells.Max.
        [HarmonyPatch(typeof(Humanoid), "DropItem")]
        static class GroundDrop
        {
            static void Prefix(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item, ref int amount)
            {
                if (item == null || !Cells.Is(inventory)) return;
                var max = Cells.Max(item);
                if (amount > max) amount = max;
            }
        }

        // After the update, every stackable item in a box shows its count in the short form (Cells.Short).
        [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
        static class GridNumbers
        {
            static void Postfix(InventoryGrid __instance)
            {
                var inventory = __instance.m_inventory;
                if (!Cells.Is(inventory)) return;
                var ru = Plugin.Russian;
                var width = inventory.GetWidth();
                foreach (var item in inventory.m_inventory)
                {
                    // Items that never stack keep the game's own look.
                    if (item.m_shared.m_maxStackSize <= 1) continue;
                    var element = __instance.GetElement(item.m_gridPos.x, item.m_gridPos.y, width);
                    if (element == null || element.m_amount == null) continue;
                    element.m_amount.enabled = true;
                    element.m_amount.text = Cells.Short(item.m_stack, ru);
                }
            }
        }

        // A fixed-grid chest's window: the owner lays the grid out again before the update, and the
        // title shows how many kinds are collected.
        [HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
        static class TrophyWindow
        {
            static void Prefix(InventoryGui __instance)
            {
                var container = __instance.m_currentContainer;
                if (container == null || !container.IsOwner()) return;
                var box = Cells.Of(container.m_inventory);
                // Only the owner rearranges the grid, and the inventory is flagged as changed only
                // when Normalize moved something.
                if (box?.Fixed != null && Cells.Normalize(container.m_inventory, box)) Cells.Changed(container.m_inventory);
            }

            static void Postfix(InventoryGui __instance)
            {
                var container = __instance.m_currentContainer;
                if (container == null || __instance.m_containerName == null) return;
                var box = Cells.Of(container.m_inventory);
                if (box?.Fixed == null) return;
                // The title reads like "Trophy chest  12 / 40": kinds collected out of the trophy
                // list's size.
                __instance.m_containerName.text = Localization.instance.Localize(container.m_inventory.GetName()) +
                    "  " + Trophies.Collected(container.m_inventory) + " / " + box.FixedCount;
            }
        }

        // The tooltip over a stackable item in a box gets its full count appended.
        [HarmonyPatch(typeof(InventoryGrid), "CreateItemTooltip")]
        static class GridTooltip
        {
            static bool Prefix(InventoryGrid __instance, ItemDrop.ItemData item, UITooltip tooltip)
            {
                if (item == null || tooltip == null || item.m_shared.m_maxStackSize <= 1) return true;
                if (!Cells.Is(__instance.m_inventory)) return true;
                var total = Localization.instance.Localize("$deep_total") + ": <color=orange>" +
                    Cells.Full(item.m_stack, Plugin.Russian) + "</color>";
                tooltip.Set(item.m_shared.m_name, item.GetTooltip(-1) + "\n\n" + total,
                    __instance.m_tooltipAnchor, default);
                return false;
            }
        }

        // The hover text of a box tells how many cells are used, and warns when it cannot be removed.
        [HarmonyPatch(typeof(Container), "GetHoverText")]
        static class Hover
        {
            static void Postfix(Container __instance, ref string __result)
            {
                var inventory = __instance.m_inventory;
                if (!Cells.Is(inventory) || __result == null) return;
                var used = inventory.NrOfItems();
                // Every cell of the grid, occupied or not: an 8 by 4 chest shows "/32".
                var total = inventory.GetWidth() * inventory.GetHeight();
                var box = Cells.Of(inventory);
                // A trophy chest reads how many of its kinds are collected instead of how full it is.
                var line = box.Fixed != null
                    ? "\n$deep_collected: " + Trophies.Collected(inventory) + " / " + box.FixedCount
                    : "\n$deep_cells: " + used + "/" + total;
                // The warning appears only when something is inside and protection is on, matching
                // the removal rule.
                if (used > 0 && Plugin.Protect.Value) line += "\n$deep_noremove";
                __result += Localization.instance.Localize(line);
            }
        }

        // The Trophy chest hangs on an item stand, whose own Interact and hover would answer the player:
        // for a stand whose Container is a box, E opens the chest and Shift + E shows the next kind of
        // trophy it holds on the plaque. Only the stand's look changes; the trophy stays in the chest.
        [HarmonyPatch(typeof(ItemStand), "Interact")]
        static class StandInteract
        {
            static bool Prefix(ItemStand __instance, Humanoid user, bool hold, bool alt, ref bool __result)
            {
                var container = __instance.GetComponent<Container>();
                if (container == null || !Cells.Is(container.m_inventory)) return true;
                if (!alt) { __result = container.Interact(user, hold, alt); return false; }
                var width = container.m_inventory.GetWidth();
                var kinds = container.m_inventory.m_inventory.Where(i => i.m_dropPrefab != null)
                    .OrderBy(i => i.m_gridPos.y * width + i.m_gridPos.x).GroupBy(i => i.m_dropPrefab.name).Select(g => g.First()).ToList();
                __result = !hold && kinds.Count > 0;
                if (!__result) return false;
                var next = kinds[(kinds.FindIndex(i => i.m_dropPrefab.name == __instance.m_visualName) + 1) % kinds.Count];
                __instance.SetVisualItem(next.m_dropPrefab.name, next.m_variant, next.m_quality);
                return false;
            }
        }

        [HarmonyPatch(typeof(ItemStand), "GetHoverText")]
        static class StandHover
        {
            static bool Prefix(ItemStand __instance, ref string __result)
            {
                var container = __instance.GetComponent<Container>();
                if (container == null || !Cells.Is(container.m_inventory)) return true;
                __result = container.GetHoverText() + Localization.instance.Localize("\n[Shift + E] $deep_show");
                return false;
            }
        }

        // With protection on, a box with something in it cannot be removed with the hammer.
        [HarmonyPatch(typeof(Container), "CanBeRemoved")]
        static class Removable
        {
            static void Postfix(Container __instance, ref bool __result)
            {
                // This only turns a permitted removal into a refused one, never the reverse.
                if (__result && Plugin.Protect.Value && Cells.Is(__instance.m_inventory) &&
                    __instance.m_inventory.NrOfItems() > 0) __result = false;
            }
        }

        // With protection on, a mod chest with something in it takes no damage.
        [HarmonyPatch(typeof(WearNTear), "ApplyDamage")]
        static class NoDamage
        {
            static bool Prefix(WearNTear __instance, ref bool __result)
            {
                if (!Plugin.Protect.Value) return true;
                var piece = __instance.m_piece;
                // The name check comes first so the component search runs only for this mod's
                // pieces.
                if (piece == null || piece.m_name == null || !piece.m_name.StartsWith("$deep_", StringComparison.Ordinal)) return true;
                var container = __instance.GetComponentInChildren<Container>();
                // An empty box, or a piece with no box inside, takes damage as usual.
                if (container == null || !Cells.Is(container.m_inventory) || container.m_inventory.NrOfItems() == 0) return true;
                // Skipping ApplyDamage with a false result means no damage is taken.
                __result = false;
                return false;
            }
        }

        // A destroyed box is emptied and saved by its owner, and its items are thrown out from a
        // coroutine.
        [HarmonyPatch(typeof(Container), "OnDestroyed")]
        static class Broken
        {
            static bool Prefix(Container __instance)
            {
                var inventory = __instance.m_inventory;
                if (!Cells.Is(inventory)) return true;
                // Only the owner empties and spills the chest; the others skip the game's handling
                // too, so each item is dropped once.
                if (!__instance.m_nview.IsOwner()) return false;
                var items = new List<ItemDrop.ItemData>();
                // The items are cloned before RemoveAll, so the list to spill survives the
                // inventory being cleared.
                foreach (var item in inventory.m_inventory) items.Add(item.Clone());
                inventory.RemoveAll();
                // Saved empty before anything is thrown out, so a reload of this chest does not
                // bring back items that are already on the ground.
                __instance.Save();
                if (items.Count > 0 && Plugin.Instance != null)
                    Plugin.Instance.StartCoroutine(Spill(items, __instance.transform.position));
                return false;
            }
        }
    }
}
