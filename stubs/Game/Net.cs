// Stand-in for the game's network layer (ZNet, ZNetPeer, ZNetView, ZDO, ZRpc, ZPackage, ZRoutedRpc and
// the game's stable string hash); written for this project. Everything runs in one process: a
// connection is a pair of ZRpc ends joined in memory.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>The game's deterministic string hash (the same on every machine and run), used for ZDO keys and item names.</summary>
public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            // Two interleaved streams over even and odd characters, combined at the end.
            int h1 = 5381;
            int h2 = h1;
            for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
            {
                h1 = ((h1 << 5) + h1) ^ str[i];
                if (i == str.Length - 1 || str[i + 1] == '\0')
                {
                    break;
                }
                h2 = ((h2 << 5) + h2) ^ str[i + 1];
            }
            return h1 + h2 * 1566083941;
        }
    }
}

/// <summary>A growable byte buffer read and written in order, as the game sends it over the wire.</summary>
public class ZPackage
{
    private MemoryStream m_stream = new MemoryStream();
    private BinaryWriter m_writer;
    private BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_writer.Write(data);
        m_stream.Position = 0;
    }

    public void Write(string data) { m_writer.Write(data); }
    public string ReadString() { return m_reader.ReadString(); }
    public void SetPos(int pos) { m_stream.Position = pos; }
    public int Size() { m_writer.Flush(); return (int)m_stream.Length; }
    public byte[] GetArray() { m_writer.Flush(); return m_stream.ToArray(); }
}

/// <summary>
/// One end of a connection. Invoke at one end runs the handler registered under that name at the
/// other end, with its own copy of each package (read from the start), as if sent over the wire.
/// </summary>
public class ZRpc
{
    private ZRpc m_other;
    private bool m_open;
    private readonly Dictionary<string, Action<ZRpc, object[]>> m_functions = new Dictionary<string, Action<ZRpc, object[]>>();

    /// <summary>A connected pair of ends (the host's part makes connections with it).</summary>
    public static void Pair(out ZRpc a, out ZRpc b)
    {
        a = new ZRpc();
        b = new ZRpc();
        a.m_other = b;
        b.m_other = a;
        a.m_open = b.m_open = true;
    }

    public bool IsConnected() { return m_open && m_other != null && m_other.m_open; }

    /// <summary>Closes the connection at both ends; later invokes are dropped.</summary>
    public void Close()
    {
        m_open = false;
        if (m_other != null) m_other.m_open = false;
    }

    public void Register<T>(string name, Action<ZRpc, T> f)
    {
        m_functions[name] = (rpc, args) => f(rpc, args.Length > 0 && args[0] is T t ? t : default(T));
    }

    public void Unregister(string name) { m_functions.Remove(name); }

    public void Invoke(string method, params object[] parameters)
    {
        if (!IsConnected()) return;
        object[] copy = new object[parameters == null ? 0 : parameters.Length];
        for (int i = 0; i < copy.Length; i++)
        {
            // A package arrives as a fresh copy positioned at its start.
            copy[i] = parameters[i] is ZPackage p ? new ZPackage(p.GetArray()) : parameters[i];
        }
        m_other.Receive(method, copy);
    }

    private void Receive(string method, object[] args)
    {
        // A name nobody registered at this end is dropped, as the game drops unknown rpcs.
        if (m_functions.TryGetValue(method, out Action<ZRpc, object[]> f)) f(this, args);
    }
}

/// <summary>The game's routed-rpc hub; only its existence matters here (it marks a running world).</summary>
public class ZRoutedRpc
{
    public static ZRoutedRpc instance;

    public ZRoutedRpc()
    {
        instance = this;
    }
}

/// <summary>A connected peer: the server seen from a client, or a client seen from the server.</summary>
public class ZNetPeer
{
    public ZRpc m_rpc;
    public bool m_server;
    public long m_uid;

    public ZNetPeer(ZRpc rpc, bool server)
    {
        m_rpc = rpc;
        m_server = server;
    }

    /// <summary>Ready once the handshake gave it an id and while its connection is open.</summary>
    public bool IsReady() { return m_uid != 0 && m_rpc != null && m_rpc.IsConnected(); }
}

/// <summary>The network session: server or client, dedicated or not, its peers and admins.</summary>
public class ZNet : MonoBehaviour
{
    private static ZNet m_instance;
    public static ZNet instance { get { return m_instance; } }

    public bool m_isServer;
    public bool m_isDedicated;
    /// <summary>This session's id; ZDOs owned by it are ours.</summary>
    public long m_uid;
    /// <summary>This machine's identity as the admin list names it.</summary>
    public string m_hostId = "";
    public List<string> m_adminList = new List<string>();
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    private void Awake() { m_instance = this; }

    private void OnDestroy()
    {
        foreach (ZNetPeer peer in m_peers)
        {
            if (peer.m_rpc != null) peer.m_rpc.Close();
        }
        // The routed-rpc hub lives and dies with the session.
        if (m_instance == this)
        {
            m_instance = null;
            ZRoutedRpc.instance = null;
        }
    }

    private void Update()
    {
        // A closed connection drops its peer.
        m_peers.RemoveAll(peer => peer.m_rpc == null || !peer.m_rpc.IsConnected());
    }

    public bool IsServer() { return m_isServer; }
    public bool IsDedicated() { return m_isDedicated; }
    public List<ZNetPeer> GetPeers() { return m_peers; }

    public bool LocalPlayerIsAdminOrHost()
    {
        return m_isServer || m_adminList.Contains(m_hostId);
    }

    public ZNetPeer GetServerPeer()
    {
        if (m_isServer) return null;
        foreach (ZNetPeer peer in m_peers)
        {
            if (peer.m_server) return peer;
        }
        return null;
    }

    public ZRpc GetServerRPC()
    {
        ZNetPeer peer = GetServerPeer();
        return peer != null ? peer.m_rpc : null;
    }
}

/// <summary>A networked object's shared data: string fields under hashed names, and the session that owns it.</summary>
public class ZDO
{
    // Hash -> name, only so the host can print fields by name.
    private static readonly Dictionary<int, string> s_names = new Dictionary<int, string>();
    private readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    public long m_owner;

    public static int RegisterName(string name)
    {
        int hash = name.GetStableHashCode();
        s_names[hash] = name;
        return hash;
    }

    /// <summary>The name a hash was registered under, or "#hash".</summary>
    public static string NameOf(int hash)
    {
        return s_names.TryGetValue(hash, out string name) ? name : "#" + hash;
    }

    public bool IsOwner() { return ZNet.instance != null && m_owner == ZNet.instance.m_uid; }

    public string GetString(int hash, string defaultValue = "")
    {
        return m_strings.TryGetValue(hash, out string v) ? v : defaultValue;
    }

    public string GetString(string name, string defaultValue = "") { return GetString(name.GetStableHashCode(), defaultValue); }

    public void Set(int hash, string value) { m_strings[hash] = value; }

    public void Set(string name, string value) { Set(RegisterName(name), value); }

    /// <summary>Every field, by name where known, in a stable order (for printing).</summary>
    public List<KeyValuePair<string, string>> FieldsByName()
    {
        var list = new List<KeyValuePair<string, string>>();
        foreach (KeyValuePair<int, string> kv in m_strings) list.Add(new KeyValuePair<string, string>(NameOf(kv.Key), kv.Value));
        list.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));
        return list;
    }
}

/// <summary>Ties a scene object to its ZDO; without one (the menu's preview) it is not valid.</summary>
public class ZNetView : MonoBehaviour
{
    public ZDO m_zdo;

    public ZDO GetZDO() { return m_zdo; }
    public bool IsValid() { return m_zdo != null; }
    public bool IsOwner() { return m_zdo != null && m_zdo.IsOwner(); }
}
