// Stand-in for the Unity engine: the object model with its lifecycle (Awake, Start, OnDestroy, Invoke),
// the engine step, input and the math types the plugin calls. No rendering, physics or audio.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private string m_name = "";
        internal bool m_destroyed;

        public virtual string name { get => m_name; set => m_name = value; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.m_destroyed, bNull = b is null || b.m_destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object other) => other is Object o ? this == o : other is null && this == null;
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name;

        public static T Instantiate<T>(T original) where T : Object
        {
            GameObject source = original as GameObject ?? ((Component)(object)original).gameObject;
            GameObject copy = Engine.Clone(source, null);
            return original is GameObject ? (T)(object)copy : (T)(object)copy.GetComponent(original.GetType());
        }

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation) =>
            Instantiate(original, position, rotation, null);

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation, Transform parent)
        {
            GameObject copy = Engine.Clone(original, parent, position, rotation);
            return copy;
        }

        /// <summary>
        /// Destroys at once, unlike Unity, which defers Destroy to the end of the current frame and
        /// leaves the object usable until then; here OnDestroy has run, and the object compares
        /// equal to null, as soon as this returns.
        /// </summary>
        public static void Destroy(Object obj) => DestroyImmediate(obj);

        public static void DestroyImmediate(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform) DestroyImmediate(child.gameObject);
                foreach (Component c in go.m_components.ToList()) Engine.Kill(c);
                go.transform.SetParent(null);
                go.m_destroyed = true;
            }
            else if (obj is Component c)
            {
                c.gameObject.m_components.Remove(c);
                Engine.Kill(c);
            }
            else obj.m_destroyed = true;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new();
        internal bool m_asset;
        public int layer;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            AddComponent<Transform>();
        }

        internal GameObject(string name, bool asset) : this(name) => m_asset = asset;

        public Transform transform => (Transform)m_components[0];
        public bool activeSelf { get; private set; } = true;
        /// <summary>
        /// Only sets the flag, unlike Unity, which also runs OnEnable or OnDisable on the object's
        /// behaviours and changes activeInHierarchy for its children.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.m_gameObject = this;
            m_components.Add(component);
            // Awake runs here even when the object is inactive, unlike Unity, which waits to call
            // Awake until the object becomes active.
            if (!m_asset)
            {
                Engine.Call(component, "Awake");
                Engine.QueueStart(component);
            }
            return component;
        }

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => m_components.FirstOrDefault(type.IsInstanceOfType);

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
                if (t.gameObject.TryGetComponent(out T found)) return found;
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeSelf) return;
            found.AddRange(go.m_components.OfType<T>());
            foreach (Transform child in go.transform) Collect(child.gameObject, includeInactive, found);
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;
        public override string name { get => m_gameObject.name; set => m_gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain field: setting it runs no OnEnable or OnDisable, unlike Unity's enabled
        /// property.
        /// </summary>
        public bool enabled = true;
    }

    /// <summary>
    /// Update, FixedUpdate and LateUpdate are never sent here, unlike Unity; only Awake, Start,
    /// OnDestroy and InvokeRepeating targets run.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        /// <summary>
        /// A method name that is not found is skipped without a message each time it falls due,
        /// unlike Unity, which logs an error that the method couldn't be called.
        /// </summary>
        public void InvokeRepeating(string methodName, float time, float repeatRate) => Engine.Schedule(this, methodName, time, repeatRate);
    }

    public class Transform : Component, IEnumerable
    {
        private Transform m_parent;
        internal readonly List<Transform> m_children = new();
        public Vector3 localPosition = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => m_parent; set => SetParent(value); }
        public int childCount => m_children.Count;
        public Transform GetChild(int index) => m_children[index];
        public IEnumerator GetEnumerator() => m_children.ToList().GetEnumerator();

        /// <summary>
        /// Keeps localPosition, localRotation and localScale as they are, so the world pose moves
        /// with the new parent, unlike Unity's SetParent(parent), which keeps the world pose
        /// because worldPositionStays defaults to true.
        /// </summary>
        public void SetParent(Transform newParent)
        {
            m_parent?.m_children.Remove(this);
            m_parent = newParent;
            newParent?.m_children.Add(this);
        }

        /// <summary>Finds a descendant by a path of child names separated by '/'.</summary>
        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                current = current.m_children.FirstOrDefault(c => c.name == part);
                if (current == null) return null;
            }
            return current;
        }

        public Vector3 position
        {
            get => m_parent == null ? localPosition : m_parent.TransformPoint(localPosition);
            set => localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => m_parent == null ? localRotation : m_parent.rotation * localRotation;
            set => localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }

        public Vector3 lossyScale => m_parent == null ? localScale : Vector3.Scale(m_parent.lossyScale, localScale);

        public Matrix4x4 localToWorldMatrix =>
            (m_parent == null ? Matrix4x4.identity : m_parent.localToWorldMatrix) * Matrix4x4.TRS(localPosition, localRotation, localScale);

        public Matrix4x4 worldToLocalMatrix =>
            Matrix4x4.Scale(new Vector3(1f / localScale.x, 1f / localScale.y, 1f / localScale.z)) *
            Matrix4x4.Rotate(Quaternion.Inverse(localRotation)) * Matrix4x4.Translate(-localPosition) *
            (m_parent == null ? Matrix4x4.identity : m_parent.worldToLocalMatrix);

        public Vector3 TransformPoint(Vector3 point) => localToWorldMatrix.MultiplyPoint3x4(point);
        public Vector3 InverseTransformPoint(Vector3 point) => worldToLocalMatrix.MultiplyPoint3x4(point);

        public void SetPositionAndRotation(Vector3 newPosition, Quaternion newRotation)
        {
            position = newPosition;
            rotation = newRotation;
        }
    }

    public class Mesh : Object
    {
        public Bounds bounds;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;

        /// <summary>World-space box around the mesh of this object's MeshFilter.</summary>
        public Bounds bounds
        {
            get
            {
                Mesh mesh = GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                Matrix4x4 m = transform.localToWorldMatrix;
                Vector3 min = mesh.bounds.min, max = mesh.bounds.max;
                var result = new Bounds(m.MultiplyPoint3x4(min), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    result.Encapsulate(m.MultiplyPoint3x4(new Vector3((i & 1) == 0 ? min.x : max.x,
                        (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z)));
                }
                return result;
            }
        }
    }

    public class MeshRenderer : Renderer { }
    public class ParticleSystemRenderer : Renderer { }

    public class Collider : Component
    {
        public bool isTrigger;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public Vector3 size = Vector3.one;
    }

    public class Rigidbody : Component { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class RangeAttribute : Attribute
    {
        /// <summary>
        /// The limits are dropped, unlike Unity, whose attribute keeps them in its min and max
        /// fields.
        /// </summary>
        public RangeAttribute(float min, float max) { }
    }

    public static class Time
    {
        public static float time { get; internal set; }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308
    }

    /// <summary>Keys held now, and keys that went down since the last engine step.</summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> s_held = new(), s_down = new();
        public static bool GetKey(KeyCode key) => s_held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);

        public static void Press(KeyCode key)
        {
            if (s_held.Add(key)) s_down.Add(key);
        }

        public static void Release(KeyCode key) => s_held.Remove(key);
        internal static void EndStep() => s_down.Clear();
    }

    public static class Random
    {
        private static readonly System.Random s_random = new();
        /// <summary>
        /// NextDouble never returns 1, while Unity's value can be both 0 and 1.
        /// </summary>
        public static float value => (float)s_random.NextDouble();
        public static int Range(int min, int max) => s_random.Next(min, max);

        public static Vector2 insideUnitCircle
        {
            get
            {
                float angle = value * 2f * MathF.PI, radius = MathF.Sqrt(value);
                return new Vector2(MathF.Cos(angle) * radius, MathF.Sin(angle) * radius);
            }
        }
    }

    /// <summary>
    /// The engine's main loop: each step advances time, runs pending Start calls, due Invoke callbacks,
    /// work posted from other threads, and then the per-step hooks (the network's receive).
    /// </summary>
    public static class Engine
    {
        private sealed class Scheduled
        {
            public MonoBehaviour Target;
            public MethodInfo Method;
            public float Due, Rate;
        }

        private static readonly List<Component> s_pendingStart = new();
        private static readonly HashSet<System.IO.FileSystemWatcher> s_watchers = new();

        /// <summary>
        /// The engine's runtime keeps a file watcher that raises events alive until it stops; this runtime holds it
        /// only weakly, so the engine holds it here.
        /// </summary>
        static Engine() => new HarmonyLib.Harmony("UnityEngine.Runtime").Patch(
            HarmonyLib.AccessTools.PropertySetter(typeof(System.IO.FileSystemWatcher), "EnableRaisingEvents"),
            postfix: new HarmonyLib.HarmonyMethod(typeof(Engine), nameof(KeepWatcher)));

        private static void KeepWatcher(System.IO.FileSystemWatcher __instance, bool value)
        {
            if (value) s_watchers.Add(__instance);
            else s_watchers.Remove(__instance);
        }

        private static readonly List<Scheduled> s_scheduled = new();
        private static readonly ConcurrentQueue<Action> s_posted = new();
        public static event Action Stepped;

        public static void Post(Action work) => s_posted.Enqueue(work);

        public static void Step(float deltaTime = 0.02f)
        {
            Time.time += deltaTime;
            foreach (Component c in s_pendingStart.ToList())
            {
                s_pendingStart.Remove(c);
                if (c != null) Call(c, "Start");
            }
            foreach (Scheduled s in s_scheduled.Where(s => s.Due <= Time.time).ToList())
            {
                s.Due = s.Due + s.Rate > Time.time ? s.Due + s.Rate : Time.time + s.Rate;
                if (s.Target != null) Run(s.Target, s.Method);
            }
            while (s_posted.TryDequeue(out Action work)) work();
            Stepped?.Invoke();
            Input.EndStep();
        }

        internal static void Schedule(MonoBehaviour target, string method, float time, float rate) =>
            s_scheduled.Add(new Scheduled { Target = target, Method = Find(target.GetType(), method), Due = Time.time + time, Rate = rate });

        internal static void QueueStart(Component c) => s_pendingStart.Add(c);

        internal static void Kill(Component c)
        {
            if (c.m_destroyed) return;
            Call(c, "OnDestroy");
            c.m_destroyed = true;
            s_scheduled.RemoveAll(s => ReferenceEquals(s.Target, c));
        }

        private static MethodInfo Find(Type type, string method)
        {
            for (; type != null; type = type.BaseType)
            {
                MethodInfo found = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                    BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (found != null) return found;
            }
            return null;
        }

        internal static void Call(Component c, string method) => Run(c, Find(c.GetType(), method));

        /// <summary>Runs a message the way the engine does: an exception is logged and the run goes on.</summary>
        private static void Run(Component c, MethodInfo method)
        {
            try
            {
                method?.Invoke(c, null);
            }
            catch (TargetInvocationException e)
            {
                Console.Error.WriteLine($"[Error  : Unity] {e.InnerException}");
            }
        }

        /// <summary>
        /// Clones an object with its children and components into the world. Public fields are copied; references
        /// to objects inside the cloned hierarchy point at their copies; lists and serializable classes are copied.
        /// Awake runs on every new component, parents before children, and Start before the next step.
        /// </summary>
        internal static GameObject Clone(GameObject source, Transform parent, Vector3? position = null, Quaternion? rotation = null)
        {
            var map = new Dictionary<Object, Object>();
            var made = new List<(Component from, Component to)>();
            GameObject copy = CloneTree(source, parent, map, made, "(Clone)");
            if (position.HasValue) copy.transform.SetPositionAndRotation(position.Value, rotation.Value);
            foreach ((Component from, Component to) in made)
                for (Type t = from.GetType(); t != typeof(Component); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
                        if (!f.IsInitOnly) f.SetValue(to, CloneValue(f.GetValue(from), map));
            foreach ((Component _, Component to) in made) Call(to, "Awake");
            foreach ((Component _, Component to) in made) QueueStart(to);
            return copy;
        }

        private static GameObject CloneTree(GameObject source, Transform parent, Dictionary<Object, Object> map,
            List<(Component, Component)> made, string suffix = "")
        {
            var copy = new GameObject(source.name + suffix);
            copy.SetActive(source.activeSelf);
            copy.layer = source.layer;
            map[source] = copy;
            copy.transform.SetParent(parent);
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            map[source.transform] = copy.transform;
            foreach (Component c in source.m_components.Skip(1))
            {
                var clone = (Component)Activator.CreateInstance(c.GetType(), true);
                clone.m_gameObject = copy;
                copy.m_components.Add(clone);
                map[c] = clone;
                made.Add((c, clone));
            }
            foreach (Transform child in source.transform) CloneTree(child.gameObject, copy.transform, map, made);
            return copy;
        }

        private static object CloneValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out Object mapped) ? mapped : o;
                case string or ValueType: return value;
                case Array array:
                    var newArray = (Array)array.Clone();
                    for (int i = 0; i < array.Length; i++) newArray.SetValue(CloneValue(array.GetValue(i), map), i);
                    return newArray;
                case IList list when value.GetType().IsGenericType:
                    var newList = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list) newList.Add(CloneValue(item, map));
                    return newList;
            }
            Type type = value.GetType();
            if (!type.IsDefined(typeof(SerializableAttribute), false) || type.IsSubclassOf(typeof(Delegate))) return value;
            object copy = Activator.CreateInstance(type, true);
            foreach (FieldInfo f in type.GetFields(BindingFlags.Instance | BindingFlags.Public))
                f.SetValue(copy, CloneValue(f.GetValue(value), map));
            return copy;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}
