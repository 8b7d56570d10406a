using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace DeepSlots
{
    /// <summary>Builds the prefabs of the deep chests by cloning the game's pieces, and keeps their
    /// size, recipe, station and icon in step with the settings.</summary>
    internal static class Prefabs
    {
        /// <summary>
        /// Maps a kind's Id to its clone. It lives across scenes, so a prefab is made once and
        /// rebuilt only if it has been destroyed.
        /// </summary>
        internal static readonly Dictionary<string, GameObject> Built = new Dictionary<string, GameObject>(StringComparer.Ordinal);
        private static readonly Dictionary<Sprite, Sprite> badged = new Dictionary<Sprite, Sprite>();   // icon + our corner mark
        /// <summary>
        /// Refresh passes each piece's current icon to Badged on every run. This set makes an icon
        /// that is already marked come back unchanged instead of being marked a second time.
        /// </summary>
        private static readonly HashSet<Sprite> ours = new HashSet<Sprite>();                           // not to mark twice
        private static GameObject holder;
        private static Dictionary<string, GameObject> scenePrefabs;
        private const int IconSize = 128;

        internal static void Register(ZNetScene scene)
        {
            if (scene == null || scene.m_prefabs == null) return;
            scenePrefabs = new Dictionary<string, GameObject>(StringComparer.Ordinal);
            foreach (GameObject p in scene.m_prefabs) if (p != null && !scenePrefabs.ContainsKey(p.name)) scenePrefabs[p.name] = p;

            if (holder == null)
            {
                holder = new GameObject("DeepSlots prefabs");
                // Clones are parented to this inactive holder, so their components do not wake up
                // as live objects. DontDestroyOnLoad keeps the holder and the clones across scene
                // loads.
                holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(holder);
            }

            FindCopies();
            foreach (Kind k in Kinds.Every())
            {
                if (!Built.TryGetValue(k.Id, out GameObject go) || go == null)
                {
                    go = Make(k);
                    if (go == null) continue;
                    Built[k.Id] = go;
                }
                // Our name but another prefab: another mod's piece with the same name is in the way.
                if (scenePrefabs.TryGetValue(k.Id, out GameObject other) && other != go) { Plugin.Warn("prefab name taken by another mod: " + k.Id); continue; }
                // Register can run more than once, and this check keeps the prefab from being
                // listed twice.
                if (!scene.m_prefabs.Contains(go)) scene.m_prefabs.Add(go);
                scenePrefabs[k.Id] = go;
            }
            Refresh();
        }

        /// <summary>
        /// One copy for each chest on the hammer, made once. Our own pieces are skipped, and so are
        /// carts, ships and incinerators.
        /// </summary>
        private static void FindCopies()
        {
            // Copies are collected once per run. Later calls to Register reuse the list, so the
            // Ids and their order do not change.
            if (Kinds.Copies.Count > 0) return;
            if (!scenePrefabs.TryGetValue("Hammer", out GameObject hammer) || hammer == null) return;
            PieceTable list = hammer.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces;
            if (list == null) return;

            SortedSet<string> names = new SortedSet<string>(StringComparer.Ordinal);   // sorted, so the order stays the same
            foreach (GameObject o in list.m_pieces)
            {
                // Our own "deep_" pieces are skipped so that no copy is ever made of a copy.
                if (o == null || o.name.StartsWith("deep_", StringComparison.Ordinal)) continue;
                Piece piece = o.GetComponent<Piece>();
                Container box = o.GetComponentInChildren<Container>(true);
                if (piece == null || box == null || o.GetComponentInChildren<Vagon>(true) != null || o.GetComponentInChildren<Ship>(true) != null ||
                    o.GetComponentInChildren<Incinerator>(true) != null) continue;
                if (box.m_width * box.m_height <= 0) continue;
                names.Add(o.name);
            }
            foreach (string name in names)
            {
                GameObject go = scenePrefabs[name];
                Kind copy = new Kind { Id = Kinds.CopyPrefix + name, Source = name, Copy = true, SourcePiece = go.GetComponent<Piece>() };
                copy.Rules.AnyItem = true;            // a copy takes any item
                Kinds.Copies.Add(copy);
            }
            Plugin.Log(string.Format("deep copies of {0} chests: {1}", Kinds.Copies.Count, string.Join(", ", names)));
        }

        private static GameObject Make(Kind kind)
        {
            if (!scenePrefabs.TryGetValue(kind.Source, out GameObject source) || source == null)
            {
                // the source is missing: try the fallback
                if (kind.Fallback == null || !scenePrefabs.TryGetValue(kind.Fallback, out source) || source == null) { Plugin.Warn(kind.Id + ": no " + kind.Source + " in the game"); return null; }
                Plugin.Warn(kind.Id + ": no " + kind.Source + ", made from " + kind.Fallback);
            }
            GameObject go = UnityEngine.Object.Instantiate(source, holder.transform, false);
            go.name = kind.Id;
            go.transform.localPosition = Vector3.zero;

            Container c = go.GetComponentInChildren<Container>(true);
            // Only an item stand is given a new Container. Any other source without one is
            // destroyed and null is returned.
            if (c == null && go.GetComponent<ItemStand>() != null)
            {
                // A stand has no inventory: it gets a Container, with the background and the sounds
                // of the wooden chest.
                c = go.AddComponent<Container>();
                // Without a wooden chest, the new Container keeps its component defaults for
                // background and sounds.
                Container w = scenePrefabs.TryGetValue("piece_chest_wood", out GameObject core) ? core.GetComponentInChildren<Container>(true) : null;
                if (w != null)
                {
                    c.m_bkg = w.m_bkg;
                    c.m_openEffects = w.m_openEffects;
                    c.m_closeEffects = w.m_closeEffects;
                }
                ItemStand stand = go.GetComponent<ItemStand>();
                stand.m_name = kind.Name;
                stand.m_autoAttach = false;
            }
            if (c == null) { Plugin.Warn(kind.Id + ": " + kind.Source + " has no Container"); UnityEngine.Object.DestroyImmediate(go); return null; }

            c.m_name = kind.Name;
            // A copy keeps the size and privacy of its source.
            if (!kind.Copy) { c.m_width = kind.Columns.Value; c.m_height = kind.RowsNow(kind.Columns.Value); c.m_privacy = Container.PrivacySetting.Public; }
            c.m_defaultItems = new DropTable();                    // no default loot
            c.m_autoDestroyEmpty = false;                          // an empty chest stays
            c.m_destroyedLootPrefab = null;

            Piece piece = go.GetComponent<Piece>();
            if (piece != null)
            {
                piece.m_name = kind.Name;
                piece.m_description = kind.Name + "_desc";
                piece.m_enabled = true;
            }
            Plugin.Log(kind.Id + ": made from " + kind.Source);
            return go;
        }

        private static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // The running game first, then the prefabs seen at registration.
            if (ZNetScene.instance != null)
            {
                GameObject scene = ZNetScene.instance.GetPrefab(name);
                if (scene != null) return scene;
            }
            if (ObjectDB.instance != null)
            {
                GameObject obj = ObjectDB.instance.GetItemPrefab(name);
                if (obj != null) return obj;
            }
            return scenePrefabs != null && scenePrefabs.TryGetValue(name, out GameObject p) ? p : null;
        }

        /// <summary>
        /// Applies the settings to the built pieces: the copies get their source's recipe multiplied by
        /// the copy cost, its station and its marked icon; the deep chests get their size, recipe,
        /// station and icon from their own settings. Then the hammer is brought up to date.
        /// </summary>
        internal static void Refresh()
        {
            foreach (Kind k in Kinds.Copies)
            {
                if (!Built.TryGetValue(k.Id, out GameObject cgo) || cgo == null || k.SourcePiece == null) continue;
                Piece cpiece = cgo.GetComponent<Piece>();
                if (cpiece == null) continue;
                // the source's recipe, multiplied by the copy cost
                int times = Kinds.CopyCost.Value;
                // A null entry or one without an item is dropped, and an amount of 0 counts as 1.
                // With a copy cost of 3, 10 wood becomes 30 and 0 becomes 3. m_amountPerLevel is
                // not multiplied.
                cpiece.m_resources = k.SourcePiece.m_resources.Where(q => q != null && q.m_resItem != null)
                    .Select(q => new Piece.Requirement { m_resItem = q.m_resItem, m_amount = Math.Max(1, q.m_amount) * times, m_amountPerLevel = q.m_amountPerLevel, m_recover = q.m_recover }).ToArray();
                cpiece.m_craftingStation = k.SourcePiece.m_craftingStation;
                cpiece.m_icon = Badged(k.SourcePiece.m_icon);             // a corner mark on the label
            }

            foreach (Kind k in Kinds.All)
            {
                if (!Built.TryGetValue(k.Id, out GameObject go) || go == null) continue;

                Container c = go.GetComponentInChildren<Container>(true);
                if (c != null) { c.m_width = k.Columns.Value; c.m_height = k.RowsNow(k.Columns.Value); }

                Piece p = go.GetComponent<Piece>();
                if (p == null) continue;

                List<Piece.Requirement> need = new List<Piece.Requirement>();
                foreach (var (item, amount) in Rules.ParseRecipe(k.Recipe.Value))
                {
                    ItemDrop d = Find(item)?.GetComponent<ItemDrop>();
                    if (d == null) { Plugin.Warn(k.Id + ": no item " + item + " for the recipe"); continue; }
                    need.Add(new Piece.Requirement { m_resItem = d, m_amount = amount, m_recover = true });
                }
                // If the recipe is empty or none of its items exist, the chest costs 10 Wood. If
                // Wood is missing too, it costs nothing.
                if (need.Count == 0)
                {
                    ItemDrop d = Find("Wood")?.GetComponent<ItemDrop>();
                    if (d != null) need.Add(new Piece.Requirement { m_resItem = d, m_amount = 10, m_recover = true });
                }
                p.m_resources = need.ToArray();

                string station = k.Station.Value;
                // "none" means no station. A name that is not found also leaves no station, and
                // gives no warning.
                p.m_craftingStation = station == "none" ? null : Find(station)?.GetComponent<CraftingStation>();

                // If the icon item is missing, the piece keeps the icon it was cloned with.
                ItemDrop icon = Find(k.IconItem)?.GetComponent<ItemDrop>();
                if (icon != null && icon.m_itemData?.m_shared?.m_icons != null && icon.m_itemData.m_shared.m_icons.Length > 0)
                    p.m_icon = icon.m_itemData.m_shared.m_icons[0];

                p.m_icon = Badged(p.m_icon);
            }
            Hammer();
        }

        /// <summary>
        /// The game's icon with our mark in a corner. The sprite is cut out of its atlas and read back,
        /// the mark is drawn on it, and a new sprite is made - cached, so that two kinds built on the
        /// same icon share one.
        /// </summary>
        internal static Sprite Badged(Sprite icon)
        {
            if (icon == null || ours.Contains(icon)) return icon;
            if (badged.TryGetValue(icon, out Sprite done) && done != null) return done;
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return icon;   // -batchmode: nobody sees the hammer list

            RenderTexture target = null, previous = RenderTexture.active;
            try
            {
                Texture2D tex = icon.texture;
                if (tex == null) return icon;
                Rect rc;
                // textureRect throws for a tightly packed sprite, and rect is used instead.
                try { rc = icon.textureRect; } catch { rc = icon.rect; }
                target = RenderTexture.GetTemporary(IconSize, IconSize, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                RenderTexture.active = target; GL.Clear(true, true, Color.clear);
                // Scale and offset are in UV units, so only the sprite's own rectangle of the
                // atlas is stretched to 128×128. A 64×64 sprite at (128,0) in a 512 atlas gives a
                // scale of 0.125 and an offset of (0.25,0).
                Graphics.Blit(tex, target, new Vector2(rc.width / tex.width, rc.height / tex.height), new Vector2(rc.x / tex.width, rc.y / tex.height));
                // Blit may leave another target active, and ReadPixels reads from the active one.
                RenderTexture.active = target;
                Texture2D img = new Texture2D(IconSize, IconSize, TextureFormat.RGBA32, false) { name = "deep_icon_" + icon.name, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
                img.ReadPixels(new Rect(0, 0, IconSize, IconSize), 0, 0, false);
                Color32[] px = img.GetPixels32(); byte[] raw = new byte[px.Length * 4];
                // GetPixels32 gives the bottom row first, so SlotBadge is called with bottomUp =
                // true.
                for (int i = 0; i < px.Length; i++) { Color32 c = px[i]; raw[i * 4] = c.r; raw[i * 4 + 1] = c.g; raw[i * 4 + 2] = c.b; raw[i * 4 + 3] = c.a; }
                SlotBadge.Apply(raw, IconSize, true);
                for (int i = 0; i < px.Length; i++) px[i] = new Color32(raw[i * 4], raw[i * 4 + 1], raw[i * 4 + 2], raw[i * 4 + 3]);
                // Uploads without mipmaps and drops the CPU copy, so this texture cannot be read
                // back later.
                img.SetPixels32(px); img.Apply(false, true);
                // scaled so the sprite keeps the size of the original
                Sprite made = Sprite.Create(img, new Rect(0, 0, IconSize, IconSize), new Vector2(0.5f, 0.5f), icon.pixelsPerUnit * IconSize / Mathf.Max(1f, rc.width));
                made.name = img.name;
                badged[icon] = made; ours.Add(made);
                return made;
            }
            catch (Exception e) { Plugin.Warn("icon badge for " + icon.name + ": " + e.Message); badged[icon] = icon; return icon; }
            finally { RenderTexture.active = previous; if (target != null) RenderTexture.ReleaseTemporary(target); }
        }

        /// <summary>Adds the enabled pieces to the hammer and removes the disabled ones.</summary>
        internal static void Hammer()
        {
            // Works through ObjectDB and does nothing until it has a Hammer with a piece table.
            GameObject hammer = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Hammer") : null;
            PieceTable table = hammer != null ? hammer.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces : null;
            if (table == null) return;

            bool changed = false;
            foreach (Kind k in Kinds.Every())
            {
                if (!Built.TryGetValue(k.Id, out GameObject go) || go == null) continue;
                bool on = k.On, has = table.m_pieces.Contains(go);
                // Only k.On decides whether a piece is shown on the hammer.
                if (on && !has) { table.m_pieces.Add(go); changed = true; }
                else if (!on && has) { table.m_pieces.Remove(go); changed = true; }
            }
            if (!changed) return;
            // Rebuild the player's list of available pieces so the change shows at once.
            Player player = Player.m_localPlayer;
            if (player != null) Traverse.Create(player).Method("UpdateAvailablePiecesList").GetValue();
        }
    }
}
