// Stand-in for the game's networking and world objects: ZPackage (a binary reader/writer), ZDOs
// holding the world's values by hashed key, ZDOMan, ZNet (host or client, time, peers, admins,
// saving the world to a file), ZRoutedRpc (handlers run here; calls for stand-in remote peers are
// kept for a test to read), ZNetScene (prefabs, and one instance per ZDO) and ZNetView.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Splatform
{
    public readonly record struct PlatformUserID(string Id);
}

public static class StringExtensionMethods
{
    // FNV-1a over the characters: stable across runs and machines, unlike string.GetHashCode.
    public static int GetStableHashCode(this string s)
    {
        unchecked
        {
            // The game's own GetStableHashCode uses a different formula, so a hash made here does
            // not in general match the one the game gives for the same string.
            uint h = 2166136261;
            foreach (char c in s) h = (h ^ c) * 16777619;
            return (int)h;
        }
    }
}

public readonly record struct Vector2i(int x, int y);

/// <summary>Which sectors a search covers: every object within area, distant ones within distantArea too.</summary>
public readonly record struct SimulationDistance(int area, int distantArea, bool includeDistant);

public class ZPackage
{
    private readonly MemoryStream _stream = new MemoryStream();
    private readonly BinaryWriter _writer;
    private readonly BinaryReader _reader;

    public ZPackage()
    {
        _writer = new BinaryWriter(_stream);
        _reader = new BinaryReader(_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        _stream.Write(data, 0, data.Length);
        _stream.Position = 0;
    }

    public void Write(int v) => _writer.Write(v);
    public void Write(long v) => _writer.Write(v);
    public void Write(float v) => _writer.Write(v);
    public void Write(double v) => _writer.Write(v);
    public void Write(bool v) => _writer.Write(v);
    public void Write(byte v) => _writer.Write(v);
    public void Write(string v) => _writer.Write(v ?? "");
    public void Write(byte[] v) { _writer.Write(v.Length); _writer.Write(v); }
    public void Write(Vector3 v) { Write(v.x); Write(v.y); Write(v.z); }
    public void Write(Quaternion q) { Write(q.x); Write(q.y); Write(q.z); Write(q.w); }
    public void Write(ZDOID id) { Write(id.UserID); _writer.Write(id.ID); }

    public int ReadInt() => _reader.ReadInt32();
    public long ReadLong() => _reader.ReadInt64();
    public float ReadSingle() => _reader.ReadSingle();
    public double ReadDouble() => _reader.ReadDouble();
    public bool ReadBool() => _reader.ReadBoolean();
    public byte ReadByte() => _reader.ReadByte();
    public string ReadString() => _reader.ReadString();
    public byte[] ReadByteArray() => _reader.ReadBytes(ReadInt());
    public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
    public Quaternion ReadQuaternion() => new Quaternion(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
    public ZDOID ReadZDOID() => new ZDOID(ReadLong(), _reader.ReadUInt32());

    public byte[] GetArray()
    {
        _writer.Flush();
        return _stream.ToArray();
    }

    public void Clear()
    {
        _stream.SetLength(0);
        _stream.Position = 0;
    }
}

public readonly record struct ZDOID(long UserID, uint ID)
{
    public static ZDOID None => default;
    public bool IsNone() => UserID == 0 && ID == 0;
}

public static class ZDOVars
{
    public static readonly int s_items = "items".GetStableHashCode();
}

public class ZDO
{
    public enum ObjectType : byte { Default }

    public ZDOID m_uid;
    private int _prefab;
    private Vector3 _position;
    private Quaternion _rotation = Quaternion.identity;
    private long _owner;
    internal bool m_valid = true;
    /// <summary>Counts value changes, so a container can tell when its stored items changed.</summary>
    internal uint DataRevision;
    internal readonly Dictionary<int, object> Values = new Dictionary<int, object>();
    public bool Persistent;
    public bool Distant;
    public ObjectType Type;

    public int GetPrefab() => _prefab;
    public void SetPrefab(int prefab) => _prefab = prefab;
    public Vector3 GetPosition() => _position;
    public void SetPosition(Vector3 pos) => _position = pos;
    public Quaternion GetRotation() => _rotation;
    public void SetRotation(Quaternion rot) => _rotation = rot;
    public long GetOwner() => _owner;
    public void SetOwner(long owner) => _owner = owner;
    public bool IsOwner() => _owner != 0 && _owner == ZDOMan.GetSessionID();
    public bool IsValid() => m_valid;

    private void Put(int key, object value)
    {
        Values[key] = value;
        DataRevision++;
    }

    private T Get<T>(int key, T defaultValue) => Values.TryGetValue(key, out object v) && v is T t ? t : defaultValue;

    public void Set(string name, byte[] value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, int value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, float value) => Put(name.GetStableHashCode(), value);
    public void Set(int key, byte[] value) => Put(key, value);
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => Get(name.GetStableHashCode(), defaultValue);
    public byte[] GetByteArray(int key, byte[] defaultValue = null) => Get(key, defaultValue);
    public string GetString(string name, string defaultValue = "") => Get(name.GetStableHashCode(), defaultValue);
    public int GetInt(string name, int defaultValue = 0) => Get(name.GetStableHashCode(), defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => Get(name.GetStableHashCode(), defaultValue);

    internal void Save(BinaryWriter w)
    {
        w.Write(m_uid.UserID); w.Write(m_uid.ID); w.Write(_prefab);
        w.Write(_position.x); w.Write(_position.y); w.Write(_position.z);
        w.Write(_rotation.x); w.Write(_rotation.y); w.Write(_rotation.z); w.Write(_rotation.w);
        w.Write(Persistent); w.Write(Distant); w.Write((byte)Type);
        w.Write(Values.Count);
        foreach (KeyValuePair<int, object> kv in Values)
        {
            w.Write(kv.Key);
            switch (kv.Value)
            {
                case int i: w.Write((byte)0); w.Write(i); break;
                case float f: w.Write((byte)1); w.Write(f); break;
                case string s: w.Write((byte)2); w.Write(s); break;
                case byte[] b: w.Write((byte)3); w.Write(b.Length); w.Write(b); break;
            }
        }
    }

    internal static ZDO Load(BinaryReader r)
    {
        ZDO z = new ZDO { m_uid = new ZDOID(r.ReadInt64(), r.ReadUInt32()), _prefab = r.ReadInt32() };
        z._position = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        z._rotation = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        z.Persistent = r.ReadBoolean(); z.Distant = r.ReadBoolean(); z.Type = (ObjectType)r.ReadByte();
        for (int n = r.ReadInt32(); n > 0; n--)
        {
            int key = r.ReadInt32();
            byte tag = r.ReadByte();
            z.Values[key] = tag == 0 ? r.ReadInt32() : tag == 1 ? r.ReadSingle() : tag == 2 ? r.ReadString() : r.ReadBytes(r.ReadInt32());
        }
        return z;
    }
}

public class ZDOMan
{
    public static ZDOMan instance;
    internal readonly Dictionary<ZDOID, ZDO> Objects = new Dictionary<ZDOID, ZDO>();
    internal uint NextId = 1;
    private readonly long _session;

    internal ZDOMan(long session) { _session = session; }

    public static long GetSessionID() => instance != null ? instance._session : 0;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDO z = new ZDO { m_uid = new ZDOID(_session, NextId++) };
        z.SetPosition(position);
        z.SetPrefab(prefabHash);
        z.SetOwner(_session);
        Objects[z.m_uid] = z;
        return z;
    }

    public ZDO GetZDO(ZDOID id) => Objects.TryGetValue(id, out ZDO z) ? z : null;

    /// <summary>Only the owner may destroy a ZDO.</summary>
    public void DestroyZDO(ZDO zdo)
    {
        if (!zdo.IsOwner()) return;
        zdo.m_valid = false;
        Objects.Remove(zdo.m_uid);
    }

    public void FindSectorObjects(Vector2i sector, SimulationDistance near, List<ZDO> sectorObjects, List<ZDO> distantObjects)
    {
        foreach (ZDO z in Objects.Values)
        {
            Vector2i at = ZoneSystem.GetZone(z.GetPosition());
            int d = Math.Max(Math.Abs(at.x - sector.x), Math.Abs(at.y - sector.y));
            if (d <= near.area && (!z.Distant || near.includeDistant)) sectorObjects.Add(z);
            else if (z.Distant && d <= near.distantArea) (distantObjects ?? sectorObjects).Add(z);
        }
    }

    /// <summary>Adds the next batch of ZDOs of a prefab; true once every ZDO was looked at.</summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        List<ZDO> all = new List<ZDO>(Objects.Values);
        int end = Math.Min(all.Count, index + 100);
        for (; index < end; index++) if (all[index].GetPrefab() == hash) zdos.Add(all[index]);
        return index >= all.Count;
    }

    /// <summary>The host takes every ZDO nobody owns, as the game hands objects to a nearby peer.</summary>
    internal void Update()
    {
        if (!ZNet.instance.IsServer()) return;
        foreach (ZDO z in Objects.Values) if (z.GetOwner() == 0) z.SetOwner(_session);
    }
}

public class ZNetPeer
{
    public long m_uid;
    public long m_playerID;
    public ZDOID m_characterID;
}

public class ZNet : MonoBehaviour
{
    public struct UserInfo
    {
        public Splatform.PlatformUserID m_id;
    }

    public struct PlayerInfo
    {
        public ZDOID m_characterID;
        public UserInfo m_userInfo;
    }

    public static ZNet instance;
    internal bool m_isServer;
    internal bool m_localAdmin;
    internal string m_worldFile;
    internal double m_netTime;
    private readonly List<ZNetPeer> _peers = new List<ZNetPeer>();
    private readonly List<PlayerInfo> _players = new List<PlayerInfo>();
    private readonly HashSet<Splatform.PlatformUserID> _admins = new HashSet<Splatform.PlatformUserID>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update()
    {
        m_netTime += Time.deltaTime;
        ZDOMan.instance.Update();
    }

    public static long GetUID() => ZDOMan.GetSessionID();
    public bool IsServer() => m_isServer;
    public double GetTimeSeconds() => m_netTime;
    public ZNetPeer GetPeer(long uid) => _peers.Find(p => p.m_uid == uid);
    public List<ZNetPeer> GetPeers() => _peers;
    public List<PlayerInfo> GetPlayerList() => _players;
    public bool PlayerIsAdmin(Splatform.PlatformUserID id) => _admins.Contains(id);
    public bool LocalPlayerIsAdminOrHost() => m_isServer || m_localAdmin;

    /// <summary>
    /// A stand-in remote peer joins: its character stands at pos, and an admin is on the server's
    /// admin list. On a client, the server itself is added this way.
    /// </summary>
    public ZNetPeer AddPeer(long uid, long playerId, Vector3 pos, bool admin = false)
    {
        ZDO character = ZDOMan.instance.CreateNewZDO(pos, "Player".GetStableHashCode());
        character.SetOwner(uid);
        ZNetPeer peer = new ZNetPeer { m_uid = uid, m_playerID = playerId, m_characterID = character.m_uid };
        _peers.Add(peer);
        Splatform.PlatformUserID id = new Splatform.PlatformUserID("Steam_" + playerId);
        _players.Add(new PlayerInfo { m_characterID = character.m_uid, m_userInfo = new UserInfo { m_id = id } });
        if (admin) _admins.Add(id);
        return peer;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect(ZNetPeer peer)
    {
        _peers.Remove(peer);
        _players.RemoveAll(p => p.m_characterID == peer.m_characterID);
        ZDOMan.instance.Objects.Remove(peer.m_characterID);
        foreach (ZDO z in ZDOMan.instance.Objects.Values) if (z.GetOwner() == peer.m_uid) z.SetOwner(0);
    }

    /// <summary>Writes the world's persistent ZDOs and its time to the world file.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save()
    {
        using BinaryWriter w = new BinaryWriter(File.Create(m_worldFile));
        w.Write(m_netTime);
        w.Write(ZDOMan.instance.NextId);
        List<ZDO> keep = new List<ZDO>(ZDOMan.instance.Objects.Values).FindAll(z => z.Persistent);
        w.Write(keep.Count);
        foreach (ZDO z in keep) z.Save(w);
    }

    internal void LoadWorld()
    {
        if (!File.Exists(m_worldFile)) return;
        using BinaryReader r = new BinaryReader(File.OpenRead(m_worldFile));
        m_netTime = r.ReadDouble();
        ZDOMan.instance.NextId = r.ReadUInt32();
        for (int n = r.ReadInt32(); n > 0; n--)
        {
            ZDO z = ZDO.Load(r);
            ZDOMan.instance.Objects[z.m_uid] = z;
        }
    }
}

public class ZRoutedRpc
{
    public const long Everybody = 0;
    public static ZRoutedRpc instance;

    /// <summary>A call this machine sent to a stand-in remote peer.</summary>
    public sealed record Call(long Target, string Method, byte[] Data)
    {
        public ZPackage Package => new ZPackage(Data);
    }

    public readonly List<Call> Sent = new List<Call>();
    private readonly Dictionary<string, Action<long, ZPackage>> _handlers = new Dictionary<string, Action<long, ZPackage>>();
    private readonly long _server;

    internal ZRoutedRpc(long server) { _server = server; }

    public long GetServerPeerID() => _server;

    public void Register(string name, Action<long, ZPackage> handler) => _handlers[name] = handler;

    /// <summary>
    /// Runs the handler here when the call is for this machine or for everybody; a call for
    /// another peer, or for everybody else, is kept in Sent (a client sends everything through
    /// the server).
    /// </summary>
    public void InvokeRoutedRPC(long target, string method, ZPackage package)
    {
        long self = ZNet.GetUID();
        byte[] data = package.GetArray();
        if (target == self || target == Everybody) Receive(self, method, package);
        if (target == self) return;
        if (!ZNet.instance.IsServer()) Sent.Add(new Call(target == Everybody ? Everybody : target, method, data));
        else if (target != Everybody) Sent.Add(new Call(target, method, data));
        else foreach (ZNetPeer p in ZNet.instance.GetPeers()) Sent.Add(new Call(p.m_uid, method, data));
    }

    /// <summary>A routed call arrives here from a peer: the handler reads what was written.</summary>
    public void Receive(long sender, string method, ZPackage package)
    {
        if (_handlers.TryGetValue(method, out Action<long, ZPackage> handler)) handler(sender, new ZPackage(package.GetArray()));
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    private readonly Dictionary<int, GameObject> _prefabs = new Dictionary<int, GameObject>();
    internal readonly Dictionary<ZDO, ZNetView> Instances = new Dictionary<ZDO, ZNetView>();

    private void Awake()
    {
        instance = this;
        foreach (GameObject go in Vanilla.Prefabs) AddPrefab(go);
        foreach (GameObject go in Jotunn.Managers.PrefabManager.Instance.Added.Values) AddPrefab(go);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    internal void AddPrefab(GameObject prefab) => _prefabs[prefab.name.GetStableHashCode()] = prefab;

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => _prefabs.TryGetValue(hash, out GameObject go) ? go : null;

    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null)
        {
            view.ClaimOwnership();
            ZDOMan.instance.DestroyZDO(view.GetZDO());
        }
        Object.Destroy(go);
    }

    /// <summary>Each frame: an instance for every ZDO with a known prefab, none for a ZDO that is gone.</summary>
    private void Update()
    {
        foreach (KeyValuePair<ZDO, ZNetView> kv in new List<KeyValuePair<ZDO, ZNetView>>(Instances))
            if (!kv.Key.IsValid() || kv.Value == null)
            {
                Instances.Remove(kv.Key);
                if (kv.Value != null) Object.Destroy(kv.Value.gameObject);
            }
        foreach (ZDO z in new List<ZDO>(ZDOMan.instance.Objects.Values))
        {
            if (Instances.ContainsKey(z)) continue;
            GameObject prefab = GetPrefab(z.GetPrefab());
            if (prefab == null) continue;
            ZNetView.s_initZDO = z;
            try { Object.Instantiate(prefab, z.GetPosition(), z.GetRotation()); }
            finally { ZNetView.s_initZDO = null; }
        }
    }
}

public class ZNetView : MonoBehaviour
{
    internal static ZDO s_initZDO;
    public bool m_persistent;
    public bool m_distant;
    public ZDO.ObjectType m_type;
    private ZDO _zdo;

    /// <summary>Takes the ZDO it is made for, or makes a new one for an object placed here.</summary>
    private void Awake()
    {
        if (ZNetScene.instance == null) return;
        _zdo = s_initZDO;
        if (_zdo == null)
        {
            string prefab = name.Replace("(Clone)", "");
            _zdo = ZDOMan.instance.CreateNewZDO(transform.position, prefab.GetStableHashCode());
            _zdo.SetRotation(transform.rotation);
            _zdo.Persistent = m_persistent;
            _zdo.Distant = m_distant;
            _zdo.Type = m_type;
        }
        ZNetScene.instance.Instances[_zdo] = this;
    }

    private void OnDestroy()
    {
        if (_zdo != null && ZNetScene.instance != null && ZNetScene.instance.Instances.TryGetValue(_zdo, out ZNetView v) && v == this)
            ZNetScene.instance.Instances.Remove(_zdo);
        _zdo = null;
    }

    public bool IsValid() => _zdo != null && _zdo.IsValid();
    public ZDO GetZDO() => _zdo;
    public bool IsOwner() => IsValid() && _zdo.IsOwner();
    public void ClaimOwnership() => _zdo?.SetOwner(ZDOMan.GetSessionID());
    public void Destroy() => ZNetScene.instance.Destroy(gameObject);
}
