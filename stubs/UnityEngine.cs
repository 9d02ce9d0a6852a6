// Stand-in for the Unity engine (UnityEngine) that runs the game: game objects, components and
// transforms, the IMGUI calls the plugin draws with, and the frame loop, all in memory. GUI records
// what is drawn instead of rendering it, and Engine lets the host queue input and step frames.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine {
    public class Object : Il2CppObjectBase {
        internal bool destroyed;
        /// <summary>
        /// Destroys at once in this stub, while Unity defers destruction until after the current
        /// frame's update loop.
        /// </summary>
        public static void Destroy(Object target) {
            if (target is GameObject gameObject) {
                foreach (var child in gameObject.transform.children.ToArray()) Destroy(child.gameObject);
                gameObject.transform.parent = null;
                foreach (var component in gameObject.components) component.destroyed = true;
            }
            else if (target is Component component) component.gameObject.components.Remove(component);
            target.destroyed = true;
        }
    }
    public sealed class GameObject : Object {
        internal readonly List<Component> components = new();
        public GameObject(string name, params Type[] components) {
            this.name = name;
            Attach(transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            foreach (var type in components.Where(t => !typeof(Transform).IsAssignableFrom(t))) AddComponent(type);
        }
        public string name { get; set; }
        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) => activeSelf = value;
        public Component AddComponent(Type type) {
            var ctor = type.GetConstructor(new[] { typeof(IntPtr) });
            return Attach((Component)(ctor != null ? ctor.Invoke(new object[] { IntPtr.Zero }) : Activator.CreateInstance(type)));
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();
        private Component Attach(Component component) {
            component.gameObject = this; components.Add(component);
            if (component is MonoBehaviour behaviour) Engine.behaviours.Add(behaviour);
            return component;
        }
        /// <summary>Copies this object, its components and children under parent, as instantiating a prefab does.</summary>
        internal GameObject Clone(Transform parent) {
            var copy = new GameObject(name, transform.GetType()) { activeSelf = activeSelf };
            copy.transform.localPosition = transform.localPosition; copy.transform.localScale = transform.localScale;
            if (transform is RectTransform rect) ((RectTransform)copy.transform).offsetMax = rect.offsetMax;
            copy.transform.parent = parent;
            // Components are copied shallowly, so their references still point at the originals,
            // unlike Unity's Instantiate, which remaps references within the copied hierarchy to
            // the copies.
            foreach (var component in components.Where(c => c is not Transform)) copy.Attach(component.Copy());
            foreach (var child in transform.children) child.gameObject.Clone(copy.transform);
            return copy;
        }
    }
    public class Component : Object {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        internal Component Copy() => (Component)MemberwiseClone();
    }
    public class MonoBehaviour : Component {
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr pointer) { }
    }
    public class Transform : Component {
        internal readonly List<Transform> children = new();
        private Transform parentTransform;
        public Transform parent {
            get => parentTransform;
            set { parentTransform?.children.Remove(this); parentTransform = value; value?.children.Add(this); }
        }
        public Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = new Vector3(1, 1, 1);
        /// <summary>
        /// Matches only a direct child's exact name; Unity also accepts a path with slashes.
        /// </summary>
        public Transform Find(string name) => children.FirstOrDefault(c => c.gameObject.name == name);
    }
    public sealed class RectTransform : Transform { public Vector2 offsetMax { get; set; } }

    public record struct Vector2(float x, float y) { public static Vector2 zero => default; }
    public record struct Vector3(float x, float y, float z) {
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    }
    public record struct Color(float r, float g, float b, float a = 1);
    public record struct Rect(float x, float y, float width, float height) {
        public bool Contains(Vector2 point) => point.x >= x && point.x < x + width && point.y >= y && point.y < y + height;
    }
    public static class Mathf {
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
    }
    /// <summary>The engine clock; the host advances it.</summary>
    public static class Time { public static float realtimeSinceStartup { get; set; } }
    public static class Screen { public static int width { get; set; } = 1280; public static int height { get; set; } = 720; }
    public sealed class Font : Object {
        public string fontName { get; private set; } public int size { get; private set; }
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font { fontName = fontname, size = size };
    }
    public sealed class Texture2D : Object { public static Texture2D whiteTexture { get; } = new Texture2D(); }

    public enum TextAnchor { UpperLeft, MiddleLeft }
    public enum TextClipping { Overflow, Clip }
    public enum FontStyle { Normal, Bold }
    public enum EventType { MouseDown, KeyDown, Repaint, Used }
    public enum KeyCode { None, Escape }
    public sealed class GUIStyleState { public Color textColor { get; set; } = new Color(1, 1, 1); }
    public sealed class GUIStyle {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) {
            font = other.font; fontSize = other.fontSize; richText = other.richText; alignment = other.alignment;
            clipping = other.clipping; fontStyle = other.fontStyle; normal = new GUIStyleState { textColor = other.normal.textColor };
        }
        public Font font { get; set; } public int fontSize { get; set; } public bool richText { get; set; }
        public TextAnchor alignment { get; set; } public TextClipping clipping { get; set; } public FontStyle fontStyle { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
    }
    public sealed class GUISkin { public GUIStyle label { get; } = new GUIStyle(); public GUIStyle button { get; } = new GUIStyle(); }
    public sealed class Event {
        public static Event current { get; internal set; } = new Event { type = EventType.Repaint };
        public EventType type { get; set; } public KeyCode keyCode { get; set; } public Vector2 mousePosition { get; set; }
        public void Use() => type = EventType.Used;
    }

    /// <summary>IMGUI: records each label and button with its screen rect, text and text colour.</summary>
    public static class GUI {
        public static readonly List<(Rect Rect, string Text, Color Color)> Drawn = new();
        private static readonly Stack<Vector2> origins = new();
        private static Vector2 origin;
        public static int depth { get; set; }
        public static Color color { get; set; } = new Color(1, 1, 1);
        public static GUISkin skin { get; } = new GUISkin();
        private static Rect OnScreen(Rect r) => new(r.x + origin.x, r.y + origin.y, r.width, r.height);
        /// <summary>
        /// Records the style's text colour without GUI.color, which in Unity tints what is drawn.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => Drawn.Add((OnScreen(position), text, style.normal.textColor));
        public static bool Button(Rect position, string text, GUIStyle style) {
            Label(position, text, style);
            // Reports the click on MouseDown, where Unity's button reports it on the mouse
            // release.
            if (Event.current.type != EventType.MouseDown || !OnScreen(position).Contains(Event.current.mousePosition)) return false;
            Event.current.Use(); return true;
        }
        public static void BeginGroup(Rect position) { origins.Push(origin); origin = new Vector2(origin.x + position.x, origin.y + position.y); }
        public static void EndGroup() => origin = origins.Pop();
        /// <summary>
        /// No clipping, scrollbars or scroll input here; the scroll position comes back unchanged,
        /// unlike Unity.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) {
            BeginGroup(new Rect(position.x - scrollPosition.x, position.y - scrollPosition.y, viewRect.width, viewRect.height));
            return scrollPosition;
        }
        public static void EndScrollView() => EndGroup();
        public static void DrawTexture(Rect position, Texture2D image) { }
    }

    /// <summary>The engine's frame loop, stepped by the host.</summary>
    public static class Engine {
        internal static readonly List<MonoBehaviour> behaviours = new();
        private static readonly Queue<Event> pending = new();
        public static void Press(KeyCode key) => pending.Enqueue(new Event { type = EventType.KeyDown, keyCode = key });
        public static void Click(Vector2 at) => pending.Enqueue(new Event { type = EventType.MouseDown, mousePosition = at });
        /// <summary>Update, then OnGUI once per pending event (else one repaint), on every live, active behaviour.</summary>
        public static void Frame() {
            behaviours.RemoveAll(b => b.destroyed);
            var live = behaviours.Where(b => b.gameObject.activeInHierarchy).ToArray();
            foreach (var behaviour in live) Call(behaviour, "Update");
            do {
                // No Layout event is sent, unlike Unity, which calls OnGUI for layout as well as
                // for each input and repaint event.
                Event.current = pending.Count > 0 ? pending.Dequeue() : new Event { type = EventType.Repaint };
                GUI.Drawn.Clear();
                foreach (var behaviour in live.Where(b => !b.destroyed)) Call(behaviour, "OnGUI");
            } while (pending.Count > 0);
        }
        /// <summary>
        /// Exceptions propagate to the host and stop the frame, whereas Unity logs an exception
        /// from a message and goes on with the other behaviours.
        /// </summary>
        private static void Call(MonoBehaviour behaviour, string message) =>
            behaviour.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)
                ?.Invoke(behaviour, BindingFlags.DoNotWrapExceptions, null, null, null);
    }
}
