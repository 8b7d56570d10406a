// Stand-in for ValheimUnified, another plug-in: its registry of per-inventory stack limits, which other
// plug-ins fill through StackLimits.Register.
using System;
using System.Collections.Generic;

namespace ValheimUnified
{
    public static class StackLimits
    {
        // Each owner's limit: how many of an item one cell of an inventory may hold (0: no say).
        public static readonly Dictionary<string, Func<Inventory, ItemDrop.ItemData, int>> Limits =
            new Dictionary<string, Func<Inventory, ItemDrop.ItemData, int>>();

        public static void Register(string owner, Func<Inventory, ItemDrop.ItemData, int> limit)
        {
            Limits[owner] = limit;
        }

        // The largest answer of the registered limits; 0 when none has a say.
        public static int Limit(Inventory inventory, ItemDrop.ItemData item)
        {
            int most = 0;
            foreach (Func<Inventory, ItemDrop.ItemData, int> limit in Limits.Values)
                most = Math.Max(most, limit(inventory, item));
            return most;
        }
    }
}
