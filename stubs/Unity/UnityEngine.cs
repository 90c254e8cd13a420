// Stand-in for Unity's engine (UnityEngine): plain, for running the plug-in here.
// Objects, components and their lifecycle, input and time, resources, materials, and textures that
// hold real pixels. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Unlike Unity, Object has no overloaded == operator, so an object still compares unequal to
    /// null after Destroy.
    /// </summary>
    public class Object
    {
        public string name;

        public static T Instantiate<T>(T original) where T : Object => (T)original.Clone(null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)original.Clone(parent);

        /// <summary>
        /// Unity defers destruction to the end of the frame and destroys a GameObject's children
        /// with it; this stub calls OnDestroy at once, only on the object's own components, and a
        /// destroyed GameObject keeps its components.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go) go.SendMessage("OnDestroy");
            else if (obj is Component c)
            {
                c.Call("OnDestroy");
                c.gameObject.components.Remove(c);
            }
        }

        public static void DontDestroyOnLoad(Object target) { }

        internal virtual Object Clone(Transform parent) => (Object)MemberwiseClone();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public Transform transform;

        public GameObject(string name = "GameObject", params Type[] types)
        {
            this.name = name;
            transform = Array.IndexOf(types, typeof(RectTransform)) >= 0 ? AddComponent<RectTransform>() : AddComponent<Transform>();
            foreach (Type t in types)
                if (!typeof(Transform).IsAssignableFrom(t)) Attach((Component)Activator.CreateInstance(t));
        }

        /// <summary>
        /// Does nothing in this stub: there is no active state and no OnEnable or OnDisable call,
        /// unlike Unity.
        /// </summary>
        public void SetActive(bool value) { }

        public T AddComponent<T>() where T : Component, new() => (T)Attach(new T());

        Component Attach(Component c)
        {
            c.gameObject = this;
            c.name = name;
            components.Add(c);
            // Awake runs here as it does in Unity, but this stub never calls Start, which Unity
            // runs before a component's first Update.
            c.Call("Awake");
            return c;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (Component c in components) if (c is T t) return t;
            return null;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class
        {
            var found = new List<T>();
            Collect(this, found);
            return found.ToArray();
        }

        static void Collect<T>(GameObject go, List<T> found) where T : class
        {
            foreach (Component c in go.components) if (c is T t) found.Add(t);
            foreach (Transform child in go.transform.children) Collect(child.gameObject, found);
        }

        /// <summary>Calls the named method, private too, on each component that has it.</summary>
        public void SendMessage(string methodName)
        {
            // Unity's SendMessage logs an error when no component has the method; this stub
            // silently ignores a missing receiver.
            foreach (Component c in components.ToArray()) c.Call(methodName);
        }

        /// <summary>
        /// Unity names the root copy with a "(Clone)" suffix and runs Awake on the copied
        /// components; this clone keeps the original name and calls no Awake.
        /// </summary>
        internal override Object Clone(Transform parent)
        {
            var go = new GameObject(name);
            go.components.Clear();
            foreach (Component c in components)
            {
                Component copy = c.Copy();
                copy.gameObject = go;
                go.components.Add(copy);
                if (c == transform) go.transform = (Transform)copy;
            }
            go.transform.children = new List<Transform>();
            go.transform.SetParent(parent);
            foreach (Transform child in transform.children)
                ((GameObject)child.gameObject.Clone(go.transform)).name = child.gameObject.name;
            return go;
        }

        internal int IndexOf(Component c) => components.IndexOf(c);
        internal Component ComponentAt(int i) => components[i];
    }

    public class Component : Object
    {
        public GameObject gameObject;
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();

        internal virtual Component Copy() => (Component)MemberwiseClone();

        internal override Object Clone(Transform parent)
        {
            var go = (GameObject)gameObject.Clone(parent);
            return go.ComponentAt(gameObject.IndexOf(this));
        }

        internal void Call(string methodName)
        {
            MethodInfo m = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (m != null)
            {
                try { m.Invoke(this, null); }
                catch (TargetInvocationException e) { throw e.InnerException; }
            }
        }
    }

    public class MonoBehaviour : Component { }

    public class Transform : Component
    {
        internal List<Transform> children = new List<Transform>();
        Transform _parent;
        public Transform parent { get => _parent; set => SetParent(value); }

        public void SetParent(Transform p)
        {
            _parent?.children.Remove(this);
            _parent = p;
            p?.children.Add(this);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchoredPosition;
        public Vector2 sizeDelta;
    }

    public class Renderer : Component
    {
        Material[] materials = new Material[0];
        /// <summary>As in Unity, the getter hands out a copy of the array.</summary>
        public Material[] sharedMaterials
        {
            get => (Material[])materials.Clone();
            set => materials = (Material[])value.Clone();
        }
        internal override Component Copy()
        {
            var r = (Renderer)base.Copy();
            r.materials = (Material[])materials.Clone();
            return r;
        }
    }

    public class Material : Object
    {
        readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        public Material() { }
        public Material(Material source)
        {
            name = source.name;
            colors = new Dictionary<string, Color>(source.colors);
        }
        public bool HasProperty(string nameId) => colors.ContainsKey(nameId);
        public Color GetColor(string nameId) => colors.TryGetValue(nameId, out Color c) ? c : default;
        public void SetColor(string nameId, Color value) => colors[nameId] = value;
    }

    public class Mesh : Object { public Bounds bounds; }

    public struct Bounds { }

    public static class Resources
    {
        static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();
        /// <summary>Host side: what Load serves under a path.</summary>
        public static void Register(string path, Object asset) => assets[path] = asset;
        public static T Load<T>(string path) where T : Object =>
            path != null && assets.TryGetValue(path, out Object o) ? o as T : null;
    }

    public static class Input
    {
        /// <summary>Host side: the keys put down for the current frame.</summary>
        public static readonly HashSet<KeyCode> KeysDown = new HashSet<KeyCode>();
        /// <summary>
        /// In Unity a key reads as down only in the frame it was pressed; here it reads as down
        /// until the host removes it from KeysDown.
        /// </summary>
        public static bool GetKeyDown(KeyCode key) => KeysDown.Contains(key);
    }

    public enum KeyCode { None = 0, F9 = 290 }

    public static class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        /// <summary>
        /// Unity's unscaledTime is fixed at the start of each frame; this one reads the clock anew
        /// on every call.
        /// </summary>
        public static float unscaledTime => (float)clock.Elapsed.TotalSeconds;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);
        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => default;
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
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
    }

    public static class Mathf
    {
        public static float Clamp01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static int RoundToInt(float f) => (int)Math.Round(f);
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 = 0 }

    public abstract class Texture : Object
    {
        public int width, height;
        internal Color[] pixels;
        protected Texture(int w, int h) { width = w; height = h; pixels = new Color[w * h]; }
        internal Color At(int x, int y) => pixels[y * width + x];
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) : base(width, height) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : base(width, height) { }

        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length != pixels.Length)
                throw new ArgumentException("SetPixels: 像素数与纹理尺寸不符");
            Array.Copy(colors, pixels, pixels.Length);
        }

        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            if (x < 0 || y < 0 || blockWidth < 0 || blockHeight < 0 || x + blockWidth > width || y + blockHeight > height)
                throw new ArgumentException("GetPixels: 区域越界");
            var o = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++) o[j * blockWidth + i] = At(x + i, y + j);
            return o;
        }

        /// <summary>Reads from RenderTexture.active into this texture at (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture src = RenderTexture.active ?? throw new InvalidOperationException("ReadPixels: 没有活动的 RenderTexture");
            for (int j = 0; j < (int)source.height; j++)
                for (int i = 0; i < (int)source.width; i++)
                {
                    int sx = (int)source.x + i, sy = (int)source.y + j, dx = destX + i, dy = destY + j;
                    if (sx < src.width && sy < src.height && dx < width && dy < height)
                        pixels[dy * width + dx] = src.At(sx, sy);
                }
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active;
        RenderTexture(int w, int h) : base(w, h) { }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => new RenderTexture(width, height);
        public static void ReleaseTemporary(RenderTexture temp) { }
    }

    public static class Graphics
    {
        /// <summary>Scales the source into the target, nearest pixel.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            // Unity's Blit also makes dest the active RenderTexture; this stub leaves
            // RenderTexture.active unchanged.
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.pixels[y * dest.width + x] = source.At(x * source.width / dest.width, y * source.height / dest.height);
        }

        public static void CopyTexture(Texture src, int srcElement, int srcMip, int srcX, int srcY, int srcWidth, int srcHeight,
            Texture dst, int dstElement, int dstMip, int dstX, int dstY)
        {
            if (srcX + srcWidth > src.width || srcY + srcHeight > src.height || dstX + srcWidth > dst.width || dstY + srcHeight > dst.height)
                throw new ArgumentException("CopyTexture: 区域越界");
            for (int y = 0; y < srcHeight; y++)
                for (int x = 0; x < srcWidth; x++)
                    dst.pixels[(dstY + y) * dst.width + dstX + x] = src.At(srcX + x, srcY + y);
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture;
        public Rect textureRect;
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture, textureRect = rect };
    }

    public class ComputeBuffer
    {
        Array data;
        public ComputeBuffer(int count, int stride) { }
        /// <summary>Keeps a copy, as the upload to the GPU does.</summary>
        public void SetData(Array data) => this.data = (Array)data.Clone();
    }
}

namespace UnityEngine.UI
{
    public class Image : MonoBehaviour
    {
        public Sprite sprite;
        public RectTransform rectTransform => (RectTransform)transform;
    }
}
