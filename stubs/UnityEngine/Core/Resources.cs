// Stand-in for UnityEngine.Resources (engine core). Reads files under Resources.root (the player
// sets it to <repo>/Resources; paths have no extension). A ScriptableObject comes from
// <path>.asset.json (its class named by "$type", else the asked type) or, when a ScriptableObject
// type is asked, <path>.json, deserialized with Unity's field rules, else a blank instance; a text
// file (.json .txt .bytes .csv .xml or no extension) is a TextAsset; a GameObject prefab, a
// component of one, or art (Sprite, Material, Texture2D, Font...) is a blank placeholder of the
// asked type (a prefab placeholder is a GameObject outside any scene, named after the file).
// Each asset is made once and handed out again, as Unity does.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    public static class Resources
    {
        static readonly string[] k_textExtensions = { ".json", ".txt", ".bytes", ".csv", ".xml", "" };
        internal static readonly Dictionary<string, Object> s_cache = new Dictionary<string, Object>();

        public static string root { get; set; } = "Resources";

        public static T Load<T>(string path) where T : Object
        {
            return Load(path, typeof(T)) as T;
        }

        public static Object Load(string path)
        {
            return Load(path, typeof(Object));
        }

        public static Object Load(string path, Type systemTypeInstance)
        {
            var type = systemTypeInstance;
            path = path.Replace('\\', '/');
            var file = Path.Combine(root, path);
            var name = Path.GetFileName(path);
            bool scriptable = typeof(ScriptableObject).IsAssignableFrom(type);
            if (scriptable || type == typeof(Object))
            {
                var asset = File.Exists(file + ".asset.json") ? file + ".asset.json" : scriptable && File.Exists(file + ".json") ? file + ".json" : null;
                var so = asset == null ? null : Cached(path + "|asset", () => JsonUtility.ReadScriptableObject(JObject.Parse(File.ReadAllText(asset)), type, name));
                if (type.IsInstanceOfType(so)) return so;
            }
            if (type.IsAssignableFrom(typeof(TextAsset)))
            {
                foreach (var ext in k_textExtensions)
                {
                    if (File.Exists(file + ext)) return Cached(path + "|text", () => new TextAsset(File.ReadAllBytes(file + ext), name));
                }
            }
            if (type == typeof(Object) || type == typeof(GameObject) || typeof(Component).IsAssignableFrom(type))
            {
                var go = (GameObject)Cached(path + "|prefab", () => new GameObject(name, 0));
                if (!typeof(Component).IsAssignableFrom(type)) return go;
                return go.GetComponent(type) ?? (type.IsAbstract ? null : go.AddComponent(type));
            }
            if (scriptable) return type.IsAbstract ? null : Cached(path + "|" + type.FullName, () => { var so = ScriptableObject.CreateInstance(type); so.m_name = name; return so; });
            return type == typeof(TextAsset) || type.IsAbstract ? null : Placeholder(path, type, name);
        }

        public static Object GetBuiltinResource(Type type, string path)
        {
            return Placeholder("builtin:" + path, type, Path.GetFileNameWithoutExtension(path));
        }

        static Object Placeholder(string path, Type type, string name)
        {
            return Cached(path + "|" + type.FullName, () =>
            {
                var o = (Object)Cloner.New(type);
                o.m_name = name;
                return o;
            });
        }

        static Object Cached(string key, Func<Object> make)
        {
            if (s_cache.TryGetValue(key, out var o) && o) return o;
            o = make();
            if (o != null) s_cache[key] = o;
            return o;
        }
    }
}
