using System;
using System.Collections.Generic;
using System.Linq;

namespace DeepSlots
{
    // The Trophy chest's order: every trophy in ObjectDB, biome by biome, and each trophy's cell.
    static class Trophies
    {
        // The game's own trophies: Meadows, Black Forest, Swamp, Mountain, Plains, Mistlands, Ashlands,
        // Deep North. Trophies of other mods come after them, by name.
        static readonly string[][] Biomes =
        {
            new[] { "TrophyBoar", "TrophyDeer", "TrophyNeck", "TrophyEikthyr" },
            new[] { "TrophyGreydwarf", "TrophyGreydwarfBrute", "TrophyGreydwarfShaman", "TrophySkeleton", "TrophyGhost", "TrophyForestTroll", "TrophyTheElder" },
            new[] { "TrophyBlob", "TrophyDraugr", "TrophyDraugrElite", "TrophyLeech", "TrophySurtling", "TrophyWraith", "TrophyAbomination", "TrophySkeletonPoison", "TrophyBonemass" },
            new[] { "TrophyWolf", "TrophyFenring", "TrophyHatchling", "TrophySGolem", "TrophyUlv", "TrophyCultist", "TrophyDragonQueen" },
            new[] { "TrophyDeathsquito", "TrophyGoblin", "TrophyGoblinBrute", "TrophyGoblinShaman", "TrophyGrowth", "TrophyLox", "TrophySerpent", "TrophyGoblinKing" },
            new[] { "TrophySeeker", "TrophySeekerBrute", "TrophyTick", "TrophyGjall", "TrophyDvergr", "TrophyHare", "TrophySeekerQueen" },
            new[] { "TrophyAsksvin", "TrophyBonemawSerpent", "TrophyCharredArcher", "TrophyCharredMelee", "TrophyCharredMage", "TrophyFallenValkyrie", "TrophyMorgen", "TrophyVolture", "TrophyFader" },
            new string[0],
        };

        // The trophies' prefab names in order.
        internal static readonly List<string> List = new List<string>();
        // Each trophy's cell by its item name; filled in place, so the boxes that hold it see a new list.
        internal static Dictionary<string, int> Slots;

        internal static void Build(bool force = false)
        {
            if (ObjectDB.instance == null || (Slots != null && !force)) return;
            var names = new Dictionary<string, string>(StringComparer.Ordinal);   // prefab -> item name
            foreach (var prefab in ObjectDB.instance.m_items)
            {
                var shared = prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
                if (shared != null && shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy) names[prefab.name] = shared.m_name;
            }
            var game = Biomes.SelectMany(b => b).Where(names.ContainsKey).ToList();
            List.Clear();
            List.AddRange(game);
            List.AddRange(names.Keys.Except(game).OrderBy(n => n, StringComparer.Ordinal));
            if (Slots == null) Slots = new Dictionary<string, int>(StringComparer.Ordinal);
            Slots.Clear();
            for (var i = 0; i < List.Count; i++) if (!Slots.ContainsKey(names[List[i]])) Slots[names[List[i]]] = i;
            Plugin.Debug("trophies listed: " + List.Count);
        }

        // How many of the listed kinds the chest holds.
        internal static int Collected(Inventory inventory)
        {
            if (Slots == null) return 0;
            return inventory.m_inventory.Select(i => i.m_shared.m_name).Where(Slots.ContainsKey).Distinct().Count();
        }
    }
}
