using System;
using System.Collections.Generic;

namespace DeepSlots
{
    // What a kind of chest takes, from its ItemTypes, AlsoAccept and NeverAccept settings.
    sealed class Rules
    {
        // A deep copy takes any item.
        internal bool AnyItem;

        HashSet<string> types = Names(""), include = Names(""), exclude = Names("");

        internal void Set(string types, string include, string exclude)
        {
            this.types = Names(types);
            this.include = Names(include);
            this.exclude = Names(exclude);
        }

        // Only stackable items; NeverAccept wins over AlsoAccept and the types.
        internal bool Accepts(ItemDrop.ItemData item)
        {
            if (AnyItem) return true;
            if (item?.m_shared == null || item.m_shared.m_maxStackSize <= 1) return false;
            var prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : "";
            if (exclude.Contains(prefab)) return false;
            return include.Contains(prefab) || types.Contains(item.m_shared.m_itemType.ToString());
        }

        // "Prefab:amount, ..." in order; an entry without a whole amount above 0 is left out.
        internal static List<(string, int)> ParseRecipe(string text)
        {
            var recipe = new List<(string, int)>();
            foreach (var entry in (text ?? "").Split(','))
            {
                var parts = entry.Split(':');
                if (parts.Length != 2 || parts[0].Trim().Length == 0) continue;
                if (int.TryParse(parts[1].Trim(), out int amount) && amount > 0) recipe.Add((parts[0].Trim(), amount));
            }
            return recipe;
        }

        static HashSet<string> Names(string list)
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var name in (list ?? "").Split(',')) if (name.Trim().Length > 0) names.Add(name.Trim());
            return names;
        }
    }
}
