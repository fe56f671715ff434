/*
 * Stand-in for the Unity engine, which can't be had here: GameObjects that hold components and
 * children, a frame loop (Engine.Tick) that calls Awake, Start and Update and runs coroutines in
 * game time, an Animator that plays a clip with its events and root motion, Input holding the
 * keys pressed for one frame, and the plain value types.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        internal bool destroyed;

        public static bool operator ==(Object a, Object b) =>
            ReferenceEquals(a, null) || a.destroyed ? ReferenceEquals(b, null) || b.destroyed : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Destroys at once and calls no OnDestroy, unlike Unity, which calls OnDestroy and defers
        /// the destruction until after the current frame's Update loop.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (o is GameObject go) go.DestroyTree();
            else if (o is Component c && c.gameObject != null) c.gameObject.RemoveComponent(c);
        }

        /// <summary>
        /// Only behaviours registered in Engine.Behaviours are searched, so a Transform or any
        /// other component that is not a MonoBehaviour is never returned, unlike Unity, which finds
        /// every active loaded object of the type.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Component =>
            Engine.Behaviours.Where(b => b != null && b.gameObject.activeInHierarchy).OfType<T>().ToArray();

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var go = original.CloneTree(null);
            go.transform.position = position;
            go.transform.rotation = rotation;
            go.Wake();
            return go;
        }

        /// <summary>
        /// worldPositionStays is ignored and the copied positions are kept as they are, unlike
        /// Unity, which uses it to decide whether the copy keeps its world position under the new
        /// parent.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays)
        {
            var go = original.CloneTree(parent);
            go.Wake();
            return go;
        }
    }

    public class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();
        private bool _active = true;
        public Transform transform { get; private set; }
        public GameObject gameObject => this;

        public GameObject(string name = "GameObject", params Type[] components)
        {
            this.name = name;
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            transform.gameObject = this;
            _components.Add(transform);
            foreach (var t in components.Where(t => t != typeof(RectTransform) && t != typeof(Transform))) AddComponent(t);
        }

        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Activation here runs only Awake; OnEnable and OnDisable, which Unity calls on activation
        /// and deactivation, are never called in this stub.
        /// </summary>
        public void SetActive(bool value)
        {
            _active = value;
            if (activeInHierarchy) Wake();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type t)
        {
            var c = (Component)Activator.CreateInstance(t, true);
            c.gameObject = this;
            _components.Add(c);
            if (c is MonoBehaviour mb)
            {
                Engine.Behaviours.Add(mb);
                if (activeInHierarchy) Engine.Awake(mb);
            }
            return c;
        }

        internal void RemoveComponent(Component c)
        {
            _components.Remove(c);
            c.destroyed = true;
            if (c is MonoBehaviour mb) Engine.Behaviours.Remove(mb);
        }

        public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();

        /// <summary>Calls the method of that name on every component that has one.</summary>
        internal void SendMessage(string methodName)
        {
            // Only parameterless methods are found, and nothing happens when no component has one,
            // unlike Unity's default, which logs an error when there is no receiver.
            foreach (var c in _components.ToList())
                c.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(c, null);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            Tree().Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g._components.OfType<T>()).ToArray();

        internal IEnumerable<GameObject> Tree() =>
            new[] { this }.Concat(transform.children.SelectMany(c => c.gameObject.Tree()));

        /// <summary>Awake for every behaviour below that has not had it, once active.</summary>
        internal void Wake()
        {
            if (!activeInHierarchy) return;
            foreach (var g in Tree().ToList())
                if (g.activeInHierarchy)
                    foreach (var mb in g._components.OfType<MonoBehaviour>().ToList()) Engine.Awake(mb);
        }

        internal void DestroyTree()
        {
            foreach (var g in Tree().ToList())
            {
                foreach (var c in g._components.ToList()) g.RemoveComponent(c);
                g.destroyed = true;
            }
            transform.SetParent(null);
        }

        /// <summary>Copies the hierarchy and its components; references inside it point at the copies.</summary>
        internal GameObject CloneTree(Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            var root = CloneInto(parent, map);
            foreach (var c in map.Values.OfType<Component>())
            {
                for (var t = c.GetType(); t != typeof(Object); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (typeof(Object).IsAssignableFrom(f.FieldType) && f.GetValue(c) is Object o && map.TryGetValue(o, out var copy))
                            f.SetValue(c, copy);
                c.OnCloned();
            }
            return root;
        }

        private GameObject CloneInto(Transform parent, Dictionary<Object, Object> map)
        {
            var go = new GameObject(map.Count == 0 ? name + "(Clone)" : name,
                transform is RectTransform ? new[] { typeof(RectTransform) } : new Type[0]);
            go._active = _active;
            map[this] = go;
            map[transform] = go.transform;
            go.transform.CopyFrom(transform);
            go.transform.SetParent(parent);
            foreach (var c in _components.Where(c => !(c is Transform)))
            {
                var copy = c.Copy();
                copy.gameObject = go;
                copy.destroyed = false;
                go._components.Add(copy);
                if (copy is MonoBehaviour mb) { mb.awoken = mb.started = false; mb.routines.Clear(); Engine.Behaviours.Add(mb); }
                map[c] = copy;
            }
            foreach (var child in transform.children.ToList()) child.gameObject.CloneInto(go.transform, map);
            return go;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        internal Component Copy() => (Component)MemberwiseClone();
        /// <summary>Called on a copy made by Instantiate, after its references were pointed at the copies.</summary>
        protected internal virtual void OnCloned() { }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
        internal readonly List<Routine> routines = new List<Routine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var r = new Routine { Body = routine };
            routines.Add(r);
            Engine.Step(this, r);
            return new Coroutine();
        }
    }

    internal class Routine
    {
        public IEnumerator Body;
        public float WakeAt;
    }

    public class AnimationEvent
    {
        public float time { get; set; }
        public string functionName { get; set; }
    }

    /// <summary>A clip: its length at speed 1, its root's speed and the events that call a method of its GameObject.</summary>
    public class AnimationClip : Object
    {
        public float length { get; }
        public Vector3 averageSpeed { get; }
        public AnimationEvent[] events { get; }

        internal AnimationClip(string name, float length, Vector3 averageSpeed, params AnimationEvent[] events)
        {
            this.name = name; this.length = length; this.averageSpeed = averageSpeed; this.events = events;
        }
    }

    public struct AnimatorClipInfo
    {
        public AnimationClip clip { get; internal set; }
    }

    /// <summary>Plays the clip a trigger names at speed; Play advances it by one frame, calls the events it passes and gives the root's velocity.</summary>
    public class Animator : Behaviour
    {
        internal Dictionary<string, AnimationClip> triggers = new Dictionary<string, AnimationClip>();
        private AnimationClip _clip;
        private float _time;
        public float speed { get; set; } = 1f;
        public Vector3 velocity { get; private set; }

        public void SetTrigger(string name)
        {
            if (triggers.TryGetValue(name, out var clip)) { _clip = clip; _time = 0f; }
        }

        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex) =>
            _clip == null ? new AnimatorClipInfo[0] : new[] { new AnimatorClipInfo { clip = _clip } };

        internal void Play(float dt)
        {
            velocity = Vector3.zero;
            if (_clip == null) return;
            var clip = _clip;
            float from = _time, to = _time + dt * speed;
            if (to > clip.length - 1e-4f) { to = clip.length; _clip = null; }
            _time = to;
            velocity = clip.averageSpeed * (dt > 0 ? (to - from) / dt : 0f);
            foreach (var e in clip.events.Where(e => e.time > from && e.time <= to + 1e-4f)) gameObject.SendMessage(e.functionName);
        }
    }

    public class Coroutine { }

    public class WaitForSeconds
    {
        public readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        /// <summary>
        /// position and localPosition are separate fields that ignore the parent, unlike Unity,
        /// where each is derived from the other through the parent chain.
        /// </summary>
        public Vector3 position, localPosition, localScale = Vector3.one;
        public Quaternion rotation = Quaternion.identity, localRotation = Quaternion.identity;
        /// <summary>
        /// Always world forward, whatever the rotation, unlike Unity, where it is rotated by the
        /// transform's rotation.
        /// </summary>
        public Vector3 forward => Vector3.forward;
        public int childCount => children.Count;
        public Transform GetChild(int i) => children[i];
        public Transform Find(string n) => children.FirstOrDefault(c => c.gameObject.name == n);

        /// <summary>
        /// No position changes, unlike Unity's SetParent, which by default keeps the world position
        /// by recomputing the local one.
        /// </summary>
        public void SetParent(Transform p)
        {
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
            if (p != null) gameObject.Wake();
        }

        internal virtual void CopyFrom(Transform t)
        {
            position = t.position; localPosition = t.localPosition; localScale = t.localScale;
            rotation = t.rotation; localRotation = t.localRotation;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, anchoredPosition, sizeDelta;

        internal override void CopyFrom(Transform t)
        {
            base.CopyFrom(t);
            if (t is RectTransform r) { anchorMin = r.anchorMin; anchorMax = r.anchorMax; anchoredPosition = r.anchoredPosition; sizeDelta = r.sizeDelta; }
        }
    }

    /// <summary>The frame loop: what Unity's player does each frame.</summary>
    public static class Engine
    {
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        private static double _clock;
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Where an exception thrown in a component goes; the frame goes on.</summary>
        public static Action<Exception> ExceptionHandler = e => Debug.LogException(e);

        private static void Call(MonoBehaviour mb, string method)
        {
            var key = (mb.GetType(), method);
            if (!Methods.TryGetValue(key, out var m))
            {
                for (var t = mb.GetType(); m == null && t != null; t = t.BaseType)
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Methods[key] = m;
            }
            try { m?.Invoke(mb, null); }
            catch (TargetInvocationException e) { ExceptionHandler(e.InnerException); }
        }

        internal static void Awake(MonoBehaviour mb)
        {
            if (mb.awoken) return;
            mb.awoken = true;
            Call(mb, "Awake");
        }

        /// <summary>One frame: advances the clocks, runs Start, Update and the coroutines, then releases the keys.</summary>
        public static void Tick(float dt)
        {
            Time.deltaTime = dt;
            // realtimeSinceStartup follows game time here and advances only by the dt passed to
            // Tick, unlike Unity, where it is wall-clock time.
            Time.time = Time.realtimeSinceStartup = (float)(_clock += dt);
            foreach (var mb in Behaviours.ToList())
            {
                if (mb.destroyed || !mb.enabled || !mb.gameObject.activeInHierarchy) continue;
                if (!mb.awoken) Awake(mb);
                if (!mb.started) { mb.started = true; Call(mb, "Start"); }
                if (!mb.destroyed) Call(mb, "Update");
            }
            foreach (var mb in Behaviours.ToList())
                foreach (var r in mb.routines.ToList())
                    if (!mb.destroyed && Time.time >= r.WakeAt) Step(mb, r);
            Input.EndFrame();
        }

        internal static void Step(MonoBehaviour mb, Routine r)
        {
            try
            {
                if (r.Body.MoveNext())
                {
                    r.WakeAt = r.Body.Current is WaitForSeconds w ? Time.time + w.Seconds : Time.time;
                    return;
                }
            }
            catch (Exception e) { ExceptionHandler(e); }
            mb.routines.Remove(r);
        }
    }

    public static class Time
    {
        public static float time, deltaTime, realtimeSinceStartup;
    }

    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space, Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt, Mouse0, Mouse1
    }

    /// <summary>Keys the host presses: down for one frame, held until released.</summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>(), Held = new HashSet<KeyCode>();

        public static void Press(KeyCode k) { Down.Add(k); Held.Add(k); }
        public static bool GetKeyDown(KeyCode k) => Down.Contains(k);
        public static bool GetKey(KeyCode k) => Held.Contains(k);

        internal static void EndFrame()
        {
            // Every key pressed this frame is also dropped from Held, so GetKey is true only in
            // the frame of Press, unlike Unity, where it stays true for as long as the key is
            // held.
            foreach (var k in Down) Held.Remove(k);
            Down.Clear();
        }
    }

    public static class Debug
    {
        public static Action<string> Output = System.Console.WriteLine;
        public static void LogException(Exception e) => Output("[Exception] " + e);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0, 0);
        public override string ToString() => $"({x}, {y})";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 forward => new Vector3(0, 0, 1);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float f) => new Vector3(a.x * f, a.y * f, a.z * f);
        public static float Distance(Vector3 a, Vector3 b) => (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public static Quaternion identity => new Quaternion { w = 1 };
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1);
        public static Color black => new Color(0, 0, 0);
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public class Font : Object { }

    public class Sprite : Object { }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
    }

    public class Text : Graphic
    {
        public string text = "";
        public TextAnchor alignment;
        public bool supportRichText;
    }

    public class Image : Graphic { }

    public class Selectable : MonoBehaviour
    {
        public bool interactable = true;
    }

    public class Button : Selectable
    {
        public ButtonClickedEvent onClick = new ButtonClickedEvent();

        public class ButtonClickedEvent
        {
            private readonly List<Action> _listeners = new List<Action>();
            public void AddListener(Action a) => _listeners.Add(a);
            public void Invoke() { foreach (var a in _listeners.ToList()) a(); }
        }

        protected internal override void OnCloned() => onClick = new ButtonClickedEvent();
    }
}
