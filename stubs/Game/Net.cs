/*
 * Stand-in for the game's networking, which can't be had here: ZNet, peers, ZDOs that keep their
 * values, ZPackages that read back what was written, and ZRoutedRpc delivering in this process to
 * the handlers registered here. A package sent to the server's peer runs as the server: while it
 * runs, ZNet.IsServer() is true and ZDOMan.GetSessionID() is the server's id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public struct ZDOID : IEquatable<ZDOID>
{
    public long UserID;
    public uint ID;
    public ZDOID(long user, uint id) { UserID = user; ID = id; }
    public static readonly ZDOID None = new ZDOID(0, 0);
    public bool IsNone() => UserID == 0 && ID == 0;
    public bool Equals(ZDOID o) => UserID == o.UserID && ID == o.ID;
    public override bool Equals(object o) => o is ZDOID z && Equals(z);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public static class ZDOVars
{
    public const string s_owner = "owner", s_ownerName = "ownerName", s_items = "items", s_playerID = "playerID";
}

public class ZDO
{
    public ZDOID m_uid;
    private long _owner;
    private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

    private T Get<T>(string key, T def) => _values.TryGetValue(key, out var v) && v is T t ? t : def;
    public void Set(string key, long v) => _values[key] = v;
    public void Set(string key, int v) => _values[key] = v;
    public void Set(string key, bool v) => _values[key] = v;
    public void Set(string key, string v) => _values[key] = v;
    public void Set(string key, byte[] v) => _values[key] = v;
    public long GetLong(string key, long def = 0) => Get(key, def);
    public int GetInt(string key, int def = 0) => Get(key, def);
    public bool GetBool(string key, bool def = false) => Get(key, def);
    public string GetString(string key, string def = "") => Get(key, def);
    public byte[] GetByteArray(string key, byte[] def = null) => Get(key, def);
    public void SetOwner(long uid) => _owner = uid;
    public bool IsOwner() => _owner == ZDOMan.GetSessionID();
}

public class ZDOMan
{
    public static ZDOMan instance;
    private readonly Dictionary<ZDOID, ZDO> _zdos = new Dictionary<ZDOID, ZDO>();
    private uint _next;

    public static long GetSessionID() => ZRoutedRpc.instance?.CurrentPeerID ?? 0;

    public ZDO CreateNewZDO(Vector3 position)
    {
        // The position argument is not stored here, while the game's ZDO keeps the position it was
        // created at.
        var zdo = new ZDO { m_uid = new ZDOID(GetSessionID(), ++_next) };
        zdo.SetOwner(GetSessionID());
        _zdos[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => _zdos.TryGetValue(id, out var z) ? z : null;

    /// <summary>Removes the ZDO; the object that shows it goes with it.</summary>
    public void DestroyZDO(ZDO zdo)
    {
        _zdos.Remove(zdo.m_uid);
        foreach (var view in UnityEngine.Object.FindObjectsOfType<ZNetView>().Where(v => v.GetZDO() == zdo))
        {
            view.m_zdo = null;
            UnityEngine.Object.Destroy(view.gameObject);
        }
    }
}

public class ZNetView : MonoBehaviour
{
    internal ZDO m_zdo;
    private void Awake() => m_zdo = ZDOMan.instance.CreateNewZDO(transform.position);
    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && ZDOMan.instance.GetZDO(m_zdo.m_uid) == m_zdo;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public void ClaimOwnership() => m_zdo?.SetOwner(ZDOMan.GetSessionID());
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private void Awake() => instance = this;
    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p.name == name);

    public void Destroy(GameObject go)
    {
        var zdo = go.GetComponent<ZNetView>()?.GetZDO();
        if (zdo != null) ZDOMan.instance.DestroyZDO(zdo);
        UnityEngine.Object.Destroy(go);
    }
}

public class ZNetPeer
{
    public long m_uid;
    public ZDOID m_characterID;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private void Awake() => instance = this;
    /// <summary>
    /// With no ZRoutedRpc instance this stub counts as the server, whereas the game's ZNet knows
    /// whether it was started as a server.
    /// </summary>
    public bool IsServer() => ZRoutedRpc.instance == null || ZRoutedRpc.instance.CurrentPeerID == ZRoutedRpc.instance.GetServerPeerID();
    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);
}

public class ZPackage
{
    private readonly MemoryStream _stream;
    private readonly BinaryWriter _w;
    private readonly BinaryReader _r;

    public ZPackage() : this(new byte[0]) { }
    public ZPackage(byte[] data)
    {
        _stream = new MemoryStream();
        _stream.Write(data, 0, data.Length);
        _stream.Position = 0;
        _w = new BinaryWriter(_stream);
        _r = new BinaryReader(_stream);
    }

    public byte[] GetArray() => _stream.ToArray();
    public void Write(int v) => _w.Write(v);
    public void Write(long v) => _w.Write(v);
    public void Write(float v) => _w.Write(v);
    public void Write(bool v) => _w.Write(v);
    public void Write(string v) => _w.Write(v ?? "");
    public void Write(byte[] v) { _w.Write(v.Length); _w.Write(v); }
    public void Write(ZDOID v) { _w.Write(v.UserID); _w.Write(v.ID); }
    public int ReadInt() => _r.ReadInt32();
    public long ReadLong() => _r.ReadInt64();
    public float ReadSingle() => _r.ReadSingle();
    public bool ReadBool() => _r.ReadBoolean();
    public string ReadString() => _r.ReadString();
    public byte[] ReadByteArray() => _r.ReadBytes(_r.ReadInt32());
    public ZDOID ReadZDOID() => new ZDOID(_r.ReadInt64(), _r.ReadUInt32());
}

/// <summary>Routed calls between the peers of this process: this process's own and the server's.</summary>
public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    private readonly long _server;
    private readonly Dictionary<string, Delegate> _handlers = new Dictionary<string, Delegate>();

    /// <summary>This process's own peer.</summary>
    public long LocalPeerID { get; }
    /// <summary>The peer whose code is running: the server's while a call to it is handled.</summary>
    public long CurrentPeerID { get; private set; }

    public ZRoutedRpc(long localPeer, long serverPeer)
    {
        LocalPeerID = CurrentPeerID = localPeer;
        _server = serverPeer;
    }

    public long GetServerPeerID() => _server;

    public void Register<T>(string name, Action<long, T> f) => _handlers[name] = f;
    public void Register<T1, T2>(string name, Action<long, T1, T2> f) => _handlers[name] = f;

    public void InvokeRoutedRPC(string name, params object[] args) => InvokeRoutedRPC(_server, name, args);

    public void InvokeRoutedRPC(long target, string name, params object[] args)
    {
        if (!_handlers.TryGetValue(name, out var h)) return;
        var call = new object[] { CurrentPeerID }.Concat(args.Select(a => a is ZPackage p ? new ZPackage(p.GetArray()) : a)).ToArray();
        Deliver(target, () => h.DynamicInvoke(call));
    }

    /// <summary>Runs a call as the target peer.</summary>
    public void Deliver(long target, Action call)
    {
        long was = CurrentPeerID;
        // Any target other than the server's runs once, synchronously, as this process's own peer,
        // so a broadcast or another player's id reaches only the local handlers; the game sends
        // the call over the network and it is handled later on the receiving peers.
        CurrentPeerID = target == _server ? _server : LocalPeerID;
        try { call(); }
        finally { CurrentPeerID = was; }
    }
}
