// Stand-in for assembly_valheim, part 1: hashing, Vector2i, ZPackage, ZDO, ZNetView, ZNetScene, ObjectDB, Localization.
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;

public static class StringExtensionMethods
{
    // FNV-1a: the same across runs and machines.
    public static int GetStableHashCode(this string str)
    {
        // Valheim's GetStableHashCode uses a different formula, so hash values here do not match
        // the game's, even though both are stable.
        uint h = 2166136261;
        foreach (var c in str) { h ^= c; h *= 16777619; }
        return (int)h;
    }
}

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public override string ToString() => "(" + x + ", " + y + ")";
}

public class ZPackage
{
    readonly MemoryStream m_stream = new MemoryStream();
    readonly BinaryWriter m_writer;
    readonly BinaryReader m_reader;

    public ZPackage() { m_writer = new BinaryWriter(m_stream); m_reader = new BinaryReader(m_stream); }
    public ZPackage(byte[] data) : this() { m_stream.Write(data, 0, data.Length); m_stream.Position = 0; }

    public void Write(int data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? "");
    public void Write(Vector2i v) { m_writer.Write(v.x); m_writer.Write(v.y); }

    public int ReadInt() => m_reader.ReadInt32();
    public float ReadSingle() => m_reader.ReadSingle();
    public string ReadString() => m_reader.ReadString();
    public Vector2i ReadVector2i() { int x = ReadInt(); return new Vector2i(x, ReadInt()); }

    public byte[] GetArray() { m_writer.Flush(); return m_stream.ToArray(); }
}

public class ZDO
{
    public int m_prefab;
    readonly Dictionary<int, byte[]> m_byteArrays = new Dictionary<int, byte[]>();
    public uint DataRevision { get; set; }

    public void Set(int hash, byte[] value) { m_byteArrays[hash] = value; DataRevision++; }
    public byte[] GetByteArray(int hash) => m_byteArrays.TryGetValue(hash, out byte[] v) ? v : null;
}

public static class ZDOVars { public static readonly int s_items = "items".GetStableHashCode(); }

public class ZNetView : MonoBehaviour
{
    // Set by ZNetScene.CreateObject: the saved ZDO the object wakes on.
    public static ZDO m_initZDO;
    public static bool m_useInitZDO;
    public ZDO m_zdo;

    public void Awake()
    {
        m_zdo = m_useInitZDO ? m_initZDO : new ZDO { m_prefab = GetPrefabName().GetStableHashCode() };
        m_useInitZDO = false;
        m_initZDO = null;
    }

    public string GetPrefabName() => gameObject.name.Replace("(Clone)", "");
    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    /// <summary>
    /// This is true whenever a ZDO is set, whereas Valheim checks that the ZDO's owner is the local
    /// peer.
    /// </summary>
    public bool IsOwner() => m_zdo != null;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    public void Awake()
    {
        instance = this;
        foreach (var prefab in m_prefabs)
            if (prefab != null && !m_namedPrefabs.ContainsKey(prefab.name.GetStableHashCode())) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject p) && p != null ? p : null;

    public GameObject CreateObject(ZDO zdo)
    {
        var prefab = GetPrefab(zdo.m_prefab);
        if (prefab == null) return null;
        ZNetView.m_initZDO = zdo; ZNetView.m_useInitZDO = true;

        try { return UnityEngine.Object.Instantiate(prefab); }
        finally { ZNetView.m_useInitZDO = false; ZNetView.m_initZDO = null; }
    }

    public void Destroy(GameObject go)
    {
        var nview = go.GetComponent<ZNetView>();
        // Only the view's ZDO reference is cleared here. Valheim's ZNetScene.Destroy also removes
        // the ZDO from the network's object store.
        if (nview != null) nview.m_zdo = null;
        UnityEngine.Object.Destroy(go);
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    readonly Dictionary<string, GameObject> m_byName = new Dictionary<string, GameObject>();

    public void Awake() { instance = this; UpdateRegisters(); }

    public void CopyOtherDB(ObjectDB other) { m_items = new List<GameObject>(other.m_items); UpdateRegisters(); }

    public void UpdateRegisters()
    {
        m_byName.Clear();
        foreach (var item in m_items)
        {
            if (item == null || m_byName.ContainsKey(item.name)) continue;
            m_byName[item.name] = item;
            if (item.GetComponent<ItemDrop>() is ItemDrop drop && drop != null) drop.m_itemData.m_dropPrefab = item;
        }
    }

    public GameObject GetItemPrefab(string name) => m_byName.TryGetValue(name, out GameObject p) && p != null ? p : null;
}

public class Localization
{
    public static Localization instance { get; set; }

    readonly Dictionary<string, Dictionary<string, string>> m_languages = new Dictionary<string, Dictionary<string, string>>();
    public Dictionary<string, string> m_translations = new Dictionary<string, string>();
    public string m_language = "English";
    static readonly Regex s_key = new Regex(@"\$([A-Za-z0-9_]+)");

    public Localization() => SetupLanguage("English");

    public void SetupLanguage(string language)
    {
        if (!m_languages.TryGetValue(language, out Dictionary<string, string> words))
            m_languages[language] = words = new Dictionary<string, string>();
        m_language = language;
        m_translations = words;
    }

    public string GetSelectedLanguage() => m_language;
    public void AddWord(string key, string text) => m_translations[key] = text;

    // Every $key with a word gets its word; one without stays as it is.
    public string Localize(string text) =>
        string.IsNullOrEmpty(text) ? text : s_key.Replace(text, m => m_translations.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);
}

