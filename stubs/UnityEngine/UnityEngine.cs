// Stand-in for the Unity engine's core module: the objects, maths, Time and Screen that the plugin and the start
// use. It is not the engine: there is no scene, physics or renderer, and the start plays the engine's loop by
// calling SendMessage. Only the members that are called are here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        // The live components, as FindObjectsByType sees them.
        internal static readonly List<Component> live = new List<Component>();
        private bool destroyed;

        public string name { get; set; }

        /// <summary>
        /// As in Unity, a destroyed object tests false while the reference is still there.
        /// </summary>
        public static implicit operator bool(Object value) => value is not null && !value.destroyed;

        /// <summary>
        /// Destruction, including OnDestroy, takes effect at once here, while Unity defers it to
        /// the end of the frame.
        /// </summary>
        public static void Destroy(Object value)
        {
            if (!value)
            {
                return;
            }
            value.destroyed = true;
            if (value is GameObject gameObject)
            {
                foreach (var child in gameObject.transform.children.ToArray())
                {
                    Destroy(child.gameObject);
                }
                foreach (var component in gameObject.components.ToArray())
                {
                    Destroy(component);
                }
            }
            else if (value is Component component)
            {
                live.Remove(component);
                Call(component, "OnDestroy");
            }
        }

        /// <summary>
        /// The sort mode is ignored and components on inactive objects are included, while Unity
        /// leaves inactive ones out by default.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => live.OfType<T>().ToArray();

        /// <summary>
        /// Calls a message method by name, private or inherited, as the engine does; a component without it is
        /// skipped.
        /// </summary>
        internal static void Call(Component target, string method)
        {
            for (var type = target.GetType(); type != null; type = type.BaseType)
            {
                var found = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (found != null)
                {
                    found.Invoke(target, null);
                    return;
                }
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool activeSelf = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = Attach(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            foreach (var type in components.Where(type => type != typeof(RectTransform)))
            {
                AddComponent(type);
            }
        }

        public Transform transform { get; }
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>
        /// Awake runs as soon as the component is attached, as Unity does for an active object.
        /// </summary>
        public Component AddComponent(Type type)
        {
            // Awake runs here even on an inactive object and OnEnable is never called, unlike
            // Unity.
            var component = Attach((Component)Activator.CreateInstance(type, true));
            Call(component, "Awake");
            return component;
        }

        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>(bool includeInactive) where T : Component
        {
            if (!includeInactive && !activeInHierarchy)
            {
                return null;
            }
            return GetComponent<T>() ?? transform.children.Select(child => child.gameObject.GetComponentInChildren<T>(includeInactive)).FirstOrDefault(found => found != null);
        }

        /// <summary>
        /// A message that no component handles passes silently, while Unity's default logs an error
        /// for a missing receiver.
        /// </summary>
        public void SendMessage(string methodName)
        {
            foreach (var component in components.ToArray())
            {
                Call(component, methodName);
            }
        }

        private T Attach<T>(T component) where T : Component
        {
            component.gameObject = this;
            component.name = name;
            components.Add(component);
            live.Add(component);
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive) where T : Component => gameObject.GetComponentInChildren<T>(includeInactive);
    }

    public class MonoBehaviour : Component
    {
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentTransform;

        /// <summary>
        /// A plain stored value, not combined with the parent's the way Unity's world position is.
        /// </summary>
        public Vector3 position { get; set; }

        public Transform parent
        {
            get => parentTransform;
            set
            {
                parentTransform?.children.Remove(this);
                parentTransform = value;
                value?.children.Add(this);
            }
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 size { get; set; }

        /// <summary>
        /// Bottom left, top left, top right, bottom right, with position as the bottom left corner.
        /// </summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            // Pivot, rotation and scale play no part here, unlike Unity.
            fourCornersArray[0] = position;
            fourCornersArray[1] = new Vector3(position.x, position.y + size.y, position.z);
            fourCornersArray[2] = new Vector3(position.x + size.x, position.y + size.y, position.z);
            fourCornersArray[3] = new Vector3(position.x + size.x, position.y, position.z);
        }
    }

    public class ScriptableObject : Object
    {
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public sealed class Texture2D : Texture
    {
        /// <summary>
        /// Format and mip chain are ignored, and SetPixels checks the count but keeps no colours,
        /// while Unity honours and stores both.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }

        public void SetPixels(Color[] colors)
        {
            if (colors.Length != width * height)
            {
                throw new ArgumentException("SetPixels needs width * height colours");
            }
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect textureRect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, textureRect = rect, name = texture.name };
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
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public override string ToString() => FormattableString.Invariant($"(x:{x:0.##}, y:{y:0.##}, width:{width:0.##}, height:{height:0.##})");
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f, 1f);
        public override string ToString() => FormattableString.Invariant($"RGBA({r:0.###}, {g:0.###}, {b:0.###}, {a:0.###})");
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Abs(float value) => Math.Abs(value);
        public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
        public static int RoundToInt(float value) => (int)Math.Round(value, MidpointRounding.ToEven);
        public static int FloorToInt(float value) => (int)Math.Floor(value);
    }

    /// <summary>
    /// The start advances the clock; nothing here ticks by itself.
    /// </summary>
    public static class Time
    {
        public static float unscaledTime;
        public static float fixedDeltaTime = 0.02f;
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed values, where Unity reports the real screen size.
        /// </summary>
        public static int width = 1920;
        public static int height = 1080;
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }
    public enum FindObjectsSortMode { None }
}
