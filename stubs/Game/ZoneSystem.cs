// Stand-in for the game's ZoneSystem, as far as the world's global keys go; written for this project.
using System.Collections.Generic;
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    private static ZoneSystem m_instance;
    public static ZoneSystem instance { get { return m_instance; } }

    // Name (lower case) -> value; a key set without a value holds "".
    private readonly Dictionary<string, string> m_globalKeys = new Dictionary<string, string>();
    /// <summary>When true the world drops every key written to it (as some worlds are set up to).</summary>
    public bool m_dropGlobalKeys;

    private void Awake() { m_instance = this; }
    private void OnDestroy() { if (m_instance == this) m_instance = null; }

    /// <summary>Sets a key written as "name value" (or just "name").</summary>
    public void SetGlobalKey(string keyStr)
    {
        if (m_dropGlobalKeys || string.IsNullOrWhiteSpace(keyStr)) return;
        string s = keyStr.Trim();
        int space = s.IndexOf(' ');
        string name = (space < 0 ? s : s.Substring(0, space)).ToLowerInvariant();
        string value = space < 0 ? "" : s.Substring(space + 1).Trim();
        m_globalKeys[name] = value;
    }

    public bool GetGlobalKey(string name, out string value)
    {
        return m_globalKeys.TryGetValue(name.ToLowerInvariant(), out value);
    }

    /// <summary>Every key as "name value".</summary>
    public List<string> GetGlobalKeys()
    {
        var list = new List<string>();
        foreach (KeyValuePair<string, string> kv in m_globalKeys) list.Add(kv.Value.Length > 0 ? kv.Key + " " + kv.Value : kv.Key);
        list.Sort(string.CompareOrdinal);
        return list;
    }
}
