// Stand-in for the game's network layer, all in one process: peers, routed RPCs, packages, ZDOs (not part of the mod).
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public readonly struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    public readonly long UserID;
    public readonly uint ID;

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public static bool operator ==(ZDOID a, ZDOID b) => a.UserID == b.UserID && a.ID == b.ID;
    public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);
    public bool Equals(ZDOID other) => this == other;
    public override bool Equals(object obj) => obj is ZDOID other && this == other;
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
}

public class ZDO
{
    public readonly ZDOID m_uid;
    /// <summary>
    /// Values are kept under the name string as given in this stub, whereas the game's ZDO keys
    /// them by a hash of the name.
    /// </summary>
    private readonly Dictionary<string, int> m_ints = new Dictionary<string, int>();
    private readonly Dictionary<string, string> m_strings = new Dictionary<string, string>();

    public ZDO(ZDOID uid)
    {
        m_uid = uid;
    }

    public void Set(string name, int value) => m_ints[name] = value;
    public void Set(string name, string value) => m_strings[name] = value;

    public int GetInt(string name, int defaultValue = 0)
    {
        return m_ints.TryGetValue(name, out int value) ? value : defaultValue;
    }

    public string GetString(string name, string defaultValue = "")
    {
        return m_strings.TryGetValue(name, out string value) ? value : defaultValue;
    }
}

// Holds every ZDO of the session; ZNet must exist first (its local peer id is the session id).
public class ZDOMan : MonoBehaviour
{
    public static ZDOMan instance;
    public long m_sessionID;
    private readonly Dictionary<ZDOID, ZDO> m_objects = new Dictionary<ZDOID, ZDO>();
    private uint m_nextUid;

    private void Awake()
    {
        instance = this;
        m_sessionID = ZNet.instance.m_localPeerID;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public ZDO CreateNewZDO(long userID)
    {
        ZDO zdo = new ZDO(new ZDOID(userID, ++m_nextUid));
        m_objects[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objects.TryGetValue(id, out ZDO zdo) ? zdo : null;
}

public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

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

    public void Write(int data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data);

    public void Write(Vector3 v)
    {
        m_writer.Write(v.x);
        m_writer.Write(v.y);
        m_writer.Write(v.z);
    }

    public void Write(ZDOID id)
    {
        m_writer.Write(id.UserID);
        m_writer.Write(id.ID);
    }

    // BinaryReader throws EndOfStreamException when a read goes past the end.
    public int ReadInt() => m_reader.ReadInt32();
    public float ReadSingle() => m_reader.ReadSingle();
    public string ReadString() => m_reader.ReadString();
    public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
    public ZDOID ReadZDOID() => new ZDOID(m_reader.ReadInt64(), m_reader.ReadUInt32());
    public int Size() => (int)m_stream.Length;
    public int GetPos() => (int)m_stream.Position;
    public byte[] GetArray() => m_stream.ToArray();
}

// Peers are simulated: what is sent to them is only recorded (Sent, OnSent). ZNet must exist first.
public class ZRoutedRpc : MonoBehaviour
{
    public class SentRpc
    {
        public long Target;
        public string Method;
        public object[] Args;
    }

    public static ZRoutedRpc instance;
    public static readonly List<SentRpc> Sent = new List<SentRpc>();
    public static event Action<SentRpc> OnSent;
    public static event Action<string, string> OnDropped;

    public long m_localPeerID;
    // Each handler first reads its arguments, then gives the call that runs it.
    private readonly Dictionary<string, Func<object[], Action<long>>> m_functions = new Dictionary<string, Func<object[], Action<long>>>();

    private void Awake()
    {
        instance = this;
        m_localPeerID = ZNet.instance.m_localPeerID;
        Sent.Clear();
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public void Register(string name, Action<long> f) => m_functions[name] = args => sender => f(sender);

    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = args =>
    {
        T a = Arg<T>(args[0]);
        return sender => f(sender, a);
    };

    public void Register<T1, T2>(string name, Action<long, T1, T2> f) => m_functions[name] = args =>
    {
        T1 a = Arg<T1>(args[0]);
        T2 b = Arg<T2>(args[1]);
        return sender => f(sender, a, b);
    };

    // An argument is read as the type the handler takes, as a package's reader would; a package
    // is given as its bytes in hex.
    private static T Arg<T>(object arg)
    {
        if (arg is T value)
        {
            return value;
        }
        if (typeof(T) == typeof(ZPackage))
        {
            return (T)(object)new ZPackage(Convert.FromHexString((string)arg));
        }
        return (T)Convert.ChangeType(arg, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
    }

    // Target 0 is everybody, this client included.
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        SentRpc rpc = new SentRpc { Target = targetPeerID, Method = methodName, Args = OverTheWire(parameters) };
        Sent.Add(rpc);
        OnSent?.Invoke(rpc);
        if (targetPeerID == 0L || targetPeerID == m_localPeerID)
        {
            Deliver(m_localPeerID, methodName, parameters);
        }
    }

    // An RPC whose arguments can't be read as the handler's types is dropped, as the game's network does.
    public void Deliver(long sender, string method, params object[] args)
    {
        if (!m_functions.TryGetValue(method, out Func<object[], Action<long>> read))
        {
            return;
        }
        Action<long> call;
        try
        {
            call = read(OverTheWire(args));
        }
        catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is IndexOutOfRangeException || ex is OverflowException)
        {
            OnDropped?.Invoke(method, ex.Message);
            return;
        }
        call(sender);
    }

    // A package reaches its receiver as a fresh copy, read from its start.
    private static object[] OverTheWire(object[] args) => Array.ConvertAll(args, arg => arg is ZPackage pkg ? new ZPackage(pkg.GetArray()) : arg);
}

public class ZNet : MonoBehaviour
{
    public struct PlayerInfo
    {
        public string m_name;
        public ZDOID m_characterID;
        public Vector3 m_position;
    }

    public static ZNet instance;
    private readonly List<PlayerInfo> m_peers = new List<PlayerInfo>();
    private readonly Dictionary<string, long> m_peerIDs = new Dictionary<string, long>();
    internal long m_localPeerID = 1001L;
    private long m_lastPeerID = 1001L;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    // The local player (once spawned) first, then every peer.
    public List<PlayerInfo> GetPlayerList()
    {
        List<PlayerInfo> list = new List<PlayerInfo>();
        Player local = Player.m_localPlayer;
        if (local != null)
        {
            list.Add(new PlayerInfo { m_name = local.GetPlayerName(), m_characterID = local.GetZDOID(), m_position = local.transform.position });
        }
        list.AddRange(m_peers);
        return list;
    }

    // Another player joins (through RPC_PeerInfo) or, when already known, moves.
    public void SetPeer(string name, Vector3 position)
    {
        int index = m_peers.FindIndex(p => p.m_name == name);
        if (index < 0)
        {
            RPC_PeerInfo(name, position);
            return;
        }
        PlayerInfo info = m_peers[index];
        info.m_position = position;
        m_peers[index] = info;
    }

    public long GetPeerID(string name) => m_peerIDs.TryGetValue(name, out long id) ? id : 0L;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_PeerInfo(string name, Vector3 position)
    {
        long peerID = ++m_lastPeerID;
        m_peerIDs[name] = peerID;
        ZDO character = ZDOMan.instance.CreateNewZDO(peerID);
        m_peers.Add(new PlayerInfo { m_name = name, m_characterID = character.m_uid, m_position = position });
    }
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    private void Awake()
    {
        // Every view gets a fresh ZDO owned by this session in this stub, whereas the game's
        // ZNetView can instead take over an existing ZDO that ZNetScene hands it when a stored
        // object is loaded.
        m_zdo = ZDOMan.instance.CreateNewZDO(ZDOMan.instance.m_sessionID);
        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.AddInstance(m_zdo, this);
        }
    }

    private void OnDestroy()
    {
        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.RemoveInstance(m_zdo);
        }
    }

    public ZDO GetZDO() => m_zdo;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    private readonly Dictionary<ZDOID, ZNetView> m_instances = new Dictionary<ZDOID, ZNetView>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo.m_uid] = view;
    internal void RemoveInstance(ZDO zdo) => m_instances.Remove(zdo.m_uid);
    public GameObject FindInstance(ZDOID id) => m_instances.TryGetValue(id, out ZNetView view) ? view.gameObject : null;
}
