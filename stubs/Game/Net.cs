// Stand-in for the game (ZDO, ZDOID, ZDOMan, ZNet, ZNetScene, ZNetView, ZPackage, ZInput): a plain replacement so the plug-in's code runs here; not the real library.
// Single player: this process is the server and owns every object.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public static class StringExtensionMethods {
    // The game's name hash: two djb2 accumulators over the even and the odd characters.
    public static int GetStableHashCode(this string str) {
        unchecked {
            int a = 5381, b = a;
            for (int i = 0; i < str.Length && str[i] != '\0'; i += 2) {
                a = ((a << 5) + a) ^ str[i];
                if (i == str.Length - 1 || str[i + 1] == '\0') break;
                b = ((b << 5) + b) ^ str[i + 1];
            }
            return a + b * 1566083941;
        }
    }
}

public struct ZDOID : IEquatable<ZDOID> {
    public static readonly ZDOID None = new ZDOID(0L, 0u);
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool Equals(ZDOID o) => UserID == o.UserID && ID == o.ID;
    public override bool Equals(object o) => o is ZDOID z && Equals(z);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

// A networked object's key/value store.
public class ZDO {
    public ZDOID m_uid;
    private readonly int m_prefab;
    private long m_owner;
    private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();

    public ZDO(ZDOID uid, int prefab, long owner) { m_uid = uid; m_prefab = prefab; m_owner = owner; }
    public int GetPrefab() => m_prefab;
    public void SetOwner(long owner) => m_owner = owner;
    public bool IsOwner() => ZDOMan.instance != null && m_owner == ZDOMan.instance.GetSessionID();

    private T Get<T>(string key, T def) => m_values.TryGetValue(key, out object v) && v is T t ? t : def;
    public string GetString(string key, string def = "") => Get(key, def);
    public int GetInt(string key, int def = 0) => Get(key, def);
    public float GetFloat(string key, float def = 0f) => Get(key, def);
    public long GetLong(string key, long def = 0L) => Get(key, def);
    public Vector3 GetVec3(string key, Vector3 def) => Get(key, def);
    public bool GetBool(string key, bool def = false) => GetInt(key, def ? 1 : 0) != 0;
    public void Set(string key, string value) => m_values[key] = value ?? "";
    public void Set(string key, int value) => m_values[key] = value;
    public void Set(string key, float value) => m_values[key] = value;
    public void Set(string key, long value) => m_values[key] = value;
    public void Set(string key, Vector3 value) => m_values[key] = value;
    public void Set(string key, bool value) => Set(key, value ? 1 : 0);
}

public class ZDOMan {
    public static ZDOMan instance;
    private readonly long m_sessionID;
    private uint m_nextUid = 1;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private readonly List<ZDO> m_objects = new List<ZDO>();

    public ZDOMan(long sessionID) { m_sessionID = sessionID; }
    public long GetSessionID() => m_sessionID;

    public ZDO CreateNewZDO(int prefabHash) {
        var zdo = new ZDO(new ZDOID(m_sessionID, m_nextUid++), prefabHash, m_sessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        m_objects.Add(zdo);
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out ZDO z) ? z : null;

    public void DestroyZDO(ZDO zdo) {
        if (zdo != null && m_objectsByID.Remove(zdo.m_uid)) m_objects.Remove(zdo);
    }

    // Walks the ZDOs a batch at a time from index; true once all were walked.
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index) {
        int hash = prefab.GetStableHashCode();
        int end = Math.Min(m_objects.Count, Math.Max(0, index) + 256);
        for (; index < end; index++) {
            if (m_objects[index].GetPrefab() == hash) zdos.Add(m_objects[index]);
        }
        return index >= m_objects.Count;
    }
}

public class ZNet {
    public static ZNet instance;
    public bool IsServer() => true;
}

public class ZNetScene {
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    public void AddPrefab(GameObject prefab) {
        if (!m_prefabs.Contains(prefab)) m_prefabs.Add(prefab);
        m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject go) && go != null ? go : null;

    // Network destroy: the object goes, and with it its ZDO (ZNetView.OnDestroy).
    public void Destroy(GameObject go) {
        if (go != null) UnityEngine.Object.Destroy(go);
    }

    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView v) && v != null ? v : null;
    public bool IsAreaReady(Vector3 point) => true;
    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    internal void RemoveInstance(ZDO zdo) => m_instances.Remove(zdo);
}

public class ZNetView : MonoBehaviour {
    public static long Everybody = 0L;
    public static bool m_forceDisableInit;
    private ZDO m_zdo;
    private readonly Dictionary<string, Action<long, object[]>> m_functions = new Dictionary<string, Action<long, object[]>>();

    // "Name(Clone)" -> "Name"
    public static string GetPrefabName(string name) {
        int i = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return (i >= 0 ? name.Substring(0, i) : name).Trim();
    }

    private void Awake() {
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        m_zdo = ZDOMan.instance.CreateNewZDO(GetPrefabName(gameObject.name).GetStableHashCode());
        ZNetScene.instance?.AddInstance(m_zdo, this);
    }

    private void OnDestroy() {
        if (m_zdo == null) return;
        ZNetScene.instance?.RemoveInstance(m_zdo);
        ZDOMan.instance?.DestroyZDO(m_zdo);
        m_zdo = null;
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public void ClaimOwnership() { if (m_zdo != null) m_zdo.SetOwner(ZDOMan.instance.GetSessionID()); }

    public void Register(string name, Action<long> f) => m_functions[name] = (s, a) => f(s);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = (s, a) => f(s, (T)a[0]);

    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(Everybody, method, parameters);

    // Everyone (and the server) is this process, so every target runs the handler here.
    public void InvokeRPC(long target, string method, params object[] parameters) {
        if (m_zdo == null || !m_functions.TryGetValue(method, out Action<long, object[]> f)) return;
        f(ZDOMan.instance.GetSessionID(), parameters ?? new object[0]);
    }
}

// Binary package; round-trips through base64.
public class ZPackage {
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(string base64) : this() {
        if (!string.IsNullOrEmpty(base64)) {
            byte[] data = Convert.FromBase64String(base64);
            m_stream.Write(data, 0, data.Length);
            m_stream.Position = 0;
        }
    }

    public string GetBase64() => Convert.ToBase64String(m_stream.ToArray());
    public void Write(string v) => m_writer.Write(v ?? "");
    public void Write(int v) => m_writer.Write(v);
    public void Write(float v) => m_writer.Write(v);
    public string ReadString() => m_reader.ReadString();
    public int ReadInt() => m_reader.ReadInt32();
    public float ReadSingle() => m_reader.ReadSingle();
}

// Game buttons by name. The host presses them for one frame; they clear at the end of the frame.
public class ZInput {
    public static ZInput instance;
    private static readonly HashSet<string> s_down = new HashSet<string>();
    private static readonly HashSet<string> s_held = new HashSet<string>();
    private static float s_scroll;

    public static void Initialize() {
        instance = new ZInput();
        Clear();
        Engine.EndOfFrame -= Clear;
        Engine.EndOfFrame += Clear;
    }

    public static bool GetButton(string name) => s_held.Contains(name);
    public static bool GetButtonDown(string name) => s_down.Contains(name);
    public static float GetMouseScrollWheel() => s_scroll;

    // Host helpers: for the next frame.
    public static void Press(string button) { s_down.Add(button); s_held.Add(button); }
    public static void Hold(string button) => s_held.Add(button);
    public static void Scroll(float delta) => s_scroll += delta;

    private static void Clear() { s_down.Clear(); s_held.Clear(); s_scroll = 0f; }
}
