// Stands in for UnityEngine.AssetBundle: instead of a Unity-built bundle it reads the placeholder
// bundle file (JSON, see AssetBundleReader) and builds its assets on demand.
using System;
using System.IO;

namespace UnityEngine
{
    public partial class AssetBundle : Object
    {
        private AssetBundleReader reader;

        // Null when the file is missing or is not a bundle, as Unity answers (Unity also logs an error).
        public static AssetBundle LoadFromFile(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            AssetBundleReader reader;
            try { reader = new AssetBundleReader(File.ReadAllText(path)); }
            catch (Exception e) when (e is System.Text.Json.JsonException || e is InvalidDataException) { return null; }

            return AsAsset(() => new AssetBundle { name = Path.GetFileName(path), reader = reader });
        }

        // The asset of that name, built once and then shared; null if absent or of another type.
        public T LoadAsset<T>(string name) where T : Object => reader?.Load(name, typeof(T)) as T;
    }
}
