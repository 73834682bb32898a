/*
 * Stand-in for the Unity engine, which these machines lack: objects that read as null once
 * destroyed, GameObjects with components and a transform hierarchy, behaviours, sprite renderers,
 * plain value types, the clock, and EngineLoop.Step, the frame step that advances the clock and
 * calls Update on each enabled behaviour. Nothing is rendered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine
{
    public class Object : Il2CppObjectBase
    {
        public Object(IntPtr pointer) : base(pointer) { }

        public virtual string name { get; set; } = "";

        private static bool IsGone(Object o) => ReferenceEquals(o, null) || o.WasCollected;

        /// <summary>A destroyed object equals null; two live ones are equal when they share a pointer.</summary>
        public static bool operator ==(Object a, Object b)
        {
            if (IsGone(a) || IsGone(b)) return IsGone(a) && IsGone(b);
            return a.Pointer == b.Pointer;
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o && this == o;

        public override int GetHashCode() => Pointer.GetHashCode();

        /// <summary>A GameObject takes its components and children with it.</summary>
        public static void Destroy(Object obj)
        {
            // Destruction takes effect at once here, while Unity destroys at the end of the
            // current frame.
            if (IsGone(obj)) return;
            if (obj is GameObject gameObject) gameObject.DestroyTree();
            else if (obj is Component component) EngineLoop.Remove(component);
            obj.WasCollected = true;
        }

        public static T[] FindObjectsOfType<T>() where T : Object =>
            EngineLoop.Components.OfType<T>().Where(c => (c as Component).gameObject.activeInHierarchy).ToArray();
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();
        private bool _active = true;

        public GameObject(string name) : base(IL2CPP.NewObject())
        {
            this.name = name;
            transform = new Transform(IL2CPP.NewObject()) { gameObject = this };
            _components.Add(transform);
        }

        public Transform transform { get; }
        public int layer { get; set; }
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// No OnEnable or OnDisable is sent here, unlike Unity.
        /// </summary>
        public void SetActive(bool value) => _active = value;

        /// <summary>Creates the component through its native-pointer constructor and sends it Awake.</summary>
        public T AddComponent<T>() where T : Component
        {
            if (!ClassInjector.IsKnown(typeof(T)))
                throw new NotSupportedException(typeof(T).FullName + " is not registered in the IL2CPP domain");
            // Only Awake is sent. Unity also sends OnEnable, and Start before the first Update.
            var component = (T)Activator.CreateInstance(typeof(T), IL2CPP.NewObject());
            component.gameObject = this;
            _components.Add(component);
            EngineLoop.Add(component);
            EngineLoop.Send(component, "Awake");
            return component;
        }

        public T GetComponent<T>() where T : Component => _components.OfType<T>().FirstOrDefault();

        internal void DestroyTree()
        {
            foreach (Transform child in transform.Children.ToArray()) Destroy(child.gameObject);
            transform.SetParent(null, false);
            // OnDestroy is never sent here, unlike Unity.
            foreach (Component component in _components)
            {
                EngineLoop.Remove(component);
                component.WasCollected = true;
            }
        }
    }

    public class Component : Object
    {
        public Component(IntPtr pointer) : base(pointer) { }

        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();

        public Transform(IntPtr pointer) : base(pointer) { }

        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public int childCount => Children.Count;

        /// <summary>
        /// worldPositionStays is ignored. With true, Unity adjusts the local position to keep the
        /// world position, and this stub never does.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            parent?.Children.Remove(this);
            parent = newParent;
            newParent?.Children.Add(this);
        }

        public Transform GetChild(int index) => Children[index];

        /// <summary>
        /// Only a direct child's exact name matches, while Unity's Find also takes paths such as
        /// "a/b".
        /// </summary>
        public Transform Find(string childName) => Children.FirstOrDefault(c => c.name == childName);
    }

    public class Behaviour : Component
    {
        public Behaviour(IntPtr pointer) : base(pointer) { }

        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }
    }

    public class Renderer : Component
    {
        public Renderer(IntPtr pointer) : base(pointer) { }

        public bool enabled { get; set; } = true;
        public int sortingLayerID { get; set; }
        public int sortingOrder { get; set; }
    }

    public sealed class SpriteRenderer : Renderer
    {
        public SpriteRenderer(IntPtr pointer) : base(pointer) { }

        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }

    public sealed class Texture2D : Object
    {
        private readonly Color[] _pixels;
        private readonly int _width;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : base(IL2CPP.NewObject())
        {
            _width = width;
            _pixels = new Color[width * height];
        }

        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }

        public void SetPixel(int x, int y, Color color) => _pixels[y * _width + x] = color;

        /// <summary>Would upload the pixels to the GPU; there is none here.</summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public sealed class Sprite : Object
    {
        private Sprite() : base(IL2CPP.NewObject()) { }

        /// <summary>Only the renderer would read the texture region; there is none here.</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite();
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color white => new Color(1f, 1f, 1f, 1f);
    }

    public struct Color32
    {
        public byte r, g, b, a;

        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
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

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public static Quaternion identity => new Quaternion { w = 1f };
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    /// <summary>The engine's player loop: one call is one frame.</summary>
    public static class EngineLoop
    {
        internal static readonly List<Component> Components = new List<Component>();

        internal static void Add(Component component) => Components.Add(component);
        internal static void Remove(Component component) => Components.Remove(component);

        public static void Step(float deltaTime)
        {
            Time.frameCount++;
            Time.unscaledTime += deltaTime;
            foreach (Component component in Components.ToArray())
            {
                if (component.WasCollected || !(component is Behaviour behaviour) || !behaviour.enabled ||
                    !component.gameObject.activeInHierarchy) continue;
                // Only Update is sent. Unity also sends LateUpdate after every Update.
                Send(component, "Update");
            }
        }

        /// <summary>Calls the named message method, at any visibility, declared anywhere up the hierarchy.</summary>
        internal static void Send(Component component, string message)
        {
            for (Type type = component.GetType(); type != null; type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public |
                    BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null) continue;
                try { method.Invoke(component, null); }
                catch (TargetInvocationException e) { Console.WriteLine($"[Engine] {message} threw: {e.InnerException}"); }
                return;
            }
        }
    }
}

namespace UnityEngine.UI
{
    public class MaskableGraphic : MonoBehaviour
    {
        public MaskableGraphic(IntPtr pointer) : base(pointer) { }

        public Color color { get; set; } = Color.white;
    }
}
