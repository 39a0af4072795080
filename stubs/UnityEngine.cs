// Stand-in for the Unity engine: objects, components, the frame loop and IMGUI, with no rendering.
// Its IMGUI paints nothing; it records the text of every Label and Button drawn in a frame.
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.InputSystem;

#pragma warning disable CS0660, CS0661
namespace UnityEngine
{
    public class Object
    {
        private static int _lastInstanceId;
        private readonly int _instanceId = ++_lastInstanceId;
        private bool _destroyed;

        public string name { get; set; }

        public int GetInstanceID()
        {
            return _instanceId;
        }

        /// <summary>
        /// Here the object compares equal to null as soon as Destroy returns, while Unity destroys
        /// it only after the current Update loop, so there it stays non-null for the rest of that
        /// frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj != null)
            {
                obj.MarkDestroyed();
            }
        }

        public static void DontDestroyOnLoad(Object target)
        {
            // There are no scene loads here, so every object already survives them.
        }

        internal virtual void MarkDestroyed()
        {
            _destroyed = true;
        }

        /// <summary>
        /// As in Unity, a destroyed object compares equal to null.
        /// </summary>
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a._destroyed;
            bool bNull = ReferenceEquals(b, null) || b._destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;

        public bool activeInHierarchy
        {
            get { return activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        public void SetActive(bool value)
        {
            activeSelf = value;
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.gameObject = this;
            _components.Add(component);
            MonoBehaviour behaviour = component as MonoBehaviour;
            if (behaviour != null)
            {
                // No Awake or OnEnable is sent, unlike Unity, which runs Awake inside
                // AddComponent; behaviours here only ever get Update, OnGUI and OnDestroy from
                // RunFrame.
                EngineHost.Behaviours.Add(behaviour);
            }

            return component;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (this == null || (!includeInactive && !activeInHierarchy))
            {
                return;
            }

            for (int i = 0; i < _components.Count; i++)
            {
                if (_components[i] is T match && _components[i] != null)
                {
                    found.Add(match);
                }
            }

            for (int i = 0; i < transform.childCount; i++)
            {
                transform.GetChild(i).gameObject.Collect(found, includeInactive);
            }
        }

        internal override void MarkDestroyed()
        {
            base.MarkDestroyed();
            for (int i = 0; i < _components.Count; i++)
            {
                _components[i].MarkDestroyed();
            }

            for (int i = 0; i < transform.childCount; i++)
            {
                transform.GetChild(i).gameObject.MarkDestroyed();
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return gameObject.GetComponentsInChildren<T>(includeInactive);
        }
    }

    public sealed class Transform : Component
    {
        private readonly List<Transform> _children = new List<Transform>();

        public Transform parent { get; private set; }
        public int childCount { get { return _children.Count; } }

        public Transform GetChild(int index)
        {
            return _children[index];
        }

        public void SetParent(Transform newParent)
        {
            if (parent != null)
            {
                parent._children.Remove(this);
            }

            parent = newParent;
            if (newParent != null)
            {
                newParent._children.Add(this);
            }
        }

        /// <summary>
        /// Only a direct child with exactly this name is found; Unity also accepts a path of names
        /// separated by '/'.
        /// </summary>
        public Transform Find(string childName)
        {
            for (int i = 0; i < _children.Count; i++)
            {
                if (_children[i].gameObject.name == childName)
                {
                    return _children[i];
                }
            }

            return null;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Light : Behaviour
    {
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class SkinnedMeshRenderer : Renderer
    {
    }

    public class MeshRenderer : Renderer
    {
    }

    /// <summary>
    /// Does the engine's part of a frame. A host calls RunFrame once a frame and reads Drawn.
    /// </summary>
    public static class EngineHost
    {
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        private static string _click;

        /// <summary>
        /// The text of every Label and Button drawn by OnGUI in the last frame.
        /// </summary>
        public static List<string> Drawn { get; } = new List<string>();

        /// <summary>
        /// Clicks, in the next frame, the first button whose text contains the given text.
        /// </summary>
        public static void Click(string text)
        {
            _click = text;
        }

        internal static bool TakeClick(string buttonText)
        {
            if (_click == null || !buttonText.Contains(_click))
            {
                return false;
            }

            _click = null;
            return true;
        }

        public static void RunFrame(float deltaTime)
        {
            Time.unscaledTime += deltaTime;
            Drawn.Clear();
            Call("Update");
            // OnGUI runs once a frame here; Unity calls it once for each GUI event, layout and
            // repaint included.
            Call("OnGUI");
            for (int i = Behaviours.Count - 1; i >= 0; i--)
            {
                if (Behaviours[i] == null)
                {
                    Invoke(Behaviours[i], "OnDestroy");
                    Behaviours.RemoveAt(i);
                }
            }

            _click = null;
            Keyboard.current?.Release();
        }

        private static void Call(string method)
        {
            // Counted once, so behaviours added during the pass start next frame.
            int count = Behaviours.Count;
            for (int i = 0; i < count; i++)
            {
                MonoBehaviour behaviour = Behaviours[i];
                if (behaviour != null && behaviour.enabled && behaviour.gameObject.activeInHierarchy)
                {
                    Invoke(behaviour, method);
                }
            }
        }

        /// <summary>
        /// Unity calls these messages by name, private ones included.
        /// </summary>
        private static void Invoke(MonoBehaviour behaviour, string method)
        {
            MethodInfo info = behaviour.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            info?.Invoke(behaviour, null);
        }
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
    }

    public enum CursorLockMode
    {
        None,
        Locked,
        Confined
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public static class Screen
    {
        /// <summary>
        /// Settable here, while Unity's Screen.width and Screen.height are read-only.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max)
        {
            return value < min ? min : value > max ? max : value;
        }
    }

    public record struct Vector3(float x, float y, float z)
    {
        public static readonly Vector3 zero = new Vector3(0f, 0f, 0f);
    }

    public record struct Quaternion(float x, float y, float z, float w)
    {
        public static readonly Quaternion identity = new Quaternion(0f, 0f, 0f, 1f);
    }

    /// <summary>
    /// Keeps the translation, rotation and scale it was built from; nothing is rendered here.
    /// </summary>
    public record struct Matrix4x4(Vector3 position, Quaternion rotation, Vector3 scale)
    {
        public static Matrix4x4 TRS(Vector3 position, Quaternion rotation, Vector3 scale)
        {
            return new Matrix4x4(position, rotation, scale);
        }
    }

    public record struct Rect(float x, float y, float width, float height);

    public sealed record RectOffset(int left, int right, int top, int bottom);

    public record struct Color(float r, float g, float b, float a = 1f)
    {
        public static readonly Color white = new Color(1f, 1f, 1f);
    }

    public enum TextureFormat
    {
        RGBA32
    }

    public sealed class Texture2D : Object
    {
        private readonly int _width;
        private readonly Color[] _pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            _width = width;
            _pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color)
        {
            _pixels[y * _width + x] = color;
        }

        public void Apply()
        {
            // There is no GPU to upload the pixels to.
        }
    }

    public sealed class Font : Object
    {
        /// <summary>
        /// No system fonts are looked up here, so the first name asked for is taken.
        /// </summary>
        public static Font CreateDynamicFontFromOSFont(string[] fontNames, int size)
        {
            return new Font { name = fontNames[0] };
        }
    }

    public enum FontStyle
    {
        Normal,
        Bold
    }

    public enum TextAnchor
    {
        MiddleLeft,
        MiddleCenter
    }

    public enum ScaleMode
    {
        StretchToFill
    }

    public sealed class GUIStyleState
    {
        public Texture2D background;
        public Color textColor;

        internal GUIStyleState Copy()
        {
            return (GUIStyleState)MemberwiseClone();
        }
    }

    public sealed class GUIStyle
    {
        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool richText;
        public RectOffset padding;
        public GUIStyleState normal = new GUIStyleState();
        public GUIStyleState hover = new GUIStyleState();
        public GUIStyleState active = new GUIStyleState();

        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            font = other.font;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            richText = other.richText;
            padding = other.padding;
            normal = other.normal.Copy();
            hover = other.hover.Copy();
            active = other.active.Copy();
        }
    }

    public sealed class GUISkin
    {
        public Font font;
        public GUIStyle label = new GUIStyle();
        public GUIStyle button = new GUIStyle();
    }

    public static class GUI
    {
        public static Matrix4x4 matrix { get; set; }
        public static int depth { get; set; }
        public static GUISkin skin { get; set; } = new GUISkin();

        public static void DrawTexture(Rect position, Texture2D image, ScaleMode scaleMode)
        {
        }
    }

    public sealed record GUILayoutOption(float height);

    /// <summary>
    /// Layout calls place nothing; Label and Button record their text for the host.
    /// </summary>
    public static class GUILayout
    {
        public static GUILayoutOption Height(float height)
        {
            return new GUILayoutOption(height);
        }

        public static void BeginArea(Rect screenRect)
        {
        }

        public static void EndArea()
        {
        }

        public static void BeginHorizontal(params GUILayoutOption[] options)
        {
        }

        public static void EndHorizontal()
        {
        }

        public static void Space(float pixels)
        {
        }

        public static void FlexibleSpace()
        {
        }

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            EngineHost.Drawn.Add(text);
        }

        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            EngineHost.Drawn.Add("[" + text + "]");
            return EngineHost.TakeClick(text);
        }
    }
}
