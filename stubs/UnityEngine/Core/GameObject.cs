// Stands in for Unity's GameObject, Component, Behaviour and MonoBehaviour (components, activity, coroutines).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal Transform transformField;
        internal bool activeSelfField = true;
        internal bool live;   // last known activeInHierarchy (scene objects), drives Awake/OnEnable/OnDisable

        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = Array.IndexOf(components, typeof(RectTransform)) >= 0;
            Attach(rect ? new RectTransform() : new Transform());
            if (!isAsset) Lifecycle.Scene.Add(this);
            Lifecycle.Refresh(this);
            foreach (Type t in components) if (t != typeof(RectTransform) && t != typeof(Transform)) AddComponent(t);
        }

        // Bare object for the cloner: no scene entry, no messages.
        internal GameObject(string name, Transform transform, bool asset)
        {
            this.name = name;
            isAsset = asset;
            Attach(transform);
        }

        internal void Attach(Component c)
        {
            c.gameObject = this;
            c.isAsset = isAsset;
            if (c is Transform t) { transformField = t; components.Insert(0, t); }
            else components.Add(c);
        }

        public Transform transform => transformField;
        /// <summary>
        /// Any int is stored here unchecked, whereas Unity accepts only layers 0 to 31 and reports
        /// an error for any other value.
        /// </summary>
        public int layer { get; set; }
        public bool activeSelf => activeSelfField;
        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = transformField; !(t is null); t = t.parentField)
                    if (!t.gameObject.activeSelfField) return false;
                return !destroyed;
            }
        }
        public void SetActive(bool value)
        {
            if (activeSelfField == value) return;
            activeSelfField = value;
            Lifecycle.Refresh(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            // A RectTransform comes only with new GameObject(name, typeof(RectTransform)).
            if (typeof(Transform).IsAssignableFrom(type)) return transformField;
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (live) { Lifecycle.Awake(c); Lifecycle.Enable(c); }
            return c;
        }

        public T GetComponent<T>() { foreach (Component c in components) if (!c.destroyed && c is T t) return t; return default; }
        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (Component c in components) if (!c.destroyed && c is T t) list.Add(t);
            return list.ToArray();
        }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Gather(this, includeInactive, list, true);
            return list.Count > 0 ? list[0] : default;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Gather(this, includeInactive, list, false);
            return list.ToArray();
        }
        private static bool Gather<T>(GameObject go, bool includeInactive, List<T> into, bool firstOnly)
        {
            if (!includeInactive && !go.activeInHierarchy) return false;
            foreach (Component c in go.components)
                if (!c.destroyed && c is T t) { into.Add(t); if (firstOnly) return true; }
            foreach (Transform child in go.transformField.children)
                if (Gather(child.gameObject, includeInactive, into, firstOnly) && firstOnly) return true;
            return false;
        }
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = transformField; !(t is null); t = t.parentField)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
    }

    public partial class Component : Object
    {
        internal GameObject gameObjectField;
        internal bool awoken, started, enabledCalled;

        public GameObject gameObject { get => gameObjectField; internal set => gameObjectField = value; }
        public Transform transform => gameObjectField?.transformField;

        public T GetComponent<T>() => gameObjectField.GetComponent<T>();
        public T[] GetComponents<T>() => gameObjectField.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObjectField.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObjectField.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObjectField.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObjectField.GetComponentInParent<T>(false);
    }

    public partial class Behaviour : Component
    {
        internal bool enabledField = true;
        public bool enabled
        {
            get => enabledField;
            set
            {
                if (enabledField == value) return;
                enabledField = value;
                if (gameObjectField == null || !gameObjectField.live || destroyed) return;
                if (value) Lifecycle.Enable(this); else Lifecycle.Disable(this);
            }
        }
        public bool isActiveAndEnabled => enabledField && gameObjectField != null && gameObjectField.activeInHierarchy;
    }

    public partial class MonoBehaviour : Behaviour
    {
        // Runs the routine at once up to its first yield; Frames resumes it. Refused on inactive objects, as in Unity.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) return null;
            if (destroyed || gameObjectField == null || !gameObjectField.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{name}' is inactive!");
                return null;
            }
            return Frames.StartCoroutine(this, routine);
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) Frames.StopCoroutine(routine); }
    }
}
