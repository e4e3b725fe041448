// Stand-in for the Unity engine (objects, components, transforms, the frame loop): a plain replacement so the
// plug-in's code runs here; not the real engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)] public class SerializeField : Attribute { }

    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        private static int _nextId;
        private readonly int _id = ++_nextId;
        private string _name = "";
        internal bool Destroyed;

        public virtual string name { get => _name; set => _name = value ?? ""; }
        public int GetInstanceID() => _id;
        public override string ToString() => name + " (" + GetType().Name + ")";
        public override bool Equals(object o) => ReferenceEquals(this, o) || (o == null && Destroyed);
        public override int GetHashCode() => _id;

        private static bool Dead(Object o) => ReferenceEquals(o, null) || o.Destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>
        /// The delay t is ignored, and the object is marked destroyed at once, with OnDisable and
        /// OnDestroy sent during this call. Unity defers destruction until at least the end of the
        /// current frame, or until t seconds later, so code that still touches the object later in
        /// the same frame sees it dead here but alive in Unity.
        /// </summary>
        public static void Destroy(Object o, float t = 0f) {
            if (o is GameObject go) Engine.DestroyTree(go);
            else if (o is Component c && !(c is Transform)) Engine.DestroyComponent(c);
            else if (!Dead(o)) o.Destroyed = true;
        }
        public static void DestroyImmediate(Object o) => Destroy(o);
        /// <summary>
        /// This does nothing here. In Unity it moves the object's root into a scene that is kept
        /// when another scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);
        public static T Instantiate<T>(T original, Vector3 pos, Quaternion rot) where T : Object => Instantiate(original, pos, rot, null);
        public static T Instantiate<T>(T original, Vector3 pos, Quaternion rot, Transform parent) where T : Object {
            return Engine.Clone(original, parent, true, t => t.SetPositionAndRotation(pos, rot));
        }
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays = false) where T : Object {
            return Engine.Clone(original, parent, worldPositionStays, null);
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, mode);
        /// <summary>
        /// The sort mode is ignored: results come root by root in depth-first order. Unity sorts
        /// them by instance ID when InstanceID is asked for.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode mode) where T : Object {
            var list = new List<T>();
            foreach (GameObject root in Engine.Roots.ToArray()) {
                if (root == Engine.PrefabRoot) continue;
                foreach (GameObject go in root.Tree())
                    if (inactive == FindObjectsInactive.Include || go.activeInHierarchy) {
                        if (go is T g) list.Add(g);
                        foreach (Component c in go.Comps) if (c is T t) list.Add(t);
                    }
            }
            return list.ToArray();
        }
        public static T FindObjectOfType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Comps = new List<Component>();
        private Transform _transform;
        private bool _active = true;
        public int layer;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, new Type[0]) { }
        public GameObject(string name, params Type[] types) {
            this.name = name;
            Attach(types.Any(t => typeof(RectTransform).IsAssignableFrom(t)) ? new RectTransform() : new Transform());
            Engine.Roots.Add(this);
            foreach (Type t in types) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }
        internal GameObject(string name, Transform t) { this.name = name; Attach(t); Engine.Roots.Add(this); }
        internal void SetActiveSilently(bool v) => _active = v;
        private void Attach(Transform t) { _transform = t; t.GameObj = this; Comps.Add(t); }

        public Transform transform => _transform;
        public GameObject gameObject => this;
        public bool activeSelf => _active;
        public bool activeInHierarchy => !Destroyed && _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) {
            if (value == _active) return;
            bool was = activeInHierarchy;
            _active = value;
            Engine.ActiveChanged(this, was);
        }

        internal IEnumerable<GameObject> Tree() {
            yield return this;
            foreach (Transform c in transform.Children.ToArray())
                foreach (GameObject g in c.gameObject.Tree()) yield return g;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type) {
            var c = (Component)Activator.CreateInstance(type, true);
            c.GameObj = this;
            Comps.Add(c);
            if (activeInHierarchy) Engine.Wake(c);
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => Comps.FirstOrDefault(c => !c.Destroyed && type.IsInstanceOfType(c));
        public T[] GetComponents<T>() => Comps.Where(c => !c.Destroyed).OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        /// <summary>
        /// Collect checks only activeSelf, starting at this object. An object under an inactive
        /// parent therefore still yields its components when includeInactive is false, while Unity
        /// skips objects that are inactive in the hierarchy.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) {
            var list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }
        private static void Collect<T>(GameObject go, bool inactive, List<T> list) {
            if (!inactive && !go.activeSelf) return;
            list.AddRange(go.Comps.Where(c => !c.Destroyed).OfType<T>());
            foreach (Transform c in go.transform.Children) Collect(c.gameObject, inactive, list);
        }
        public T GetComponentInParent<T>() {
            for (Transform t = transform; t != null; t = t.parent) {
                T c = t.gameObject.GetComponent<T>();
                if (c is Object o && o != null) return c;
            }
            return default;
        }
    }

    public class Component : Object
    {
        internal GameObject GameObj;
        internal bool Awoken, Started, EnabledCalled;

        public GameObject gameObject => GameObj;
        public Transform transform => GameObj?.transform;
        public override string name { get => GameObj?.name ?? ""; set { if (GameObj != null) GameObj.name = value; } }
        public T GetComponent<T>() => GameObj.GetComponent<T>();
        public Component GetComponent(Type t) => GameObj.GetComponent(t);
        public T[] GetComponents<T>() => GameObj.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GameObj.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => GameObj.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => GameObj.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        internal bool EnabledFlag = true;
        public bool isActiveAndEnabled => EnabledFlag && GameObj != null && GameObj.activeInHierarchy;
        public bool enabled {
            get => EnabledFlag;
            set {
                if (EnabledFlag == value) return;
                EnabledFlag = value;
                if (Awoken && GameObj.activeInHierarchy) Engine.SetEnabledState(this, value);
            }
        }
    }

    public class MonoBehaviour : Behaviour { }

    public class ScriptableObject : Object { }

    /// <summary>The frame loop and scene of the stand-in engine (not a Unity API): the host and the other stand-ins drive it.</summary>
    public static class Engine
    {
        internal static readonly List<GameObject> Roots = new List<GameObject>();
        private static GameObject _prefabRoot;
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Where the stand-ins print what the game shows (console, messages, chat, log).</summary>
        public static Action<string> Output = s => System.Console.Out.WriteLine(s);
        public static event Action EndOfFrame;

        /// <summary>An inactive root: prefabs live under it, so they never wake or update.</summary>
        public static GameObject PrefabRoot {
            get {
                if (_prefabRoot == null) {
                    _prefabRoot = new GameObject("Prefabs");
                    _prefabRoot.SetActive(false);
                }
                return _prefabRoot;
            }
        }

        public static void Frame(float dt) {
            // FixedUpdate runs exactly once per Frame call, and fixedDeltaTime is overwritten with
            // dt. Unity runs FixedUpdate on its own fixed step, zero or more times per frame, and
            // leaves fixedDeltaTime as it was set.
            Time.deltaTime = dt; Time.fixedDeltaTime = dt;
            Time.time += dt; Time.frameCount++;
            foreach (string msg in new[] { "FixedUpdate", "Update", "LateUpdate" })
                foreach (Behaviour b in ActiveBehaviours()) {
                    if (!b.isActiveAndEnabled || b.Destroyed) continue;
                    if (!b.Started) { b.Started = true; Send(b, "Start"); }
                    if (b.isActiveAndEnabled && !b.Destroyed) Send(b, msg);
                }
            EndOfFrame?.Invoke();
        }

        private static List<Behaviour> ActiveBehaviours() =>
            Roots.ToArray().SelectMany(root => root.GetComponentsInChildren<Behaviour>()).Where(b => b.enabled && b.Awoken).ToList();

        internal static void Send(Component c, string message) {
            Type type = c.GetType();
            if (!Messages.TryGetValue((type, message), out MethodInfo m)) {
                for (Type t = type; t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[(type, message)] = m;
            }
            if (m == null) return;
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e) { Output("Exception in " + type.Name + "." + message + ": " + e.InnerException); }
        }

        private class SameObject : IEqualityComparer<object>
        {
            public new bool Equals(object a, object b) => ReferenceEquals(a, b);
            public int GetHashCode(object o) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o);
        }

        internal static void Wake(Component c) {
            if (c.Destroyed) return;
            if (!c.Awoken) { c.Awoken = true; Send(c, "Awake"); }
            if (c is Behaviour b && b.enabled && !b.Destroyed && c.GameObj.activeInHierarchy) SetEnabledState(b, true);
        }

        internal static void SetEnabledState(Behaviour b, bool on) {
            if (b.EnabledCalled == on) return;
            b.EnabledCalled = on;
            Send(b, on ? "OnEnable" : "OnDisable");
        }

        internal static void ActiveChanged(GameObject go, bool was) {
            bool now = go.activeInHierarchy;
            if (was == now) return;
            foreach (GameObject g in go.Tree().ToList()) {
                if (!g.activeInHierarchy && now) continue;
                foreach (Component c in g.Comps.ToList()) {
                    if (now) Wake(c);
                    else if (c is Behaviour b) SetEnabledState(b, false);
                }
            }
        }

        internal static void DestroyComponent(Component c) {
            if (c.Destroyed) return;
            if (c is Behaviour b) SetEnabledState(b, false);
            if (c.Awoken) Send(c, "OnDestroy");
            c.Destroyed = true;
            c.GameObj.Comps.Remove(c);
        }

        internal static void DestroyTree(GameObject go) {
            if (go.Destroyed) return;
            foreach (GameObject g in go.Tree().ToList())
                foreach (Component c in g.Comps.ToList()) if (c is Behaviour b) SetEnabledState(b, false);
            foreach (GameObject g in go.Tree().ToList()) {
                foreach (Component c in g.Comps.ToList()) {
                    if (c.Awoken && !(c is Transform)) Send(c, "OnDestroy");
                    c.Destroyed = true;
                }
                g.Destroyed = true;
            }
            go.transform.SetParent(null, true);
            Roots.Remove(go);
        }

        // ---- Instantiate: Unity's copy of a hierarchy ----
        internal static T Clone<T>(T original, Transform parent, bool worldStays, Action<Transform> place) where T : Object {
            GameObject src = original is GameObject g ? g : ((Component)(Object)original).gameObject;
            var map = new Dictionary<object, object>(new SameObject());
            GameObject copy = CloneTree(src, map);
            foreach (var pair in map.ToList())
                if (pair.Key is Component from && !(from is Transform)) CopyFields(from, pair.Value, map);
            if (parent != null) copy.transform.SetParent(parent, worldStays);
            place?.Invoke(copy.transform);
            if (copy.activeInHierarchy) ActiveChanged(copy, false);
            // The copy keeps the source's exact name. Unity's Instantiate appends "(Clone)" to the
            // root copy's name, so code that finds or compares clones by name behaves differently
            // here.
            return original is GameObject ? (T)(Object)copy : (T)map[original];
        }

        private static GameObject CloneTree(GameObject src, Dictionary<object, object> map) {
            Transform st = src.transform;
            Transform tt = st is RectTransform sr ? new RectTransform {
                anchorMin = sr.anchorMin, anchorMax = sr.anchorMax, anchoredPosition = sr.anchoredPosition, pivot = sr.pivot, sizeDelta = sr.sizeDelta } : new Transform();
            var go = new GameObject(src.name, tt) { layer = src.layer };
            go.SetActiveSilently(src.activeSelf);
            tt.localPosition = st.localPosition; tt.localRotation = st.localRotation; tt.localScale = st.localScale;
            map[src] = go; map[st] = tt;
            foreach (Component c in src.Comps) {
                if (c is Transform || c.Destroyed) continue;
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                n.GameObj = go;
                if (c is Behaviour b) ((Behaviour)n).EnabledFlag = b.EnabledFlag;
                go.Comps.Add(n);
                map[c] = n;
            }
            foreach (Transform child in st.Children) CloneTree(child.gameObject, map).transform.SetParent(tt, false);
            return go;
        }

        private static void CopyFields(object from, object to, Dictionary<object, object> map) {
            for (Type t = from.GetType(); t != null && t != typeof(Component) && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (Serialized(f)) f.SetValue(to, CopyValue(f.GetValue(from), map));
        }

        private static bool Serialized(FieldInfo f) =>
            !f.IsInitOnly && !f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField), true))
            && !typeof(Delegate).IsAssignableFrom(f.FieldType);

        private static object CopyValue(object v, Dictionary<object, object> map) {
            switch (v) {
                case null: return null;
                case Object o: return map.TryGetValue(o, out object m) ? m : o;
                case string _: return v;
                case Array a:
                    Array na = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) na.SetValue(CopyValue(a.GetValue(i), map), i);
                    return na;
            }
            Type type = v.GetType();
            if (type.IsValueType) return v;
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) {
                var nl = (IList)Activator.CreateInstance(type);
                foreach (object e in (IList)v) nl.Add(CopyValue(e, map));
                return nl;
            }
            if (!type.IsSerializable || type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) == null) return v;
            // Through map, one plain serializable object referenced from two fields stays a single
            // shared copy. Unity's default serializer gives each field its own copy, so after
            // Instantiate those two fields point at two separate objects.
            if (map.TryGetValue(v, out object done)) return done;
            object copy = Activator.CreateInstance(type, true);
            map[v] = copy;
            CopyFields(v, copy, map);
            return copy;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; internal set; }
    }

    public static class PlayerPrefs
    {
        // Nothing is stored here: every key gives its default.
        public static string GetString(string key, string def = "") => def;
    }
}
