// Stand-in for UnityEngine's core: objects that compare equal to null once destroyed, game
// objects with components and a transform hierarchy, the frame loop that runs behaviours, scenes,
// Time and Resources. No rendering: a frame only runs scripts and advances audio.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    /// <summary>
    /// Unity's HideFlags has more members; this stub defines only None and HideAndDontSave.
    /// </summary>
    [Flags] public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object : Il2CppSystem.Object
    {
        static readonly HashSet<IntPtr> destroyed = new();
        static readonly Dictionary<IntPtr, string> names = new();
        public Object() { }
        public Object(IntPtr pointer) : base(pointer) { }
        internal bool Alive => !destroyed.Contains(Pointer);
        public virtual string name { get => names.GetValueOrDefault(Pointer, ""); set => names[Pointer] = value; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => (int)(Pointer.ToInt64() >> 4);
        /// <summary>
        /// Returns only the name; Unity's Object.ToString adds the type in parentheses after it.
        /// </summary>
        public override string ToString() => name;
        public static bool operator ==(Object? a, Object? b)
        {
            bool aNull = a is null || !a.Alive, bNull = b is null || !b.Alive;
            return aNull || bNull ? aNull && bNull : a!.Pointer == b!.Pointer;
        }
        public static bool operator !=(Object? a, Object? b) => !(a == b);
        public static implicit operator bool(Object? o) => o is not null && o.Alive;
        public override bool Equals(object? other) => other is Object o && this == o;
        public override int GetHashCode() => Pointer.GetHashCode();

        /// <summary>Destroy takes effect at the end of the frame, as in Unity.</summary>
        public static void Destroy(Object? value) { if (value) Frames.Destroy(value!); }
        internal virtual void Kill() => destroyed.Add(Pointer);

        /// <summary>Copies an object; for a component, its game object with children and components.</summary>
        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);
        public static T Instantiate<T>(T original, Transform? parent) where T : Object
        {
            // The copy keeps the original's name exactly, here and in CloneTree; Unity adds
            // "(Clone)" to an instantiated object's name.
            if (original is not Component component) { var copy = (T)original.Copy(); copy.name = original.name; return copy; }
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var root = component.gameObject.CloneTree(map);
            foreach (var clone in map.Values) clone.Remap(map);
            root.transform.SetParent(parent, false);
            root.Activate();
            return (T)map[component];
        }
        internal Object Copy() { var copy = (Object)MemberwiseClone(); copy.Bind(Allocate()); return copy; }
        /// <summary>Points a clone's references to objects of the copied tree at their copies.</summary>
        internal virtual void Remap(Dictionary<Object, Object> map)
        {
            for (var type = GetType(); type != typeof(Object); type = type.BaseType!)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (typeof(Object).IsAssignableFrom(field.FieldType) && field.GetValue(this) is Object o && map.TryGetValue(o, out var copy))
                        field.SetValue(this, copy);
        }
    }

    public class ScriptableObject : Object { }

    public struct Scene
    {
        public int handle;
        public bool IsValid() => handle != 0;
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new();
        internal bool activeSelf = true;
        internal Scene sceneValue = SceneManagement.SceneManager.GetActiveScene();
        public GameObject(string name)
        {
            this.name = name;
            Frames.objects.Add(this);
            components.Add(new Transform { gameObjectValue = this });
        }
        public Transform transform => (Transform)components[0];
        public Scene scene => sceneValue;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (activeSelf == value) return;
            if (!value) Frames.Visit(this, b => b.Deactivate());
            activeSelf = value;
            if (value) Activate();
        }
        internal void Activate() => Frames.Visit(this, b => b.Activate());
        public T AddComponent<T>() where T : Component
        {
            var type = typeof(T);
            var component = (T)(type.GetConstructor(Type.EmptyTypes) is { } plain ? plain.Invoke(null)
                : Activator.CreateInstance(type, Il2CppObjectBase.Allocate())!);
            component.gameObjectValue = this;
            if (component is Transform t)
            {
                var old = transform; t.children.AddRange(old.children); t.parentValue = old.parentValue;
                foreach (var c in t.children) c.parentValue = t;
                if (t.parentValue != null) t.parentValue.children[t.parentValue.children.IndexOf(old)] = t;
                components[0] = t;
            }
            else components.Add(component);
            if (component is Behaviour b) b.Activate();
            return component;
        }
        public T? GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();
        internal GameObject CloneTree(Dictionary<Object, Object> map)
        {
            var copy = (GameObject)Copy();
            copy.name = name;
            map[this] = copy;
            typeof(GameObject).GetField(nameof(components), BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(copy, new List<Component>());
            Frames.objects.Add(copy);
            foreach (var c in components)
            {
                var cc = (Component)c.Copy(); map[c] = cc; cc.gameObjectValue = copy; copy.components.Add(cc);
                if (cc is Behaviour b) { b.awoken = b.started = b.live = false; }
            }
            var t = copy.transform; t.children = new();
            foreach (var child in transform.children) { var cg = child.gameObject.CloneTree(map); cg.transform.parentValue = t; t.children.Add(cg.transform); }
            return copy;
        }
        internal override void Kill() { foreach (var child in transform.children.ToArray()) if (child.gameObject.Alive) child.gameObject.Kill(); foreach (var c in components) { if (c is Behaviour b) b.Deactivate(); c.Kill(); } base.Kill(); Frames.objects.Remove(this); }
    }

    public class Component : Object
    {
        internal GameObject gameObjectValue = null!;
        public Component() { }
        public Component(IntPtr pointer) : base(pointer) { }
        public GameObject gameObject => gameObjectValue;
        public Transform transform => gameObjectValue.transform;
        public override string name { get => gameObjectValue.name; set => gameObjectValue.name = value; }
        public T? GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
        public T? GetComponentInChildren<T>(bool includeInactive) where T : Component => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public Il2CppReferenceArray<T> GetComponentsInChildren<T>(bool includeInactive) where T : Component
        {
            var found = new List<T>();
            void Walk(Transform t) { if (!includeInactive && !t.gameObject.activeInHierarchy) return; found.AddRange(t.gameObject.components.OfType<T>()); foreach (var c in t.children) Walk(c); }
            Walk(transform);
            return new(found.ToArray());
        }
    }

    public class Behaviour : Component
    {
        bool enabledValue = true;
        internal bool awoken, started, live;
        public Behaviour() { }
        public Behaviour(IntPtr pointer) : base(pointer) { }
        public bool enabled { get => enabledValue; set { if (enabledValue == value) return; enabledValue = value; if (value) Activate(); else Deactivate(); } }
        public bool isActiveAndEnabled => Alive && enabledValue && gameObject.activeInHierarchy;
        internal void Activate()
        {
            if (!Alive || !gameObject.activeInHierarchy) return;
            if (!awoken) { awoken = true; Frames.Message(this, "Awake"); }
            if (enabledValue && !live) { live = true; Frames.Message(this, "OnEnable"); }
        }
        internal void Deactivate() { if (live) { live = false; Frames.Message(this, "OnDisable"); } }
        internal override void Kill() { Deactivate(); if (awoken) Frames.Message(this, "OnDestroy"); base.Kill(); }
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }
    }

    public class Transform : Component
    {
        internal List<Transform> children = new();
        internal Transform? parentValue;
        public Transform? parent => parentValue;
        public Vector3 position { get; set; }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        /// <summary>
        /// worldPositionStays is ignored and position is a plain stored value, so reparenting never
        /// moves anything; Unity keeps or recomputes the world position according to that flag.
        /// </summary>
        public void SetParent(Transform? value, bool worldPositionStays)
        {
            parentValue?.children.Remove(this);
            parentValue = value;
            value?.children.Add(this);
        }
        public Transform? Find(string path)
        {
            var current = this;
            foreach (var part in path.Split('/')) { current = current.children.FirstOrDefault(c => c.name == part); if (current == null) return null; }
            return current;
        }
    }

    /// <summary>
    /// These values are independent stored properties in this stub; in Unity, setting offsets or
    /// anchors also changes sizeDelta and anchoredPosition.
    /// </summary>
    public class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; }
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
        public Vector2 pivot { get; set; }
        public Vector2 anchoredPosition { get; set; }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new(0, 0);
        public static Vector2 one => new(1, 1);
    }
    public struct Vector3 { public float x, y, z; }
    public struct Quaternion { public float x, y, z, w; }
    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b) : this(r, g, b, 1) { }
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public override string ToString() => $"RGBA({r:F2}, {g:F2}, {b:F2}, {a:F2})";
    }

    public static class Application
    {
        /// <summary>
        /// Both are fixed strings here; Unity reports the player's configured version and the
        /// engine it was built with.
        /// </summary>
        public static string version => "1.4.2";
        public static string unityVersion => "2020.3.48f1";
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float time { get; internal set; }
        /// <summary>
        /// Both follow game time, which advances only by the seconds passed to Frames.Step; in
        /// Unity, realtimeSinceStartup is wall-clock time and unscaledTime ignores timeScale.
        /// </summary>
        public static float unscaledTime => time;
        public static float realtimeSinceStartup => time;
    }

    public static class Resources
    {
        /// <summary>Every live object of that type, active or not.</summary>
        public static Il2CppReferenceArray<T> FindObjectsOfTypeAll<T>() where T : Object =>
            new(Frames.objects.SelectMany(g => g.components).OfType<T>().Concat(Il2CppObjectBase.All.OfType<T>().Where(o => o is not Component && o is not GameObject))
                .Where(o => o.Alive).Distinct().ToArray());
    }

    /// <summary>The stand-in's frame loop: what the Unity player does every frame.</summary>
    public static class Frames
    {
        internal static readonly List<GameObject> objects = new();
        static readonly List<Object> doomed = new();
        static readonly Dictionary<(Type, string), MethodInfo?> messages = new();
        internal static void Destroy(Object value) { if (!doomed.Contains(value)) doomed.Add(value); }
        internal static void Message(Behaviour target, string name)
        {
            var type = target.GetType();
            if (!messages.TryGetValue((type, name), out var method))
                messages[(type, name)] = method = type.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
            method?.Invoke(target, null);
        }
        internal static void Visit(GameObject root, Action<Behaviour> action)
        {
            foreach (var b in root.components.OfType<Behaviour>().ToArray()) action(b);
            foreach (var child in root.transform.children.ToArray()) Visit(child.gameObject, action);
        }
        /// <summary>One frame: Start once and Update on every enabled behaviour, audio, then the destroys.</summary>
        public static void Step(float seconds)
        {
            Time.frameCount++; Time.time += seconds;
            // Only Start and Update are sent; a Unity frame also sends FixedUpdate and LateUpdate.
            foreach (var b in objects.ToArray().SelectMany(g => g.components).OfType<Behaviour>().ToArray())
            {
                if (!b.isActiveAndEnabled) continue;
                try
                {
                    if (!b.started) { b.started = true; Message(b, "Start"); }
                    Message(b, "Update");
                }
                catch (TargetInvocationException e) { Console.WriteLine($"[Error:Unity] {b.GetType().Name}: {e.InnerException}"); }
            }
            foreach (var s in objects.ToArray().SelectMany(g => g.components).OfType<AudioSource>()) s.Advance(seconds);
            foreach (var o in doomed.ToArray()) o.Kill();
            doomed.Clear();
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        static int handle = 1;
        public static Scene GetActiveScene() => new() { handle = handle };
        /// <summary>Loads a new scene: the objects of the old one that were not kept are destroyed.</summary>
        public static void LoadScene(IEnumerable<GameObject> kept)
        {
            var keep = kept.ToHashSet();
            foreach (var g in Frames.objects.ToArray()) if (g.transform.parent == null && !keep.Contains(g)) Object.Destroy(g);
            Frames.Step(0);
            handle++;
        }
    }
}

namespace Unity.Mathematics
{
    public struct int2
    {
        public int x, y;
        public int2(int x, int y) { this.x = x; this.y = y; }
        public override string ToString() => $"({x},{y})";
    }
}
