// Stand-in for the Unity engine (UnityEngine, its UI and scene parts, and TMPro), which can't be had here:
// objects with Unity's null, a GameObject hierarchy with the behaviours' lifecycle, keys held per frame, the
// canvas render step, scene loading and picture decoding. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using StbImageSharp;

namespace UnityEngine
{
    public enum HideFlags { None, DontSave, HideAndDontSave }
    public enum TextureFormat { RGBA32 }
    public enum FilterMode { Bilinear }
    public enum TextureWrapMode { Clamp }
    public enum SpriteMeshType { FullRect }
    public enum KeyCode { None, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z }

    public readonly record struct Rect(float x, float y, float width, float height);

    public readonly record struct Vector2(float x, float y)
    {
        public static Vector2 zero => default;
    }

    public readonly record struct Color(float r, float g, float b, float a)
    {
        public static Color white => new(1f, 1f, 1f, 1f);
        public static Color black => new(0f, 0f, 0f, 1f);
    }

    public static class Mathf
    {
        /// <summary>
        /// Math.Clamp throws ArgumentException when min is greater than max; Unity's Mathf.Clamp
        /// does not throw.
        /// </summary>
        public static int Clamp(int value, int min, int max) => Math.Clamp(value, min, max);
    }

    public class Object
    {
        private bool destroyed;

        public virtual string name { get; set; } = "";

        public HideFlags hideFlags { get; set; }

        /// <summary>
        /// Destroys at once rather than at the end of the frame; a GameObject takes its components and
        /// children with it.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject gameObject)
            {
                foreach (var child in gameObject.transform.children.ToArray())
                {
                    Destroy(child.gameObject);
                }

                gameObject.transform.SetParent(null, false);
                gameObject.components.ForEach(Destroy);
            }

            if (obj is MonoBehaviour behaviour)
            {
                // Only OnDestroy runs here; Unity first calls OnDisable on a behaviour that is
                // active and enabled.
                behaviour.Call("OnDestroy");
            }

            obj.destroyed = true;
        }

        public static bool operator ==(Object? a, Object? b) => ReferenceEquals(Alive(a), Alive(b));

        public static bool operator !=(Object? a, Object? b) => !(a == b);

        public override bool Equals(object? other) => other is Object obj && this == obj;

        public override int GetHashCode() => base.GetHashCode();

        private static Object? Alive(Object? obj) => obj is null || obj.destroyed ? null : obj;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = [];

        public GameObject(string name = "", params Type[] components)
        {
            this.name = name;
            var added = components.Select(Attach).ToList();
            transform ??= (Transform)Attach(typeof(Transform));
            Run(added);
        }

        public Transform transform { get; private set; } = null!;

        public bool activeSelf { get; private set; } = true;

        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public T AddComponent<T>() where T : Component
        {
            var component = (T)Attach(typeof(T));
            Run([component]);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault()!;

        public void SetActive(bool value)
        {
            if (value == activeSelf)
            {
                return;
            }

            var changed = new List<MonoBehaviour>();
            if (!value)
            {
                transform.GetComponentsInChildren(false, changed);
            }

            activeSelf = value;
            if (value)
            {
                transform.GetComponentsInChildren(false, changed);
            }

            // Every behaviour on the active objects below is called, even one whose enabled is
            // false; Unity sends OnEnable and OnDisable only to enabled behaviours.
            changed.ForEach(behaviour => behaviour.Call(value ? "OnEnable" : "OnDisable"));
        }

        private Component Attach(Type type)
        {
            var component = (Component)Activator.CreateInstance(type)!;
            component.gameObject = this;
            components.Add(component);
            if (component is Transform componentTransform)
            {
                transform = componentTransform;
            }

            return component;
        }

        private void Run(List<Component> added)
        {
            // Awake runs even when the object is inactive in the hierarchy; Unity holds Awake back
            // until the object is first activated.
            added.ForEach(component => component.Call("Awake"));
            if (activeInHierarchy)
            {
                added.ForEach(component => component.Call("OnEnable"));
            }

            // Start runs at once here; Unity calls it later, just before the behaviour's first
            // Update.
            added.ForEach(component => component.Call("Start"));
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; } = null!;

        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            Collect(transform, includeInactive, results);
        }

        /// <summary>
        /// Runs the named instance method, at any access, when this component's type has one.
        /// </summary>
        internal void Call(string method, params object?[] arguments)
        {
            GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(this, BindingFlags.DoNotWrapExceptions, null, arguments, null);
        }

        private static void Collect<T>(Transform node, bool includeInactive, List<T> results)
        {
            if (!includeInactive && !node.gameObject.activeInHierarchy)
            {
                return;
            }

            results.AddRange(node.gameObject.components.OfType<T>());
            foreach (var child in node.children)
            {
                Collect(child, includeInactive, results);
            }
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = [];

        public Transform? parent { get; private set; }

        /// <summary>
        /// Only direct children are matched, by exact name; Unity's Find also takes a path with '/'
        /// separators into deeper children.
        /// </summary>
        public Transform Find(string name) => children.Find(child => child.name == name)!;

        public void SetParent(Transform? parent, bool worldPositionStays)
        {
            this.parent?.children.Remove(this);
            this.parent = parent;
            parent?.children.Add(this);
        }

        public void SetAsLastSibling()
        {
            parent?.children.Remove(this);
            parent?.children.Add(this);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new();
    }

    public sealed class CanvasRenderer : Component
    {
    }

    public class Material : Object
    {
    }

    public sealed class Canvas : Behaviour
    {
        public delegate void WillRenderCanvases();

        public static event WillRenderCanvases? preWillRenderCanvases;

        /// <summary>
        /// The render step of a frame: everything that waits on the canvases runs now.
        /// </summary>
        public static void ForceUpdateCanvases() => preWillRenderCanvases?.Invoke();
    }

    public sealed class Texture2D : Object
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        public int width { get; internal set; }
        public int height { get; internal set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            try
            {
                var image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
                // Only the decoded size is kept; no pixels are stored and markNonReadable is
                // ignored, unlike Unity.
                tex.width = image.Width;
                tex.height = image.Height;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; } = null!;

        /// <summary>
        /// Only the texture is kept. The rect, pivot and the other arguments that Unity uses to cut
        /// and place the sprite are ignored.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) => new() { texture = texture };
    }

    public static class Input
    {
        private static HashSet<KeyCode> held = [];
        private static HashSet<KeyCode> heldBefore = [];

        /// <summary>
        /// Starts a new frame with these keys held; the host calls it once a frame.
        /// </summary>
        public static void SetKeysHeld(params KeyCode[] keys)
        {
            heldBefore = held;
            held = [.. keys];
        }

        public static bool GetKey(KeyCode key) => held.Contains(key);

        public static bool GetKeyDown(KeyCode key) => held.Contains(key) && !heldBefore.Contains(key);
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    using UnityEngine.Events;

    public enum LoadSceneMode { Single }

    public readonly record struct Scene(string name);

    public static class SceneManager
    {
        private static Scene activeScene = new("");

        public static event UnityAction<Scene, LoadSceneMode>? sceneLoaded;

        public static Scene GetActiveScene() => activeScene;

        public static void LoadScene(string sceneName)
        {
            // sceneLoaded fires at once; Unity's LoadScene finishes the load in the next frame and
            // raises the event then.
            activeScene = new Scene(sceneName);
            sceneLoaded?.Invoke(activeScene, LoadSceneMode.Single);
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }

    public class Image : Graphic
    {
        public Sprite? sprite { get; set; }
        public bool preserveAspect { get; set; }
    }

    public class Text : Graphic
    {
        public string text { get; set; } = "";
    }

    public class Selectable : MonoBehaviour
    {
        public bool interactable { get; set; } = true;
    }

    public class Button : Selectable
    {
    }
}

namespace TMPro
{
    using UnityEngine;
    using UnityEngine.UI;

    public enum TextAlignmentOptions { Center }
    public enum TextWrappingModes { Normal }
    public enum TextOverflowModes { Ellipsis }

    public class TMP_FontAsset : ScriptableObject
    {
    }

    public class TMP_Text : Graphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; } = null!;
        public Material fontSharedMaterial { get; set; } = null!;
        public TextAlignmentOptions alignment { get; set; }
        public bool enableAutoSizing { get; set; }
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }
        public TextWrappingModes textWrappingMode { get; set; }
        public TextOverflowModes overflowMode { get; set; }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
