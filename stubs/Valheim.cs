// Stand-in for the game's assembly_valheim, part 1: hashing, Vector2i, ZPackage, ZDO, ZNetView, ZNetScene,
// ObjectDB and Localization. Global namespace, public members, as the game is built against (publicized).
// Only what src and the example host call; plain bodies doing the game's work.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;

public static class StringExtensionMethods
{
    // Deterministic across runs and machines (FNV-1a over the UTF-16 chars).
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint h = 2166136261;
            foreach (char c in str) { h ^= c; h *= 16777619; }
            return (int)h;
        }
    }
}

public struct Vector2i : IEquatable<Vector2i>
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public static bool operator ==(Vector2i a, Vector2i b) { return a.x == b.x && a.y == b.y; }
    public static bool operator !=(Vector2i a, Vector2i b) { return !(a == b); }
    public bool Equals(Vector2i other) { return this == other; }
    public override bool Equals(object obj) { return obj is Vector2i v && this == v; }
    public override int GetHashCode() { return x * 397 ^ y; }
    public override string ToString() { return "(" + x + ", " + y + ")"; }
}

// A byte buffer written and read in order.
public class ZPackage
{
    readonly MemoryStream m_stream = new MemoryStream();
    readonly BinaryWriter m_writer;
    readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }
    public ZPackage(byte[] data) : this()
    {
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
    }

    public void Write(int data) { m_writer.Write(data); }
    public void Write(uint data) { m_writer.Write(data); }
    public void Write(long data) { m_writer.Write(data); }
    public void Write(float data) { m_writer.Write(data); }
    public void Write(bool data) { m_writer.Write(data); }
    public void Write(string data) { m_writer.Write(data ?? ""); }
    public void Write(byte[] array) { m_writer.Write(array.Length); m_writer.Write(array); }
    public void Write(Vector2i v) { m_writer.Write(v.x); m_writer.Write(v.y); }

    public int ReadInt() { return m_reader.ReadInt32(); }
    public uint ReadUInt() { return m_reader.ReadUInt32(); }
    public long ReadLong() { return m_reader.ReadInt64(); }
    public float ReadSingle() { return m_reader.ReadSingle(); }
    public bool ReadBool() { return m_reader.ReadBoolean(); }
    public string ReadString() { return m_reader.ReadString(); }
    public byte[] ReadByteArray() { return m_reader.ReadBytes(m_reader.ReadInt32()); }
    public Vector2i ReadVector2i() { int x = ReadInt(); return new Vector2i(x, ReadInt()); }

    public byte[] GetArray() { m_writer.Flush(); return m_stream.ToArray(); }
}

// A networked object's saved data, keyed by hashed names.
public class ZDO
{
    public int m_prefab;
    readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    readonly Dictionary<int, byte[]> m_byteArrays = new Dictionary<int, byte[]>();

    // Grows with every change of the data.
    public uint DataRevision { get; set; }

    public void Set(int hash, byte[] value) { m_byteArrays[hash] = value; DataRevision++; }
    public void Set(int hash, int value) { m_ints[hash] = value; DataRevision++; }
    public void Set(int hash, string value) { m_strings[hash] = value; DataRevision++; }

    public byte[] GetByteArray(int hash) { return m_byteArrays.TryGetValue(hash, out byte[] v) ? v : null; }
    public int GetInt(int hash, int defaultValue = 0) { return m_ints.TryGetValue(hash, out int v) ? v : defaultValue; }
    public string GetString(int hash, string defaultValue = "") { return m_strings.TryGetValue(hash, out string v) ? v : defaultValue; }
}

public static class ZDOVars
{
    public static readonly int s_items = "items".GetStableHashCode();
}

public class ZNetView : MonoBehaviour
{
    // Set by ZNetScene.CreateObject while it instantiates a saved object: the ZDO the object wakes on.
    public static ZDO m_initZDO;
    public static bool m_useInitZDO;

    public ZDO m_zdo;

    public void Awake()
    {
        if (m_useInitZDO)
        {
            m_zdo = m_initZDO;
            m_useInitZDO = false;
            m_initZDO = null;
        }
        else m_zdo = new ZDO { m_prefab = GetPrefabName().GetStableHashCode() };
    }

    public string GetPrefabName() { return gameObject.name.Replace("(Clone)", ""); }
    public ZDO GetZDO() { return m_zdo; }
    public bool IsValid() { return m_zdo != null; }
    // The local peer owns what it placed (no other peers here).
    public bool IsOwner() { return m_zdo != null; }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    readonly Dictionary<string, GameObject> m_byName = new Dictionary<string, GameObject>();
    readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    public void Awake()
    {
        instance = this;
        m_byName.Clear();
        m_namedPrefabs.Clear();
        foreach (GameObject prefab in m_prefabs)
        {
            if (prefab == null || m_byName.ContainsKey(prefab.name)) continue;
            m_byName[prefab.name] = prefab;
            m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        }
    }

    public GameObject GetPrefab(string name) { return name != null && m_byName.TryGetValue(name, out GameObject p) && p != null ? p : null; }
    public GameObject GetPrefab(int hash) { return m_namedPrefabs.TryGetValue(hash, out GameObject p) && p != null ? p : null; }

    // Wakes a saved object again on its ZDO, as when its area is entered again.
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = zdo != null ? GetPrefab(zdo.m_prefab) : null;
        if (prefab == null) return null;
        ZNetView.m_initZDO = zdo;
        ZNetView.m_useInitZDO = true;
        try { return UnityEngine.Object.Instantiate(prefab); }
        finally { ZNetView.m_useInitZDO = false; ZNetView.m_initZDO = null; }
    }

    public void Destroy(GameObject go)
    {
        if (go == null) return;
        ZNetView nview = go.GetComponent<ZNetView>();
        if (nview != null) nview.m_zdo = null;
        UnityEngine.Object.Destroy(go);
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    readonly Dictionary<string, GameObject> m_byName = new Dictionary<string, GameObject>();
    readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    public void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        UpdateRegisters();
    }

    // Indexes the items and tells each item which prefab drops it.
    public void UpdateRegisters()
    {
        m_byName.Clear();
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
        {
            if (item == null || m_byName.ContainsKey(item.name)) continue;
            m_byName[item.name] = item;
            m_itemByHash[item.name.GetStableHashCode()] = item;
            ItemDrop drop = item.GetComponent<ItemDrop>();
            if (drop != null && drop.m_itemData != null) drop.m_itemData.m_dropPrefab = item;
        }
    }

    public GameObject GetItemPrefab(string name) { return name != null && m_byName.TryGetValue(name, out GameObject p) && p != null ? p : null; }
    public GameObject GetItemPrefab(int hash) { return m_itemByHash.TryGetValue(hash, out GameObject p) && p != null ? p : null; }
}

public class Localization
{
    public static Localization instance { get; set; }

    // Each language keeps its own words; m_translations are the selected language's.
    readonly Dictionary<string, Dictionary<string, string>> m_languages = new Dictionary<string, Dictionary<string, string>>();
    public Dictionary<string, string> m_translations = new Dictionary<string, string>();
    public string m_language = "English";
    static readonly Regex s_key = new Regex(@"\$([A-Za-z0-9_]+)");

    public Localization() { SetupLanguage("English"); }

    public void SetupLanguage(string language)
    {
        if (!m_languages.TryGetValue(language, out Dictionary<string, string> words))
            m_languages[language] = words = new Dictionary<string, string>();
        m_language = language;
        m_translations = words;
    }

    public string GetSelectedLanguage() { return m_language; }

    // The key comes without the "$".
    public void AddWord(string key, string text) { m_translations[key] = text; }

    // Every $key with a word gets its word; one without stays as it is.
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        return s_key.Replace(text, m => m_translations.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);
    }
}
