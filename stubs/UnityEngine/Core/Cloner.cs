// Stands in for Unity's Instantiate: clones a GameObject hierarchy the way Unity's serializer does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class Cloner
    {
        // Core types whose own fields are engine internals, handled explicitly rather than by the field copier.
        private static readonly HashSet<Type> coreTypes = new HashSet<Type>
        {
            typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform),
            typeof(ScriptableObject), typeof(GameObject),
        };
        private static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();

        internal static GameObject Instantiate(GameObject source, Transform parent, Vector3? position, Quaternion? rotation)
        {
            if (source == null) throw new ArgumentException("The Object you want to instantiate is null.");
            bool asset = Object.AssetLoading;
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject clone = Build(source, map, asset);
            foreach (var pair in map)
                if (pair.Key is Component from && !(pair.Key is Transform && !(pair.Key is RectTransform)))
                    CopyInto(from, pair.Value, map, 0);
            clone.name = source.name + "(Clone)";

            // Place the root: given pose, or the original's world pose, or its local pose under the new parent.
            Transform ct = clone.transform, st = source.transform;
            if (parent != null)
            {
                ct.parentField = parent;
                parent.children.Add(ct);
            }
            if (position.HasValue) { ct.position = position.Value; ct.rotation = rotation.Value; }
            else if (parent == null)
            {
                ct.position = st.position;
                ct.rotation = st.rotation;
            }

            if (!asset)
            {
                var all = new List<GameObject>();
                Lifecycle.Subtree(clone, all);
                Lifecycle.Scene.AddRange(all);
                Lifecycle.Refresh(clone);
            }
            return clone;
        }

        // Creates the clone objects (no messages yet), recording original -> clone for every GameObject and component.
        private static GameObject Build(GameObject src, Dictionary<Object, Object> map, bool asset)
        {
            Transform st = src.transform;
            var tr = (Transform)Activator.CreateInstance(st.GetType(), true);
            tr.localPositionField = st.localPositionField;
            tr.localRotationField = st.localRotationField;
            tr.localScaleField = st.localScaleField;
            var go = new GameObject(src.name, tr, asset) { layer = src.layer };
            go.activeSelfField = src.activeSelfField;
            map[src] = go;
            map[st] = tr;
            foreach (Component c in src.components)
            {
                if (c is Transform || c.destroyed) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                if (c is Behaviour b) ((Behaviour)copy).enabledField = b.enabledField;
                go.Attach(copy);
                map[c] = copy;
            }
            foreach (Transform child in st.children)
            {
                if (child.gameObject.destroyed) continue;
                GameObject cc = Build(child.gameObject, map, asset);
                cc.transform.parentField = tr;
                tr.children.Add(cc.transform);
            }
            return go;
        }

        // Serialized fields: public or [SerializeField], not static/readonly/[NonSerialized], declared below the core types.
        private static FieldInfo[] Serialized(Type type)
        {
            if (fieldCache.TryGetValue(type, out FieldInfo[] cached)) return cached;
            var list = new List<FieldInfo>();
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && t != typeof(object) && !coreTypes.Contains(t); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(flags))
                {
                    if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute), false)) continue;
                    if (f.IsPublic || f.IsDefined(typeof(SerializeField), false)) list.Add(f);
                }
            return fieldCache[type] = list.ToArray();
        }

        // Copies one serialized value: engine objects remapped into the clone, arrays/lists/[Serializable] classes copied,
        // values kept. Returns false for types Unity does not serialize (the clone keeps its constructor value).
        private static bool TryCopy(object value, Type type, Dictionary<Object, Object> map, int depth, out object result)
        {
            result = value;
            if (typeof(Object).IsAssignableFrom(type))
            {
                if (value is Object o && map.TryGetValue(o, out Object mapped)) result = mapped;
                return true;
            }
            if (type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal)) return true;
            if (depth > 10) return false;
            if (type.IsArray)
            {
                // A null array stays null in the clone. Unity's serializer writes a null
                // serialized array as empty, so the clone gets an empty array.
                if (value == null || type.GetArrayRank() != 1) return value == null;
                Type et = type.GetElementType();
                var src = (Array)value;
                var arr = Array.CreateInstance(et, src.Length);
                for (int i = 0; i < src.Length; i++)
                {
                    if (!TryCopy(src.GetValue(i), et, map, depth + 1, out object e)) return false;
                    arr.SetValue(e, i);
                }
                result = arr;
                return true;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                // A null list stays null here. In Unity the clone gets an empty list.
                if (value == null) return true;
                Type et = type.GetGenericArguments()[0];
                var list = (IList)Activator.CreateInstance(type);
                foreach (object item in (IList)value)
                {
                    if (!TryCopy(item, et, map, depth + 1, out object e)) return false;
                    list.Add(e);
                }
                result = list;
                return true;
            }
            // Structs (vectors, colours, ...) are plain values: nothing here serializes a struct of its own.
            if (type.IsValueType) return true;
            // Reference types: only user [Serializable] classes (not System collections, delegates, interfaces).
            if (type.IsInterface || type.IsAbstract || typeof(Delegate).IsAssignableFrom(type)
                || type.Assembly == typeof(object).Assembly || !type.IsDefined(typeof(SerializableAttribute), false))
                return false;
            // A null [Serializable] class field stays null, and a non-null one is copied as its
            // runtime subtype. Without [SerializeReference], Unity fills such a field with a new
            // instance of the field's declared type, and the subtype's extra data is lost.
            if (value == null) return true;
            Type actual = value.GetType();
            object copy = actual.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(actual, true) : RuntimeHelpers.GetUninitializedObject(actual);
            CopyInto(value, copy, map, depth);
            result = copy;
            return true;
        }

        private static void CopyInto(object from, object to, Dictionary<Object, Object> map, int depth)
        {
            foreach (FieldInfo f in Serialized(from.GetType()))
                if (TryCopy(f.GetValue(from), f.FieldType, map, depth + 1, out object v)) f.SetValue(to, v);
        }
    }
}
