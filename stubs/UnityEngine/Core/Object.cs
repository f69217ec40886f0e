// Stands in for UnityEngine.Object (null semantics, Instantiate/Destroy/Find), ScriptableObject, Unity's attributes,
// and the by-name message calls (Awake, Start, Update, ..., collision messages) the engine makes on scripts.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public partial class Object
    {
        private static int nextInstanceId;
        private readonly int instanceId = --nextInstanceId;
        private string objectName = "";
        internal bool destroyed;
        internal bool isAsset = AssetLoading;

        // Set by the AssetBundle stand-in while it builds assets: objects made then are assets, not scene objects.
        internal static bool AssetLoading;

        // Runs make with everything it creates an asset (never in the scene).
        internal static T AsAsset<T>(Func<T> make)
        {
            bool was = AssetLoading;
            AssetLoading = true;
            try { return make(); }
            finally { AssetLoading = was; }
        }

        public string name
        {
            get => this is Component c ? (c.gameObject != null ? c.gameObject.name : "") : objectName;
            set { if (this is Component c) { if (c.gameObject != null) c.gameObject.name = value; } else objectName = value ?? ""; }
        }
        public int GetInstanceID() => instanceId;

        // Unity's fake null: a destroyed object equals null.
        private static bool IsNull(Object o) => o is null || o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object o) => o is Object u ? this == u : o is null && IsNull(this);
        public override int GetHashCode() => instanceId;
        public override string ToString() => $"{name} ({GetType().FullName})";

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj) || RefuseAsset(obj)) return;
            // Outside a frame a zero delay destroys at once, with OnDisable and OnDestroy run
            // before this call returns; Unity always puts destruction off until after the current
            // update loop.
            if (t <= 0f && !Frames.InFrame) Lifecycle.DestroyNow(obj, true);
            else Frames.ScheduleDestroy(obj, Time.time + MathF.Max(0f, t));
        }
        private static bool RefuseAsset(Object obj)
        {
            if (!obj.isAsset) return false;
            Debug.LogError($"Destroying assets is not permitted to avoid data loss ({obj}).");
            return true;
        }

        // GameObjects only; under a parent the clone keeps the original's local pose (src never asks
        // for worldPositionStays).
        public static GameObject Instantiate(GameObject original, Transform parent) => Instantiate(original, parent, false);
        /// <summary>
        /// worldPositionStays is ignored, so passing true still keeps the local pose, whereas in
        /// Unity true keeps the original's world position and rotation under the new parent.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays) =>
            Cloner.Instantiate(original, parent, null, null);
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation) =>
            Cloner.Instantiate(original, null, position, rotation);

        // Scene objects only, on active GameObjects (disabled components included), like Unity's default.
        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (T t in Lifecycle.FindInScene<T>()) return t;
            return null;
        }
        public static T[] FindObjectsOfType<T>() where T : Object => new List<T>(Lifecycle.FindInScene<T>()).ToArray();

        // Calls `message` on every MonoBehaviour of an active scene object that defines it (enabled or not, as Unity does for
        // collision messages). Used by the physics stand-in for OnCollisionEnter(Collision).
        internal static void SendMessageToScripts(GameObject go, string message, object arg)
        {
            if (go == null || go.isAsset || !go.activeInHierarchy) return;
            foreach (Component c in go.components.ToArray())
                if (c is MonoBehaviour && !c.destroyed) Lifecycle.Call(c, message, arg, true);
        }
    }

    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Lifecycle.Call(so, "Awake");
            Lifecycle.Call(so, "OnEnable");
            return so;
        }
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed partial class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Method)] public partial class RuntimeInitializeOnLoadMethodAttribute : Attribute { }

    // Lifecycle plumbing shared by GameObject, Frames and the cloner.
    internal static class Lifecycle
    {
        private static readonly Dictionary<(Type, string, int), (MethodInfo, bool)> methods = new Dictionary<(Type, string, int), (MethodInfo, bool)>();
        internal static readonly List<GameObject> Scene = new List<GameObject>();

        // Finds a message method by name, public or private, searching base classes; argCount -1 means 0 or 1 parameters.
        // Also tells whether it takes the argument.
        private static (MethodInfo, bool) Find(Type type, string name, int argCount)
        {
            var key = (type, name, argCount);
            if (methods.TryGetValue(key, out var found)) return found;
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && found.Item1 == null; t = t.BaseType)
                foreach (MethodInfo m in t.GetMethods(flags))
                {
                    int n = m.GetParameters().Length;
                    if (m.Name == name && !m.IsAbstract && (n == argCount || (argCount < 0 && n <= 1))) { found = (m, n == 1); break; }
                }
            methods[key] = found;
            return found;
        }

        // Calls a message; exceptions are logged and recorded (Frames.Errors) and the engine carries on, as Unity does.
        internal static object Call(Object target, string message, object arg = null, bool withArg = false)
        {
            (MethodInfo m, bool takesArg) = Find(target.GetType(), message, withArg ? -1 : 0);
            if (m == null) return null;
            try
            {
                return m.Invoke(target, takesArg ? new[] { arg } : null);
            }
            catch (TargetInvocationException e)
            {
                Frames.Report(e.InnerException ?? e, $"{message} of {target}");
                return null;
            }
        }

        internal static void Awake(Component c)
        {
            if (c.awoken || c.destroyed) return;
            c.awoken = true;
            Call(c, "Awake");
        }
        internal static void Enable(Component c)
        {
            if (c.enabledCalled || c.destroyed || !c.awoken || (c is Behaviour b && !b.enabled)) return;
            c.enabledCalled = true;
            Call(c, "OnEnable");
        }
        internal static void Disable(Component c)
        {
            if (!c.enabledCalled) return;
            c.enabledCalled = false;
            Call(c, "OnDisable");
        }

        // After a change to activity (SetActive, SetParent, creation, cloning): wakes/enables newly active objects
        // (all Awakes first, then OnEnables, in hierarchy order) and disables newly inactive ones.
        internal static void Refresh(GameObject root)
        {
            if (root == null || root.isAsset || root.destroyed) return;
            var became = new List<GameObject>();
            var lost = new List<GameObject>();
            Collect(root, became, lost);
            foreach (GameObject go in lost)
                foreach (Component c in go.components.ToArray())
                {
                    Disable(c);
                    if (c is MonoBehaviour mb) Frames.StopCoroutinesOf(mb);
                }
            foreach (GameObject go in became)
                foreach (Component c in go.components.ToArray())
                    if (go.live) Awake(c);
            foreach (GameObject go in became)
                foreach (Component c in go.components.ToArray())
                    if (go.live) Enable(c);
        }
        private static void Collect(GameObject go, List<GameObject> became, List<GameObject> lost)
        {
            bool now = go.activeInHierarchy;
            if (now != go.live) { go.live = now; (now ? became : lost).Add(go); }
            foreach (Transform child in go.transform.children.ToArray()) Collect(child.gameObject, became, lost);
        }

        internal static void DestroyNow(Object obj, bool messages)
        {
            if (obj is null || obj.destroyed) return;
            switch (obj)
            {
                case GameObject go: DestroyGameObject(go, messages); break;
                case Transform t: Debug.LogError($"Can't destroy Transform component of '{t.name}'."); break;
                case Component c: DestroyComponent(c, messages); break;
                default:
                    if (messages && obj is ScriptableObject) Call(obj, "OnDestroy");
                    obj.destroyed = true;
                    break;
            }
        }

        private static void DestroyComponent(Component c, bool messages)
        {
            if (messages) { Disable(c); if (c.awoken) Call(c, "OnDestroy"); }
            c.destroyed = true;
            if (c is MonoBehaviour mb) Frames.StopCoroutinesOf(mb);
            c.gameObject?.components.Remove(c);
        }

        private static void DestroyGameObject(GameObject go, bool messages)
        {
            var all = new List<GameObject>();
            Subtree(go, all);
            if (messages)
            {
                foreach (GameObject g in all) foreach (Component c in g.components.ToArray()) Disable(c);
                foreach (GameObject g in all) foreach (Component c in g.components.ToArray()) if (c.awoken && !c.destroyed) Call(c, "OnDestroy");
            }
            foreach (GameObject g in all)
            {
                foreach (Component c in g.components)
                {
                    c.destroyed = true;
                    if (c is MonoBehaviour mb) Frames.StopCoroutinesOf(mb);
                }
                g.destroyed = true;
                g.live = false;
                Scene.Remove(g);
            }
            Transform parent = go.transform.parentField;
            if (!(parent is null)) { parent.children.Remove(go.transform); go.transform.parentField = null; }
        }

        internal static void Subtree(GameObject go, List<GameObject> into)
        {
            into.Add(go);
            foreach (Transform child in go.transform.children) Subtree(child.gameObject, into);
        }

        internal static IEnumerable<T> FindInScene<T>() where T : Object
        {
            foreach (GameObject go in Scene.ToArray())
            {
                if (go.destroyed || !go.activeInHierarchy) continue;
                if (go is T g) { yield return g; continue; }
                foreach (Component c in go.components.ToArray())
                    if (!c.destroyed && c is T t) yield return t;
            }
        }
    }
}
