// Stand-in for the Unity engine (UnityEngine and its UI, EventSystems, Events and Rendering
// modules): a plain object model, frame loop, coroutines, transforms, box raycasts and the
// rendering types Floppy touches. Nothing is drawn; values are kept so they can be read back.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsInactive { Exclude, Include }

    public class Object
    {
        static int nextId;
        readonly int id = ++nextId;
        internal bool destroyed;
        public string name { get; set; }

        public int GetEntityId() => id;

        static bool Alive(Object value) => value is not null && !value.destroyed;
        public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object value ? this == value : other == null && !Alive(this);
        public override int GetHashCode() => id;

        /// <summary>
        /// Destruction happens at once here. OnDisable and OnDestroy run, and the object leaves its
        /// parent's children and the find lists during the call. Unity defers Destroy until after
        /// the current frame's Update loop. A Transform is only flagged destroyed here, where Unity
        /// refuses to destroy a Transform and logs an error.
        /// </summary>
        public static void Destroy(Object target)
        {
            if (!Alive(target)) return;
            if (target is GameObject gameObject) gameObject.DestroyTree();
            else if (target is Component component && component is not Transform) component.gameObject.RemoveComponent(component);
            else target.destroyed = true;
        }

        /// <summary>
        /// worldPositionStays is ignored: the copy keeps the original's local position, rotation
        /// and scale under the new parent, while Unity with true keeps the world pose instead.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            var source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var map = new Dictionary<object, object>();
            var copy = source.CloneTree(parent, map);
            copy.name = source.name + "(Clone)";
            foreach (var pair in map)
                if (pair.Key is Component from && from is not Transform) CopyFields(from, (Component)pair.Value, map);
            copy.ActivateTree();
            return (T)map[original];
        }

        /// <summary>
        /// Copies every instance field, private and non-serialized ones included, remapping
        /// references into the copied hierarchy; Unity's Instantiate copies only serialized fields
        /// and leaves the rest at their defaults.
        /// </summary>
        static void CopyFields(Component from, Component to, Dictionary<object, object> map)
        {
            for (var type = from.GetType(); type != typeof(Component) && type != typeof(MonoBehaviour); type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (type == typeof(Behaviour) && field.Name != nameof(Behaviour.enabledSelf)) continue;
                    var value = field.GetValue(from);
                    field.SetValue(to, value != null && map.TryGetValue(value, out var mapped) ? mapped : value);
                }
        }

        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive) where T : Object =>
            GameObject.All.ToList().Where(o => inactive == FindObjectsInactive.Include || o.activeInHierarchy)
                .SelectMany(o => o.components.OfType<T>()).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new();
        internal readonly List<Component> components = new();
        bool active = true;
        public int layer { get; set; }
        public Transform transform { get; private set; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name, params Type[] components)
        {
            this.name = name; All.Add(this);
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            Attach(transform);
            foreach (var type in components) if (type != typeof(RectTransform)) AddComponent(type);
        }

        void Attach(Component component) { component.gameObject = this; components.Add(component); }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            if (activeInHierarchy) component.RunEnable();
            return component;
        }

        internal void RemoveComponent(Component component)
        {
            if (activeInHierarchy) component.RunDisable();
            if (component.awoken) component.Send("OnDestroy");
            components.Remove(component); component.destroyed = true;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            Tree().Where(o => includeInactive || o.activeInHierarchy).SelectMany(o => o.components.OfType<T>()).ToArray();
        /// <summary>
        /// Inactive parents are searched too here, while Unity's GetComponentInParent without
        /// includeInactive skips inactive GameObjects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (var current = transform; current != null; current = current.parent)
                if (current.gameObject.TryGetComponent(out T found)) return found;
            return default;
        }

        internal IEnumerable<GameObject> Tree() => new[] { this }.Concat(transform.children.ToList().SelectMany(c => c.gameObject.Tree()));

        public void SetActive(bool value)
        {
            if (active == value) return;
            bool was = activeInHierarchy; active = value;
            if (was && !activeInHierarchy) DeactivateTree();
            else if (!was && activeInHierarchy) ActivateTree();
        }

        internal void ActivateTree()
        {
            foreach (var gameObject in Tree().Where(o => o.activeInHierarchy).ToList())
                foreach (var component in gameObject.components.ToList()) if (!component.destroyed) component.RunEnable();
        }

        void DeactivateTree()
        {
            foreach (var gameObject in Tree().ToList())
                foreach (var component in gameObject.components.ToList()) component.RunDisable();
        }

        internal void DestroyTree()
        {
            if (destroyed) return;
            if (activeInHierarchy) DeactivateTree();
            foreach (var gameObject in Tree().Reverse().ToList())
            {
                foreach (var component in gameObject.components.ToList())
                    if (component.awoken) component.Send("OnDestroy");
                foreach (var component in gameObject.components) component.destroyed = true;
                gameObject.destroyed = true; All.Remove(gameObject);
            }
            transform.parent?.children.Remove(transform);
        }

        internal GameObject CloneTree(Transform parent, Dictionary<object, object> map)
        {
            var copy = new GameObject(name, transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes) { layer = layer, active = false };
            map[this] = copy; map[transform] = copy.transform;
            transform.CopyTo(copy.transform);
            copy.transform.SetParent(parent, false);
            foreach (var component in components.Where(c => c is not Transform))
            {
                var clone = (Component)Activator.CreateInstance(component.GetType(), true);
                copy.Attach(clone); map[component] = clone;
            }
            foreach (var child in transform.children.ToList()) child.gameObject.CloneTree(copy.transform, map);
            copy.active = active;
            return copy;
        }
    }

    public class Component : Object
    {
        internal bool awoken, enabledNow;
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public new string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

        internal virtual bool Enabled => true;

        internal void RunEnable()
        {
            if (!awoken) { awoken = true; Send("Awake"); }
            if (Enabled && !enabledNow && gameObject.activeInHierarchy && !destroyed) { enabledNow = true; Send("OnEnable"); }
        }

        internal virtual void RunDisable()
        {
            if (enabledNow) { enabledNow = false; Send("OnDisable"); }
        }

        static readonly Dictionary<(Type, string), MethodInfo> messages = new();
        internal void Send(string message)
        {
            var key = (GetType(), message);
            if (!messages.TryGetValue(key, out var method))
            {
                for (var type = GetType(); method == null && type != null; type = type.BaseType)
                    method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                messages[key] = method;
            }
            method?.Invoke(this, null);
        }
    }

    public class Behaviour : Component
    {
        internal bool enabledSelf = true;
        internal override bool Enabled => enabledSelf;
        public bool isActiveAndEnabled => enabledNow;
        public bool enabled
        {
            get => enabledSelf;
            set
            {
                enabledSelf = value;
                if (!value) RunDisable();
                else if (gameObject.activeInHierarchy) RunEnable();
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> coroutines = new();

        /// <summary>
        /// Starts even when the object is inactive, where Unity logs an error and starts nothing.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(routine); coroutines.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }

        public void StopAllCoroutines() { foreach (var c in coroutines) c.Done = true; coroutines.Clear(); }

        internal override void RunDisable()
        {
            base.RunDisable();
            if (!gameObject.activeInHierarchy) StopAllCoroutines();
        }
    }

    public sealed class Coroutine
    {
        readonly Stack<IEnumerator> stack = new();
        float resumeTime;
        int resumeFrame;
        internal bool Done;

        internal Coroutine(IEnumerator routine) => stack.Push(routine);
        internal bool Ready => Time.frameCount >= resumeFrame && Time.time >= resumeTime;

        internal void Step()
        {
            while (!Done)
            {
                if (!stack.Peek().MoveNext())
                {
                    stack.Pop();
                    if (stack.Count == 0) { Done = true; return; }
                    continue;
                }
                switch (stack.Peek().Current)
                {
                    case IEnumerator nested: stack.Push(nested); continue;
                    case WaitForSeconds wait: resumeTime = Time.time + wait.Seconds; resumeFrame = Time.frameCount + 1; return;
                    // Any other yielded value, a Coroutine included, waits just one frame here,
                    // while Unity waits for a yielded Coroutine to finish.
                    default: resumeFrame = Time.frameCount + 1; return;
                }
            }
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) => Seconds = seconds;
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    /// <summary>The host's frame loop: Update, then coroutines, then LateUpdate on every active behaviour.</summary>
    public static class Engine
    {
        public static void Reset()
        {
            foreach (var gameObject in GameObject.All) gameObject.destroyed = true;
            GameObject.All.Clear(); Physics.Colliders.Clear();
            Time.time = Time.unscaledTime = Time.deltaTime = 0; Time.frameCount = 0;
        }

        public static void Frame(float deltaTime = 1F / 60F)
        {
            Time.frameCount++; Time.deltaTime = deltaTime; Time.time += deltaTime; Time.unscaledTime += deltaTime;
            // Start is never sent here; Unity calls it once before a behaviour's first Update, so
            // set-up written in Start does not run under this loop.
            Send("Update");
            foreach (var behaviour in Behaviours().OfType<MonoBehaviour>())
                foreach (var coroutine in behaviour.coroutines.ToList())
                {
                    // Coroutines of a disabled behaviour pause here until it is enabled again,
                    // while Unity keeps running them until the object is deactivated or the
                    // behaviour destroyed.
                    if (!coroutine.Done && behaviour.isActiveAndEnabled && coroutine.Ready) coroutine.Step();
                    if (coroutine.Done) behaviour.coroutines.Remove(coroutine);
                }
            Send("LateUpdate");
        }

        public static void Run(float seconds, float deltaTime = 1F / 60F)
        {
            for (float end = Time.time + seconds - deltaTime / 2; Time.time < end;) Frame(deltaTime);
        }

        static List<Behaviour> Behaviours() => GameObject.All.ToList().SelectMany(o => o.components.OfType<Behaviour>()).ToList();

        static void Send(string message)
        {
            foreach (var behaviour in Behaviours())
                if (!behaviour.destroyed && behaviour.isActiveAndEnabled) behaviour.Send(message);
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new();
        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        /// <summary>
        /// worldPositionStays is ignored: local values are kept, so the world pose moves with the
        /// new parent, while Unity with true recomputes the local values to hold the world pose.
        /// </summary>
        public void SetParent(Transform value, bool worldPositionStays)
        {
            parent?.children.Remove(this);
            parent = value; value?.children.Add(this);
        }

        /// <summary>
        /// Matches only a direct child by exact name, unlike Unity, which also takes a
        /// slash-separated path to a deeper descendant.
        /// </summary>
        public Transform Find(string childName) => children.FirstOrDefault(c => c.name == childName);

        public Vector3 position
        {
            get => TransformPoint(Vector3.zero);
            set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }

        public Vector3 TransformPoint(Vector3 point)
        {
            var local = localPosition + localRotation * Vector3.Scale(localScale, point);
            return parent == null ? local : parent.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            var inParent = parent == null ? point : parent.InverseTransformPoint(point);
            var unrotated = Quaternion.Inverse(localRotation) * (inParent - localPosition);
            return new Vector3(unrotated.x / localScale.x, unrotated.y / localScale.y, unrotated.z / localScale.z);
        }

        internal virtual void CopyTo(Transform copy) { copy.localPosition = localPosition; copy.localRotation = localRotation; copy.localScale = localScale; }
    }

    public struct Rect
    {
        public float width, height;
        public Rect(float width, float height) { this.width = width; this.height = height; }
    }

    public sealed class RectTransform : Transform
    {
        Vector2 size;
        public Vector2 anchoredPosition { get; set; }
        /// <summary>
        /// rect comes from sizeDelta alone, with no anchors; in Unity the two agree only when the
        /// anchors coincide.
        /// </summary>
        public Rect rect => new(size.x, size.y);

        /// <summary>Changing the size sends OnRectTransformDimensionsChange to this object's behaviours.</summary>
        public Vector2 sizeDelta
        {
            get => size;
            set
            {
                size = value;
                foreach (var component in gameObject.components.OfType<Behaviour>().Where(b => b.isActiveAndEnabled).ToList())
                    component.Send("OnRectTransformDimensionsChange");
            }
        }

        internal override void CopyTo(Transform copy)
        {
            base.CopyTo(copy);
            var rectCopy = (RectTransform)copy; rectCopy.size = size; rectCopy.anchoredPosition = anchoredPosition;
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new(0, 0, 0);
        public static Vector3 one => new(1, 1, 1);
        public static Vector3 up => new(0, 1, 0);
        public static Vector3 down => new(0, -1, 0);
        public static Vector3 forward => new(0, 0, 1);
        public float sqrMagnitude => Dot(this, this);
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1E-5F ? this / magnitude : zero;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 ProjectOnPlane(Vector3 vector, Vector3 planeNormal)
        {
            float length = planeNormal.sqrMagnitude;
            return length < 1E-12F ? vector : vector - planeNormal * (Dot(vector, planeNormal) / length);
        }
        public override string ToString() => $"({x:F4}, {y:F4}, {z:F4})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new(0, 0, 0, 1);
        public static Quaternion Inverse(Quaternion q) => new(-q.x, -q.y, -q.z, q.w);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        /// <summary>Rotates by q v q*, so the all-zero quaternion turns every vector into zero.</summary>
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var r = q * new Quaternion(v.x, v.y, v.z, 0) * new Quaternion(-q.x, -q.y, -q.z, q.w);
            return new Vector3(r.x, r.y, r.z);
        }

        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            var f = forward.normalized;
            var r = Vector3.Cross(upwards, f).normalized;
            if (f.sqrMagnitude == 0 || r.sqrMagnitude == 0) return identity;
            var u = Vector3.Cross(f, r);
            float trace = r.x + u.y + f.z;
            if (trace > 0)
            {
                float s = MathF.Sqrt(trace + 1) * 2;
                return new((u.z - f.y) / s, (f.x - r.z) / s, (r.y - u.x) / s, s / 4);
            }
            if (r.x > u.y && r.x > f.z)
            {
                float s = MathF.Sqrt(1 + r.x - u.y - f.z) * 2;
                return new(s / 4, (r.y + u.x) / s, (f.x + r.z) / s, (u.z - f.y) / s);
            }
            if (u.y > f.z)
            {
                float s = MathF.Sqrt(1 + u.y - r.x - f.z) * 2;
                return new((r.y + u.x) / s, s / 4, (u.z + f.y) / s, (f.x - r.z) / s);
            }
            float t = MathF.Sqrt(1 + f.z - r.x - u.y) * 2;
            return new((f.x + r.z) / t, (u.z + f.y) / t, t / 4, (r.y - u.x) / t);
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1, 1, 1);
        public static Color black => new(0, 0, 0);
        public float maxColorComponent => Math.Max(r, Math.Max(g, b));
        public static Color operator *(Color c, float d) => new(c.r * d, c.g * d, c.b * d, c.a * d);
        /// <summary>
        /// Prints no alpha and no RGBA prefix, unlike Unity's Color.ToString.
        /// </summary>
        public override string ToString() => $"({r:F2}, {g:F2}, {b:F2})";
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Math.Clamp(t, 0, 1);
        public static int FloorToInt(float f) => (int)MathF.Floor(f);
        public static float SmoothStep(float from, float to, float t)
        {
            t = Math.Clamp(t, 0, 1); t = -2 * t * t * t + 3 * t * t;
            return to * t + from * (1 - t);
        }
    }

    public struct Bounds
    {
        public Vector3 center, size;
    }

    public sealed class Mesh : Object
    {
        public Rendering.IndexFormat indexFormat { get; set; }
        /// <summary>
        /// The getter returns the stored array itself, where Unity hands back a copy, so writes
        /// into the returned array change this mesh without a set.
        /// </summary>
        public Vector3[] vertices { get; set; } = Array.Empty<Vector3>();
        public Vector3[] normals { get; set; }
        public Vector2[] uv { get; set; }
        public int[] triangles { get; set; }
        public Bounds bounds { get; set; }
        public bool isReadable { get; private set; } = true;
        public void UploadMeshData(bool markNoLongerReadable) => isReadable = !markNoLongerReadable;

        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            Vector3 min = vertices[0], max = vertices[0];
            foreach (var v in vertices)
            {
                min = new(Math.Min(min.x, v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z));
                max = new(Math.Max(max.x, v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z));
            }
            bounds = new Bounds { center = (min + max) * .5F, size = max - min };
        }
    }

    public enum TextureFormat { RGB24 = 3 }
    public enum TextureWrapMode { Repeat }
    public enum FilterMode { Trilinear = 2 }

    public sealed class Texture2D : Object
    {
        static Texture2D white, black;
        public static Texture2D whiteTexture => white ??= new Texture2D(4, 4, TextureFormat.RGB24, false) { name = "UnityWhite" };
        public static Texture2D blackTexture => black ??= new Texture2D(4, 4, TextureFormat.RGB24, false) { name = "UnityBlack" };
        public int width { get; }
        public int height { get; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
        public int anisoLevel { get; set; }
        public byte[] pixels { get; private set; }
        public bool isReadable { get; private set; } = true;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; }

        public void SetPixelData(byte[] data, int mipLevel)
        {
            if (data.Length != width * height * 3) throw new ArgumentException("Texture data size does not match width × height × 3.");
            pixels = data;
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) => isReadable = !makeNoLongerReadable;
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> registered = new();
        internal readonly HashSet<string> Properties;
        public bool isSupported => true;
        Shader(string name, IEnumerable<string> properties) { this.name = name; Properties = new(properties); }

        /// <summary>The game's start-up registers the shaders it ships with their property names.</summary>
        public static void Register(string name, params string[] properties) => registered[name] = new Shader(name, properties);
        public static void Clear() => registered.Clear();
        public static Shader Find(string name) => registered.GetValueOrDefault(name);
    }

    public sealed class Material : Object
    {
        readonly Dictionary<string, object> values = new();
        public Shader shader { get; }
        public Material(Shader shader) => this.shader = shader;
        public bool HasProperty(string property) => shader.Properties.Contains(property);
        public void SetColor(string property, Color value) => values[property] = value;
        public void SetFloat(string property, float value) => values[property] = value;
        public void SetTexture(string property, Texture2D value) => values[property] = value;
        public void EnableKeyword(string keyword) => values[keyword] = true;
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> Values = new();
        public void SetColor(string property, Color value) => Values[property] = value;
        public void SetFloat(string property, float value) => Values[property] = value;
        public Color GetColor(string property) => Values.TryGetValue(property, out var value) ? (Color)value : default;
    }

    public class Renderer : Component
    {
        readonly MaterialPropertyBlock block = new();
        public Material sharedMaterial { get; set; }
        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.Values.Clear();
            foreach (var pair in block.Values) properties.Values[pair.Key] = pair.Value;
        }
        /// <summary>
        /// Merges the given values into the renderer's block and keeps keys the new block lacks,
        /// while Unity's SetPropertyBlock replaces the whole block.
        /// </summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties) => properties.Values.ToList().ForEach(p => block.Values[p.Key] = p.Value);
    }

    public sealed class MeshRenderer : Renderer { }
    public sealed class MeshFilter : Component { public Mesh sharedMesh { get; set; } }
    public sealed class Sprite : Object { }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        BoxCollider() => Physics.Colliders.Add(this);
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
    }

    public static class Physics
    {
        internal static readonly List<BoxCollider> Colliders = new();

        /// <summary>Casts against every active box collider on a layer of the mask and returns the nearest hit.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default; hitInfo.distance = float.MaxValue;
            Colliders.RemoveAll(c => c.destroyed);
            var end = origin + direction.normalized * maxDistance;
            foreach (var box in Colliders)
            {
                if (!box.enabled || !box.gameObject.activeInHierarchy || (layerMask & 1 << box.gameObject.layer) == 0) continue;
                if (box.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) continue;
                var from = box.transform.InverseTransformPoint(origin);
                var step = box.transform.InverseTransformPoint(end) - from;
                float enter = 0, exit = 1; int axis = -1; float sign = 0;
                for (int i = 0; i < 3 && enter <= exit; i++)
                {
                    float o = Get(from, i), d = Get(step, i), low = Get(box.center, i) - Get(box.size, i) / 2, high = low + Get(box.size, i);
                    if (MathF.Abs(d) < 1E-9F) { if (o < low || o > high) exit = -1; continue; }
                    float t0 = (low - o) / d, t1 = (high - o) / d, s = -1;
                    if (t0 > t1) { (t0, t1) = (t1, t0); s = 1; }
                    if (t0 > enter) { enter = t0; axis = i; sign = s; }
                    exit = Math.Min(exit, t1);
                }
                if (enter > exit || axis < 0 || enter * maxDistance >= hitInfo.distance) continue;
                var local = new Vector3(axis == 0 ? sign : 0, axis == 1 ? sign : 0, axis == 2 ? sign : 0);
                hitInfo = new RaycastHit { point = origin + (end - origin) * enter, normal = (box.transform.rotation * local).normalized, distance = enter * maxDistance, collider = box };
            }
            return hitInfo.collider != null;
        }

        static float Get(Vector3 v, int axis) => axis == 0 ? v.x : axis == 1 ? v.y : v.z;
    }

    public sealed class Camera : Behaviour
    {
        public float nearClipPlane { get; set; } = .3F;
        public float fieldOfView { get; set; } = 60;
        public float aspect { get; set; } = 16F / 9F;

        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            float height = 2 * position.z * MathF.Tan(fieldOfView * MathF.PI / 360);
            return transform.TransformPoint(new Vector3((position.x - .5F) * height * aspect, (position.y - .5F) * height, position.z));
        }
    }

    public sealed class Canvas : Behaviour { public Camera worldCamera { get; set; } }
    public sealed class CanvasGroup : Behaviour { public float alpha { get; set; } = 1; }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine.Events
{
    public class UnityEvent
    {
        readonly List<Action> listeners = new();
        public void AddListener(Action call) => listeners.Add(call);
        public void RemoveListener(Action call) => listeners.Remove(call);
        public void Invoke() { foreach (var call in listeners.ToList()) call(); }
    }
}

namespace UnityEngine.EventSystems
{
    public class PointerEventData
    {
        public enum InputButton { Left, Right, Middle }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        /// <summary>
        /// Defaults to false here; Unity's Graphic starts with raycastTarget true.
        /// </summary>
        public bool raycastTarget { get; set; }
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Image : Graphic { public Sprite sprite { get; set; } }
}
