// Stand-in for the game's networking and world, for one peer: records (ZDO) with typed values,
// their manager and network views whose RPCs run at once for the local peer, the scene's object
// table, transform sync, zones, world files, player profiles and the main scene load. Nothing
// travels over a network and instances are not streamed out.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct ZDOID : IEquatable<ZDOID>
{
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public static ZDOID None => default;
    public static bool operator ==(ZDOID a, ZDOID b) => a.UserID == b.UserID && a.ID == b.ID;
    public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);
    public bool Equals(ZDOID other) => this == other;
    public override bool Equals(object obj) => obj is ZDOID z && this == z;
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public override string ToString() => UserID + ":" + ID;
}

public class ZDO
{
    public ZDOID m_uid;
    internal int prefab;
    internal long owner;
    internal Vector3 position;
    internal Quaternion rotation = Quaternion.identity;
    internal bool persistent, valid = true;
    internal readonly Dictionary<int, object> values = new();
    public bool Distant { get; set; }

    public int GetPrefab() => prefab;
    public void SetPrefab(int hash) => prefab = hash;
    public long GetOwner() => owner;
    public void SetOwner(long uid) => owner = uid;
    public bool IsOwner() => owner == ZDOMan.GetSessionID();
    public bool IsValid() => valid;
    public Vector3 GetPosition() => position;
    public void SetPosition(Vector3 pos) => position = pos;
    public Quaternion GetRotation() => rotation;
    public void SetRotation(Quaternion rot) => rotation = rot;

    private T Get<T>(int hash, T defaultValue) => values.TryGetValue(hash, out var v) && v is T t ? t : defaultValue;
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => Get(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public int GetInt(string name, int defaultValue = 0) => Get(name.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Get(hash, defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => Get(name.GetStableHashCode(), defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => Get(name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public string GetString(string name, string defaultValue = "") => Get(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Get(hash, defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => Get(name.GetStableHashCode(), defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => Get(hash, defaultValue);
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => Get(name.GetStableHashCode(), defaultValue);

    public void Set(int hash, float value) => values[hash] = value;
    public void Set(int hash, int value) => values[hash] = value;
    public void Set(int hash, long value) => values[hash] = value;
    public void Set(int hash, bool value) => values[hash] = value;
    public void Set(int hash, string value) => values[hash] = value;
    public void Set(int hash, Vector3 value) => values[hash] = value;
    public void Set(int hash, byte[] value) => values[hash] = value;
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, byte[] value) => Set(name.GetStableHashCode(), value);

    internal void Write(BinaryWriter w)
    {
        w.Write(prefab);
        foreach (var f in new[] { position.x, position.y, position.z, rotation.x, rotation.y, rotation.z, rotation.w }) w.Write(f);
        w.Write(Distant);
        w.Write(values.Count);
        foreach (var (key, value) in values)
        {
            w.Write(key);
            switch (value)
            {
                case float f: w.Write('f'); w.Write(f); break;
                case int i: w.Write('i'); w.Write(i); break;
                case long l: w.Write('l'); w.Write(l); break;
                case bool b: w.Write('b'); w.Write(b); break;
                case string s: w.Write('s'); w.Write(s); break;
                case Vector3 v: w.Write('v'); w.Write(v.x); w.Write(v.y); w.Write(v.z); break;
                case byte[] a: w.Write('a'); w.Write(a.Length); w.Write(a); break;
            }
        }
    }

    internal static ZDO Read(BinaryReader r)
    {
        var zdo = new ZDO { prefab = r.ReadInt32(), persistent = true };
        zdo.position = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        zdo.rotation = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        zdo.Distant = r.ReadBoolean();
        for (int n = r.ReadInt32(); n > 0; n--)
        {
            int key = r.ReadInt32();
            zdo.values[key] = r.ReadChar() switch
            {
                'f' => r.ReadSingle(), 'i' => r.ReadInt32(), 'l' => r.ReadInt64(), 'b' => r.ReadBoolean(), 's' => r.ReadString(),
                'v' => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()),
                _ => r.ReadBytes(r.ReadInt32())
            };
        }
        return zdo;
    }
}

public class ZDOMan
{
    public static ZDOMan instance;
    private readonly long m_sessionID;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new();
    private uint m_nextUid = 1;
    public Action<ZDO> m_onZDODestroyed;

    internal ZDOMan(long sessionID) => m_sessionID = sessionID;
    public static long GetSessionID() => instance?.m_sessionID ?? 0L;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash) => Add(new ZDO { prefab = prefabHash, position = position });

    private ZDO Add(ZDO zdo)
    {
        zdo.m_uid = new ZDOID(m_sessionID, m_nextUid++);
        zdo.owner = m_sessionID;
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out var zdo) ? zdo : null;

    /// <summary>With one peer there is nobody to send a record to.</summary>
    public void ForceSendZDO(ZDOID id) { }

    public void DestroyZDO(ZDO zdo)
    {
        // No ownership check is made here: any caller removes the record at once, where the game
        // only lets the owner destroy it.
        if (!zdo.valid) return;
        m_onZDODestroyed?.Invoke(zdo);
        zdo.valid = false;
        m_objectsByID.Remove(zdo.m_uid);
    }

    /// <summary>Collects every record of the prefab; all are at hand, so one call finishes.</summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        zdos.AddRange(m_objectsByID.Values.Where(z => z.prefab == hash));
        index = 1;
        return true;
    }

    internal IEnumerable<ZDO> All => m_objectsByID.Values;

    internal void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        var saved = m_objectsByID.Values.Where(z => z.persistent).ToList();
        using var w = new BinaryWriter(File.Create(path));
        w.Write(saved.Count);
        foreach (var zdo in saved) zdo.Write(w);
    }

    /// <summary>Loaded records get fresh ids, owned by this peer.</summary>
    internal void Load(string path)
    {
        using var r = new BinaryReader(File.OpenRead(path));
        for (int n = r.ReadInt32(); n > 0; n--) Add(ZDO.Read(r));
    }
}

public class ZNetPeer
{
    public long m_uid;
}

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    public bool m_persistent;
    public bool m_distant;
    private ZDO m_zdo;
    private readonly Dictionary<string, Action<long, object[]>> m_functions = new();
    /// <summary>The record the scene is making an object for; the next view to wake takes it.</summary>
    internal static ZDO s_pending;

    private void Awake()
    {
        if (!ZNetScene.instance) return;
        if (s_pending != null)
        {
            m_zdo = s_pending;
            s_pending = null;
        }
        else
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, gameObject.name.Replace("(Clone)", "").GetStableHashCode());
            m_zdo.persistent = m_persistent;
            m_zdo.Distant = m_distant;
            m_zdo.rotation = transform.rotation;
        }
        ZNetScene.instance.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (ZNetScene.instance && m_zdo != null) ZNetScene.instance.RemoveInstance(m_zdo, this);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ClaimOwnership() { if (IsValid()) m_zdo.SetOwner(ZDOMan.GetSessionID()); }
    public void Destroy() => ZNetScene.instance.Destroy(gameObject);

    public void Register(string name, Action<long> f) => m_functions[name] = (s, a) => f(s);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = (s, a) => f(s, (T)a[0]);
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name] = (s, a) => f(s, (T)a[0], (U)a[1]);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name] = (s, a) => f(s, (T)a[0], (U)a[1], (V)a[2]);
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => m_functions[name] = (s, a) => f(s, (T)a[0], (U)a[1], (V)a[2], (B)a[3]);
    public void Register<T, U, V, B, A>(string name, Action<long, T, U, V, B, A> f) => m_functions[name] = (s, a) => f(s, (T)a[0], (U)a[1], (V)a[2], (B)a[3], (A)a[4]);

    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(Everybody, method, parameters);

    /// <summary>Everybody and this peer's own id reach the local handler at once; other ids reach nobody.</summary>
    public void InvokeRPC(long targetPeerID, string method, params object[] parameters)
    {
        long self = ZDOMan.GetSessionID();
        if (!IsValid() || (targetPeerID != Everybody && targetPeerID != self)) return;
        if (m_functions.TryGetValue(method, out var handler)) handler(self, parameters);
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new();

    private void Awake()
    {
        instance = this;
        foreach (var prefab in Content.NetworkPrefabs()) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out var p) ? p : null;
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    internal void RemoveInstance(ZDO zdo, ZNetView view)
    {
        if (m_instances.TryGetValue(zdo, out var v) && v == view) m_instances.Remove(zdo);
    }

    public GameObject FindInstance(ZDOID id)
    {
        var zdo = ZDOMan.instance.GetZDO(id);
        return zdo != null && m_instances.TryGetValue(zdo, out var view) && view ? view.gameObject : null;
    }

    /// <summary>Makes the objects of records that have none, such as those loaded from the world file.</summary>
    internal void CreateObjects()
    {
        foreach (var zdo in ZDOMan.instance.All.Where(z => !m_instances.ContainsKey(z)).ToList())
        {
            var prefab = GetPrefab(zdo.prefab);
            if (!prefab) continue;
            ZNetView.s_pending = zdo;
            Instantiate(prefab, zdo.position, zdo.rotation);
            ZNetView.s_pending = null;
        }
    }

    /// <summary>Destroys the object and its record, raising the record-destroyed event.</summary>
    public void Destroy(GameObject go)
    {
        var view = go.GetComponent<ZNetView>();
        if (view && view.GetZDO() != null)
        {
            m_instances.Remove(view.GetZDO());
            // The record is destroyed whether or not this peer owns it; the game destroys the
            // record only as its owner and otherwise just removes the local object.
            ZDOMan.instance.DestroyZDO(view.GetZDO());
        }
        UnityEngine.Object.Destroy(go);
    }

    public bool IsAreaReady(Vector3 point) => ZoneSystem.instance.IsZoneLoaded(ZoneSystem.GetZone(point));
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private static World s_world;
    private static bool s_isServer;
    private readonly List<ZNetPeer> m_peers = new();
    private Vector3 m_referencePosition;

    public static void SetServer(bool server, bool openServer, bool publicServer, string serverName, string password, World world)
    {
        // Only the server flag and the world are kept; opening to others, public listing, the
        // server name and the password have no effect here.
        s_isServer = server;
        s_world = world;
    }

    /// <summary>There is no server host list here to reset.</summary>
    public static void ResetServerHost() { }

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    internal static World World => s_world;

    public bool IsServer() => s_isServer;
    /// <summary>
    /// Nothing in this stub adds to the list, so it stays empty: there are no remote peers.
    /// </summary>
    public List<ZNetPeer> GetPeers() => m_peers;
    public void SetReferencePosition(Vector3 pos) => m_referencePosition = pos;
    public Vector3 GetReferencePosition() => m_referencePosition;

    private void Update()
    {
        if (Player.m_localPlayer) m_referencePosition = Player.m_localPlayer.transform.position;
    }

    /// <summary>Writes the world file and its persistent records under the save path.</summary>
    public void Save(bool sync, bool saveOtherPlayerProfiles = false, bool waitForNextFrame = false)
    {
        // Writes at once on the calling thread whatever sync says, and saves no player profiles
        // even when saveOtherPlayerProfiles is set.
        s_world.SaveWorldMetaData();
        ZDOMan.instance.Save(s_world.DbPath);
        s_world.m_needsDB = true;
    }
}

public class ZSyncTransform : MonoBehaviour
{
    public bool m_syncBodyVelocity;
    private ZNetView m_nview;
    private Rigidbody m_body;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
    }

    /// <summary>The owner writes the pose each frame; others take it from the record.</summary>
    private void LateUpdate()
    {
        if (!m_nview.IsValid()) return;
        // Non-owners snap to the recorded pose each frame; the game's transform sync interpolates
        // toward it.
        if (m_nview.IsOwner()) SyncNow();
        else transform.SetPositionAndRotation(m_nview.GetZDO().GetPosition(), m_nview.GetZDO().GetRotation());
    }

    public void SyncNow()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner()) return;
        var zdo = m_nview.GetZDO();
        zdo.SetPosition(transform.position);
        zdo.SetRotation(transform.rotation);
        if (m_syncBodyVelocity && m_body)
        {
            zdo.Set(ZDOVars.s_bodyVelHash, m_body.linearVelocity);
            zdo.Set(ZDOVars.s_bodyAVelHash, m_body.angularVelocity);
        }
    }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = Content.WaterLevel;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>
    /// Zones here begin at multiples of 64 m, whereas the game's zones are centred on them: x = -10
    /// gives floor(-0.16) = -1, so zone -1 covers -64 up to 0.
    /// </summary>
    public static Vector2i GetZone(Vector3 point) => new((int)MathF.Floor(point.x / 64f), (int)MathF.Floor(point.z / 64f));

    /// <summary>Zones within two of the reference position's zone are loaded.</summary>
    public bool IsZoneLoaded(Vector2i zone)
    {
        var centre = GetZone(ZNet.instance.GetReferencePosition());
        // Loading is not tracked here: a zone counts as loaded as soon as it is within two steps
        // of the reference position's zone on both axes, so zone (3, 0) is loaded from centre (1,
        // -2).
        return Math.Abs(zone.x - centre.x) <= 2 && Math.Abs(zone.y - centre.y) <= 2;
    }

    public float GetGroundHeight(Vector3 p) => WorldGenerator.instance.GetHeight(p);
}

public class WorldGenerator
{
    public static WorldGenerator instance = new();
    /// <summary>A flat island round the origin, the sea floor beyond it.</summary>
    public float GetHeight(Vector3 p) =>
        MathF.Abs(p.x) <= Content.IslandHalfSize && MathF.Abs(p.z) <= Content.IslandHalfSize ? Content.GroundHeight : 0f;
}

public class World
{
    public string m_name;
    public string m_seedName;
    public FileHelpers.FileSource m_fileSource;
    public bool m_needsDB;

    public World(string name, string seed)
    {
        m_name = name;
        m_seedName = seed;
    }

    private static string Folder => Path.Combine(Utils.GetSaveDataPath(FileHelpers.FileSource.Local), "worlds_local");
    internal string DbPath => Path.Combine(Folder, m_name + ".db");
    private string MetaPath => Path.Combine(Folder, m_name + ".fwl");

    /// <summary>The named world from its file, or a new one saved now.</summary>
    public static World GetCreateWorld(string name, FileHelpers.FileSource source)
    {
        var world = new World(name, Guid.NewGuid().ToString("N")[..10]) { m_fileSource = source };
        // The .fwl file here is plain text holding only the seed name, unlike the game's binary
        // world metadata.
        if (File.Exists(world.MetaPath)) world.m_seedName = File.ReadAllText(world.MetaPath).Trim();
        else world.SaveWorldMetaData();
        world.m_needsDB = File.Exists(world.DbPath);
        return world;
    }

    internal void SaveWorldMetaData()
    {
        Directory.CreateDirectory(Folder);
        File.WriteAllText(MetaPath, m_seedName);
    }
}

public class PlayerProfile
{
    public bool m_firstSpawn = true;
    private readonly string m_filename;
    private string m_playerName = "Stranger";
    private long m_playerID = Random.Shared.NextInt64(1, long.MaxValue);

    public PlayerProfile(string filename = null, FileHelpers.FileSource fileSource = FileHelpers.FileSource.Local) => m_filename = filename;

    private string FilePath => Path.Combine(Utils.GetSaveDataPath(FileHelpers.FileSource.Local), "characters_local", m_filename + ".fch");

    public bool Load()
    {
        if (!File.Exists(FilePath)) return false;
        // The .fch file here is two text lines, name then id; the game's character file is binary
        // and also holds the inventory, skills and more.
        var lines = File.ReadAllLines(FilePath);
        m_playerName = lines[0];
        m_playerID = long.Parse(lines[1]);
        return true;
    }

    public bool Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
        File.WriteAllLines(FilePath, new[] { m_playerName, m_playerID.ToString() });
        return true;
    }

    public void SetName(string name) => m_playerName = name;
    public string GetName() => m_playerName;
    public long GetPlayerID() => m_playerID;
}

public class Game : MonoBehaviour
{
    public static Game instance;
    private static string s_profileFilename = "Player";
    private PlayerProfile m_profile;

    public static void SetProfile(string filename, FileHelpers.FileSource fileSource) => s_profileFilename = filename;

    private void Awake()
    {
        instance = this;
        m_profile = new PlayerProfile(s_profileFilename);
        if (!m_profile.Load()) m_profile.Save();
    }

    private void OnDestroy() { if (instance == this) instance = null; }
    public PlayerProfile GetPlayerProfile() => m_profile;
    /// <summary>There is no intro here to skip.</summary>
    public void SkipIntro() { }
    /// <summary>The game is never paused here.</summary>
    public static void Unpause() { }
}

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;
    public string m_mainScene = "main";
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
}

/// <summary>
/// FastLoadScene ignores its scene name and mode: every call loads the scene that
/// Content.BuildMainScene builds.
/// </summary>
public static class SystemResourceManager
{
    /// <summary>The main scene replaces the current one at the end of the frame.</summary>
    public static void FastLoadScene(string scene, SoftReferenceableAssets.SceneManagement.LoadSceneMode mode = SoftReferenceableAssets.SceneManagement.LoadSceneMode.Single) =>
        Engine.LoadScene(scene, Content.BuildMainScene);
}
