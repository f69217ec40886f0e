// Part of the AssetBundle stand-in: reads the placeholder bundle file (JSON) that takes the place of the
// Unity-built bundle, and builds its assets (GameObject trees, ScriptableObjects, materials, box meshes, sprites).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine
{
    /*
     * The file: { "about": "...", "assets": { "<asset name>": { "type": "<kind>", ... }, ... } }
     * Kinds:
     *   GameObject  a tree of nodes: { "name" (children only), "layer", "active", "pos", "rot" (local euler), "scale",
     *               "components": [ { "type": "<component type>", "<member>": value, ... } ], "children": [ node, ... ] }
     *   Material    { "colors": { "_BaseColor": [r, g, b(, a)] }, "floats": { "_Metallic": 0.2 } }
     *   Mesh        a blank box: { "size": [x, y, z], "center": [x, y, z], "slots": material slots (one submesh each),
     *               "faces": [slot of the +X, -X, +Y, -Y, +Z, -Z face] (default: face * slots / 6), "readable": true }
     *   Sprite      a square of one colour: { "size": pixels, "color": [r, g, b(, a)] }
     *   any other   a ScriptableObject type (e.g. "Item"): { "<member>": value, ... }
     * Members are public fields, [SerializeField] fields or settable public properties, found by name. Values: numbers,
     * bools, strings; arrays for vectors, colours, quaternions (euler or x,y,z,w), arrays and lists; enums by name or number;
     * nested objects for plain serializable classes; references as strings: "asset:Name" for another asset of the bundle,
     * "#path" for an object in the same tree ("#" the root, "#Model/Seat" a descendant), either one followed by ":Type"
     * to take that component ("#Model/Seat:InteractTrigger"). A GameObject reference to a component-typed member takes
     * the first component of that type.
     */
    internal sealed class AssetBundleReader
    {
        private static readonly string[] NodeKeys = { "type", "name", "layer", "active", "pos", "rot", "scale", "components", "children" };

        // Each face: outward normal and two edge axes with Cross(u, v) == normal (Unity's clockwise winding).
        private static readonly Vector3[,] Faces =
        {
            { new Vector3(1, 0, 0), new Vector3(0, 1, 0), new Vector3(0, 0, 1) },
            { new Vector3(-1, 0, 0), new Vector3(0, 0, 1), new Vector3(0, 1, 0) },
            { new Vector3(0, 1, 0), new Vector3(0, 0, 1), new Vector3(1, 0, 0) },
            { new Vector3(0, -1, 0), new Vector3(1, 0, 0), new Vector3(0, 0, 1) },
            { new Vector3(0, 0, 1), new Vector3(1, 0, 0), new Vector3(0, 1, 0) },
            { new Vector3(0, 0, -1), new Vector3(0, 1, 0), new Vector3(1, 0, 0) },
        };
        private static readonly (float u, float v)[] Corners = { (-1, -1), (1, -1), (1, 1), (-1, 1) };

        private readonly Dictionary<string, JsonElement> assets = new Dictionary<string, JsonElement>();
        private readonly Dictionary<string, Object> built = new Dictionary<string, Object>();

        private static readonly Dictionary<string, List<Type>> typeIndex = new Dictionary<string, List<Type>>();
        private static readonly HashSet<Assembly> indexed = new HashSet<Assembly>();

        public AssetBundleReader(string json)
        {
            var options = new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
            using (JsonDocument doc = JsonDocument.Parse(json, options))
            {
                JsonElement root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("assets", out JsonElement list) || list.ValueKind != JsonValueKind.Object)
                    throw new InvalidDataException("Not a bundle: no \"assets\" object.");
                foreach (JsonProperty p in list.EnumerateObject()) assets[p.Name] = p.Value.Clone();
            }
        }

        // Builds (once) and returns the named asset if it is of the wanted type. Everything made here is an asset.
        public Object Load(string name, Type wanted)
        {
            if (name == null || !assets.ContainsKey(name)) return null;
            Object asset = Object.AsAsset(() => Get(name));
            return wanted.IsInstanceOfType(asset) ? asset : null;
        }

        private Object Get(string name)
        {
            if (built.TryGetValue(name, out Object done)) return done;
            if (!assets.TryGetValue(name, out JsonElement e)) throw new InvalidDataException($"Bundle: no asset '{name}'.");
            string kind = e.TryGetProperty("type", out JsonElement k) ? k.GetString() : null;
            try
            {
                switch (kind)
                {
                    case "GameObject": return BuildTree(name, e);
                    case "Material": return BuildMaterial(name, e);
                    case "Mesh": return Keep(name, BoxMesh(name, e));
                    case "Sprite": return Keep(name, SolidSprite(name, e));
                    case null: throw new InvalidDataException("no \"type\"");
                }
                Type type = ResolveType(kind);
                if (!typeof(ScriptableObject).IsAssignableFrom(type)) throw new InvalidDataException($"{kind} is not a ScriptableObject");
                var so = ScriptableObject.CreateInstance(type);
                Keep(name, so);
                SetMembers(so, e, null, "type");
                return so;
            }
            catch (Exception error)
            {
                built.Remove(name);   // no half-built asset stays behind
                if (error is InvalidDataException && error.Message.StartsWith("Bundle")) throw;
                throw new InvalidDataException($"Bundle asset '{name}': {error.Message}", error);
            }
        }

        private Object Keep(string name, Object asset)
        {
            asset.name = name;
            built[name] = asset;
            return asset;
        }

        // ---------------------------------------------------------------- kinds

        private GameObject BuildTree(string name, JsonElement e)
        {
            var paths = new Dictionary<string, GameObject>();
            var pending = new List<(Component, JsonElement)>();
            GameObject root = Node(e, name, null, "", paths, pending);
            built[name] = root;
            // Members are set once the whole tree exists, so references may point anywhere in it.
            foreach ((Component c, JsonElement json) in pending) SetMembers(c, json, paths, "type");
            return root;
        }

        private GameObject Node(JsonElement e, string name, Transform parent, string path, Dictionary<string, GameObject> paths,
            List<(Component, JsonElement)> pending)
        {
            foreach (JsonProperty p in e.EnumerateObject())
                if (Array.IndexOf(NodeKeys, p.Name) < 0) throw new InvalidDataException($"node '{path}': unknown key '{p.Name}'");
            if (paths.ContainsKey(path)) throw new InvalidDataException($"two objects at '{path}'");

            var go = new GameObject(name);
            paths[path] = go;
            Transform t = go.transform;
            if (parent != null) t.SetParent(parent, false);
            if (e.TryGetProperty("layer", out JsonElement layer)) go.layer = layer.GetInt32();
            if (e.TryGetProperty("pos", out JsonElement pos)) t.localPosition = (Vector3)Convert(pos, typeof(Vector3), null);
            if (e.TryGetProperty("rot", out JsonElement rot)) t.localEulerAngles = (Vector3)Convert(rot, typeof(Vector3), null);
            if (e.TryGetProperty("scale", out JsonElement scale)) t.localScale = (Vector3)Convert(scale, typeof(Vector3), null);

            if (e.TryGetProperty("components", out JsonElement components))
                foreach (JsonElement c in components.EnumerateArray())
                {
                    string typeName = c.TryGetProperty("type", out JsonElement tn) ? tn.GetString() : throw new InvalidDataException($"node '{path}': component without \"type\"");
                    Type type = ResolveType(typeName);
                    if (!typeof(Component).IsAssignableFrom(type)) throw new InvalidDataException($"{typeName} is not a component");
                    Component added = type.IsInstanceOfType(t) ? t : go.AddComponent(type);
                    pending.Add((added, c));
                }

            if (e.TryGetProperty("children", out JsonElement children))
                foreach (JsonElement child in children.EnumerateArray())
                {
                    string childName = child.TryGetProperty("name", out JsonElement n) ? n.GetString() : throw new InvalidDataException($"node '{path}': child without \"name\"");
                    Node(child, childName, t, path.Length == 0 ? childName : path + "/" + childName, paths, pending);
                }

            if (e.TryGetProperty("active", out JsonElement active) && !active.GetBoolean()) go.SetActive(false);
            return go;
        }

        private Material BuildMaterial(string name, JsonElement e)
        {
            Check(e, "type", "colors", "floats");
            // Every material gets the "HDRP/Lit" shader here, whatever shader the material had,
            // and only the colours and floats listed in the file are set on it. A material loaded
            // from a Unity-built bundle keeps the shader and properties it was saved with.
            var material = new Material(Shader.Find("HDRP/Lit"));
            Keep(name, material);
            if (e.TryGetProperty("colors", out JsonElement colors))
                foreach (JsonProperty p in colors.EnumerateObject()) material.SetColor(p.Name, (Color)Convert(p.Value, typeof(Color), null));
            if (e.TryGetProperty("floats", out JsonElement floats))
                foreach (JsonProperty p in floats.EnumerateObject()) material.SetFloat(p.Name, (float)p.Value.GetDouble());
            return material;
        }

        // A box of 24 vertices (4 per face, each face uv'd 0..1), its faces shared out among the material slots.
        private Mesh BoxMesh(string name, JsonElement e)
        {
            Check(e, "type", "size", "center", "slots", "faces", "readable");
            Vector3 size = e.TryGetProperty("size", out JsonElement s) ? (Vector3)Convert(s, typeof(Vector3), null) : new Vector3(1, 1, 1);
            Vector3 center = e.TryGetProperty("center", out JsonElement c) ? (Vector3)Convert(c, typeof(Vector3), null) : Vector3.zero;
            int slots = e.TryGetProperty("slots", out JsonElement n) ? n.GetInt32() : 1;
            if (slots < 1) throw new InvalidDataException("a mesh needs at least one slot");
            int[] faceSlot = new int[6];
            for (int f = 0; f < 6; f++) faceSlot[f] = f * slots / 6;
            if (e.TryGetProperty("faces", out JsonElement faces)) faceSlot = (int[])Convert(faces, typeof(int[]), null);
            if (faceSlot.Length != 6) throw new InvalidDataException("\"faces\" needs six slots");

            var vertices = new Vector3[24];
            var uv = new Vector2[24];
            var triangles = new List<int>[slots];
            for (int i = 0; i < slots; i++) triangles[i] = new List<int>();
            for (int f = 0; f < 6; f++)
            {
                Vector3 normal = Faces[f, 0], u = Faces[f, 1], v = Faces[f, 2];
                for (int k = 0; k < 4; k++)
                {
                    Vector3 p = (normal + u * Corners[k].u + v * Corners[k].v) * 0.5f;
                    vertices[4 * f + k] = center + new Vector3(p.x * size.x, p.y * size.y, p.z * size.z);
                    uv[4 * f + k] = new Vector2((Corners[k].u + 1f) * 0.5f, (Corners[k].v + 1f) * 0.5f);
                }
                if (faceSlot[f] < 0 || faceSlot[f] >= slots) throw new InvalidDataException($"face {f} has slot {faceSlot[f]} of {slots}");
                int b = 4 * f;
                triangles[faceSlot[f]].AddRange(new[] { b, b + 1, b + 2, b, b + 2, b + 3 });
            }

            // The box gets only positions, uv and one triangle list per slot. No normals or
            // tangents are assigned, unlike a mesh imported into a Unity-built bundle, which
            // normally carries them.
            var mesh = new Mesh { name = name, vertices = vertices, uv = uv, subMeshCount = slots };
            for (int i = 0; i < slots; i++) mesh.SetTriangles(triangles[i].ToArray(), i);
            mesh.isReadable = !e.TryGetProperty("readable", out JsonElement r) || r.GetBoolean();
            return mesh;
        }

        private Sprite SolidSprite(string name, JsonElement e)
        {
            Check(e, "type", "size", "color");
            int size = e.TryGetProperty("size", out JsonElement s) ? s.GetInt32() : 32;
            Color color = e.TryGetProperty("color", out JsonElement c) ? (Color)Convert(c, typeof(Color), null) : new Color(1, 1, 1, 1);
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false, false) { name = name };
            var pixels = new Color[size * size];
            Array.Fill(pixels, color);
            texture.SetPixels(pixels);
            texture.Apply(false, false);
            return Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
        }

        private static void Check(JsonElement e, params string[] allowed)
        {
            foreach (JsonProperty p in e.EnumerateObject())
                if (Array.IndexOf(allowed, p.Name) < 0) throw new InvalidDataException($"unknown key '{p.Name}'");
        }

        // ---------------------------------------------------------------- members and values

        private void SetMembers(object target, JsonElement e, Dictionary<string, GameObject> paths, string skip)
        {
            Type type = target.GetType();
            foreach (JsonProperty p in e.EnumerateObject())
            {
                if (p.Name == skip) continue;
                MemberInfo member = FindMember(type, p.Name) ?? throw new InvalidDataException($"{type.Name} has no field or settable property '{p.Name}'");
                try
                {
                    if (member is FieldInfo f) f.SetValue(target, Convert(p.Value, f.FieldType, paths));
                    else if (member is PropertyInfo prop) prop.SetValue(target, Convert(p.Value, prop.PropertyType, paths));
                }
                catch (Exception error) when (!(error is InvalidDataException))
                {
                    throw new InvalidDataException($"{type.Name}.{p.Name}: {error.Message}", error);
                }
            }
        }

        // A public field, a [SerializeField] field or a public settable property, nearest the type first.
        private static MemberInfo FindMember(Type type, string name)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && t != typeof(Object); t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, flags);
                if (f != null && !f.IsInitOnly && (f.IsPublic || f.IsDefined(typeof(SerializeField), true))) return f;
                PropertyInfo p = t.GetProperty(name, flags);
                if (p != null && p.GetSetMethod() != null && p.GetIndexParameters().Length == 0) return p;
            }
            return null;
        }

        private object Convert(JsonElement v, Type t, Dictionary<string, GameObject> paths)
        {
            if (v.ValueKind == JsonValueKind.Null) return t.IsValueType ? Activator.CreateInstance(t) : null;
            if (t == typeof(string)) return v.GetString();
            if (t == typeof(bool)) return v.GetBoolean();
            if (t.IsEnum) return v.ValueKind == JsonValueKind.String ? Enum.Parse(t, v.GetString(), true) : Enum.ToObject(t, v.GetInt64());
            if (t.IsPrimitive) return System.Convert.ChangeType(v.GetDouble(), t, CultureInfo.InvariantCulture);
            if (t == typeof(Vector2)) { float[] f = Floats(v, 2, 2); return new Vector2(f[0], f[1]); }
            if (t == typeof(Vector3)) { float[] f = Floats(v, 3, 3); return new Vector3(f[0], f[1], f[2]); }
            if (t == typeof(Color)) { float[] f = Floats(v, 3, 4); return new Color(f[0], f[1], f[2], f.Length > 3 ? f[3] : 1f); }
            if (t == typeof(Quaternion))
            {
                float[] f = Floats(v, 3, 4);
                return f.Length == 3 ? Quaternion.Euler(f[0], f[1], f[2]) : new Quaternion(f[0], f[1], f[2], f[3]);
            }
            if (typeof(Object).IsAssignableFrom(t)) return Reference(v.GetString(), t, paths);
            if (t.IsArray)
            {
                Type element = t.GetElementType();
                var array = Array.CreateInstance(element, v.GetArrayLength());
                int i = 0;
                foreach (JsonElement item in v.EnumerateArray()) array.SetValue(Convert(item, element, paths), i++);
                return array;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(t);
                foreach (JsonElement item in v.EnumerateArray()) list.Add(Convert(item, t.GetGenericArguments()[0], paths));
                return list;
            }
            if (v.ValueKind == JsonValueKind.Object && !t.IsAbstract)
            {
                object plain = Activator.CreateInstance(t, true);
                SetMembers(plain, v, paths, null);
                return plain;
            }
            throw new InvalidDataException($"can't make a {t.Name} from {v.GetRawText()}");
        }

        private static float[] Floats(JsonElement v, int min, int max)
        {
            int n = v.ValueKind == JsonValueKind.Array ? v.GetArrayLength() : -1;
            if (n < min || n > max) throw new InvalidDataException($"expected {min}{(max > min ? "-" + max : "")} numbers, got {v.GetRawText()}");
            var f = new float[n];
            int i = 0;
            foreach (JsonElement x in v.EnumerateArray()) f[i++] = (float)x.GetDouble();
            return f;
        }

        // "asset:Name[:Type]" or "#path[:Type]", as the member's type wants it.
        private Object Reference(string text, Type t, Dictionary<string, GameObject> paths)
        {
            if (text == null) return null;
            Object found;
            string body;
            if (text.StartsWith("asset:", StringComparison.Ordinal)) body = text.Substring(6);
            else if (text.StartsWith("#", StringComparison.Ordinal)) body = text.Substring(1);
            else throw new InvalidDataException($"reference '{text}' must start with 'asset:' or '#'");
            int colon = body.IndexOf(':');
            string qualifier = colon >= 0 ? body.Substring(colon + 1) : null;
            if (colon >= 0) body = body.Substring(0, colon);

            if (text[0] == '#')
            {
                if (paths == null || !paths.TryGetValue(body, out GameObject go)) throw new InvalidDataException($"no object at '{text}'");
                found = go;
            }
            else found = Get(body);

            Type want = qualifier != null ? ResolveType(qualifier) : t;
            if (found is GameObject obj && !want.IsInstanceOfType(obj))
                found = obj.components.Find(c => want.IsInstanceOfType(c)) ?? throw new InvalidDataException($"'{text}' has no {want.Name}");
            if (!t.IsInstanceOfType(found)) throw new InvalidDataException($"'{text}' is a {found.GetType().Name}, not a {t.Name}");
            return found;
        }

        // A UnityEngine.Object type by full name or by name (global namespace first, then UnityEngine, then others),
        // from any loaded assembly that can hold one (the stand-ins' own, and those that reference it, like the mod's).
        internal static Type ResolveType(string name)
        {
            lock (typeIndex)
            {
                Assembly stubs = typeof(Object).Assembly;
                foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (!indexed.Add(asm) || asm.IsDynamic) continue;
                    if (asm != stubs && Array.Find(asm.GetReferencedAssemblies(), r => r.Name == stubs.GetName().Name) == null) continue;
                    Type[] all;
                    try { all = asm.GetTypes(); }
                    catch (ReflectionTypeLoadException error) { all = error.Types; }
                    foreach (Type type in all)
                    {
                        if (type == null || !typeof(Object).IsAssignableFrom(type)) continue;
                        foreach (string key in new[] { type.Name, type.FullName })
                        {
                            if (!typeIndex.TryGetValue(key, out List<Type> list)) typeIndex[key] = list = new List<Type>();
                            if (!list.Contains(type)) list.Add(type);
                        }
                    }
                }
                if (!typeIndex.TryGetValue(name, out List<Type> found)) throw new InvalidDataException($"no type '{name}' in the loaded assemblies");
                Type best = null;
                int bestRank = int.MaxValue;
                foreach (Type type in found)
                {
                    int rank = type.FullName == name ? 0 : type.Namespace == null ? 1 : type.Namespace == "UnityEngine" ? 2 : 3;
                    if (rank < bestRank) { best = type; bestRank = rank; }
                }
                return best;
            }
        }
    }
}
