// Stand-in for Unity's AssetBundle and TextMeshPro's text: a bundle is a placeholder text file, one line per object:
//   <path>[ @x,y,z]: <Component>[(field=value;field=value)] ...
// The path is the prefab name, then child names separated by '/'. A field names a component type (the component of
// that type on the same object), a Mesh or Vector3 as x,y,z (a Mesh is a blank box of that size), or a plain value.
// A field may be a path into nested fields (m_itemData.m_shared.m_name).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        private readonly Dictionary<string, GameObject> m_prefabs = new();

        public T LoadAsset<T>(string name) where T : Object => m_prefabs.TryGetValue(name, out GameObject go) ? go as T : null;
        /// <summary>
        /// Only the root prefabs are returned here, as GameObject[], while Unity's LoadAllAssets
        /// returns every asset of the bundle as Object[].
        /// </summary>
        public GameObject[] LoadAllAssets() => m_prefabs.Values.ToArray();

        /// <summary>
        /// Here the whole stream is read and then disposed with the reader. Unity's LoadFromStream
        /// reads a built binary bundle and needs the stream kept open while the bundle is loaded.
        /// </summary>
        public static AssetBundle LoadFromStream(Stream stream)
        {
            var bundle = new AssetBundle();
            using var reader = new StreamReader(stream);
            while (reader.ReadLine() is { } line)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith('#')) continue;
                int colon = line.IndexOf(':');
                string[] head = line[..colon].Split(" @");
                GameObject go = bundle.Get(head[0].Trim());
                if (head.Length > 1) go.transform.localPosition = ParseVector(head[1]);
                foreach (string token in Tokens(line[(colon + 1)..]))
                {
                    int open = token.IndexOf('(');
                    Component c = go.AddComponent(FindType(open < 0 ? token : token[..open]));
                    if (open < 0) continue;
                    foreach (string assignment in token[(open + 1)..^1].Split(';', StringSplitOptions.RemoveEmptyEntries))
                    {
                        string[] kv = assignment.Split('=', 2);
                        SetPath(c, kv[0].Trim().Split('.'), kv[1].Trim());
                    }
                }
            }
            return bundle;
        }

        private GameObject Get(string path)
        {
            string[] parts = path.Split('/');
            if (!m_prefabs.TryGetValue(parts[0], out GameObject go))
                m_prefabs[parts[0]] = go = new GameObject(parts[0], true);
            foreach (string part in parts.Skip(1))
            {
                Transform child = go.transform.Find(part);
                if (child == null)
                {
                    child = new GameObject(part, true).transform;
                    child.SetParent(go.transform);
                }
                go = child.gameObject;
            }
            return go;
        }

        private static IEnumerable<string> Tokens(string text)
        {
            int depth = 0, start = 0;
            for (int i = 0; i <= text.Length; i++)
            {
                if (i < text.Length && text[i] == '(') depth++;
                if (i < text.Length && text[i] == ')') depth--;
                if (i < text.Length && (text[i] != ' ' || depth > 0)) continue;
                if (i > start) yield return text[start..i];
                start = i + 1;
            }
        }

        private static readonly Dictionary<string, Type> s_types = new();

        private static Type FindType(string name)
        {
            if (!s_types.TryGetValue(name, out Type type))
            {
                type = AppDomain.CurrentDomain.GetAssemblies().SelectMany(a =>
                {
                    try { return a.GetTypes(); }
                    catch (ReflectionTypeLoadException) { return Type.EmptyTypes; }
                }).FirstOrDefault(t => t.Name == name && t.IsSubclassOf(typeof(Component)))
                    ?? throw new InvalidDataException($"No component type named {name}");
                s_types[name] = type;
            }
            return type;
        }

        private static void SetPath(Component c, string[] path, string text)
        {
            object target = c;
            for (int i = 0; i < path.Length; i++)
            {
                FieldInfo f = target.GetType().GetField(path[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    ?? throw new InvalidDataException($"{target.GetType().Name} has no field {path[i]}");
                if (i < path.Length - 1)
                {
                    target = f.GetValue(target);
                    continue;
                }
                Type t = f.FieldType;
                object value = typeof(Component).IsAssignableFrom(t) ? c.GetComponent(t)
                    : t == typeof(Mesh) ? new Mesh { bounds = new Bounds(Vector3.zero, ParseVector(text)) }
                    : t == typeof(Vector3) ? ParseVector(text)
                    : t.IsEnum ? Enum.Parse(t, text)
                    : Convert.ChangeType(text, t, CultureInfo.InvariantCulture);
                f.SetValue(target, value);
            }
        }

        private static Vector3 ParseVector(string text)
        {
            float[] v = text.Split(',').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            return new Vector3(v[0], v[1], v[2]);
        }
    }
}

namespace TMPro
{
    /// <summary>
    /// A plain component with fields in this stub. TextMeshPro's TMP_Text is abstract, and its text
    /// and font sizes are properties.
    /// </summary>
    public class TMP_Text : UnityEngine.Component
    {
        public string text = "";
        public float fontSizeMin = 18f, fontSizeMax = 72f;
    }
}
