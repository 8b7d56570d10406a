// The example start: the plug-in in a stand-in game, in the language given (English when none). It
// prints each piece the plug-in put on the hammer, then fills a Woodstore as a player would.
using System;
using System.Linq;
using UnityEngine;

Host.World(args.Length > 0 ? args[0] : "English");
var words = Localization.instance;
var hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
foreach (var go in hammer.m_pieces.Where(p => p.name.StartsWith("deep_")))
{
    var piece = go.GetComponent<Piece>();
    var box = go.GetComponentInChildren<Container>(true);
    Console.WriteLine("{0}: {1}\n  {2}\n  cells {3}x{4}, recipe {5}, station {6}", go.name, words.Localize(piece.m_name), words.Localize(piece.m_description),
        box.m_width, box.m_height, string.Join(" ", piece.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount)),
        piece.m_craftingStation != null ? piece.m_craftingStation.name : "none");
}

var store = Host.Place("deep_woodstore").GetComponent<Container>();
store.m_inventory.AddItem(Host.Give("Wood", 5000));
store.m_inventory.AddItem(Host.Give("SwordBronze", 1));
Console.WriteLine(Player.m_localPlayer.m_lastMessage);
Console.WriteLine(store.GetHoverText());
var grid = InventoryGui.instance.m_containerGrid;
grid.m_inventory = store.m_inventory;
grid.UpdateGui(Player.m_localPlayer, null);
Console.WriteLine(grid.m_elements[0].m_amount.text + "\n" + grid.m_elements[0].m_tooltip.m_text);
