// Stand-in for ValheimUnified, another plug-in: its registry of per-inventory stack limits.
using System;
using System.Collections.Generic;

namespace ValheimUnified
{
    public static class StackLimits
    {
        // Each owner's limit: how many of an item one cell may hold (0: no say).
        public static readonly Dictionary<string, Func<Inventory, ItemDrop.ItemData, int>> Limits = new Dictionary<string, Func<Inventory, ItemDrop.ItemData, int>>();

        public static void Register(string owner, Func<Inventory, ItemDrop.ItemData, int> limit) => Limits[owner] = limit;
    }
}
