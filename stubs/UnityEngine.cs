// A plain stand-in for the Unity engine: objects, components and their messages, transforms and the
// maths the plugin uses, and meshes, materials and textures that hold data but draw nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Rendering;

#pragma warning disable CS0660, CS0661
namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public virtual string name { get; set; }

        // A destroyed object equals null and converts to false, as in the engine.
        public static implicit operator bool(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object a, Object b) => !a || !b ? !a && !b : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);

        // At once here, not at the end of the frame.
        public static void Destroy(Object o)
        {
            if (!o)
                return;
            // A component passed in is only marked destroyed: it stays in its object's list and
            // gets no messages, where Unity removes it after sending OnDisable and OnDestroy.
            if (o is GameObject go)
            {
                if (go.activeInHierarchy)
                    go.Notify("OnDisable");
                go.transform.SetParent(null, false);
                go.Remove();
            }
            o.destroyed = true;
        }
    }

    public class ScriptableObject : Object { }

    public sealed class GameObject : Object
    {
        static readonly List<GameObject> all = new List<GameObject>();
        readonly List<Component> components = new List<Component>();
        bool activeSelf = true;
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            components.Add(transform = new Transform { gameObject = this });
            all.Add(this);
        }

        public bool activeInHierarchy => activeSelf && (!transform.parent || transform.parent.gameObject.activeInHierarchy);

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            components.Add(c);
            // Awake is sent even on an inactive object; Unity holds it back until the object is
            // first activated.
            c.Send("Awake");
            if (activeInHierarchy)
                c.Send("OnEnable");
            return c;
        }

        public T GetComponent<T>() => GetComponents<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        public void SetActive(bool value)
        {
            var was = activeInHierarchy;
            activeSelf = value;
            if (was != activeInHierarchy)
                Notify(value ? "OnEnable" : "OnDisable");
        }

        // Sends the message to this object and the children that follow its active state.
        internal void Notify(string message)
        {
            foreach (var c in components.ToArray())
                c.Send(message);
            foreach (var t in transform.children.ToArray())
                if (t.gameObject.activeSelf)
                    t.gameObject.Notify(message);
        }

        internal void Remove()
        {
            foreach (var t in transform.children.ToArray())
                t.gameObject.Remove();
            foreach (var c in components.ToArray())
            {
                c.Send("OnDestroy");
                c.destroyed = true;
            }
            all.Remove(this);
            destroyed = true;
        }

        public static GameObject Find(string name) => all.FirstOrDefault(g => g.name == name && g.activeInHierarchy);

        // The game's frame: LateUpdate on every enabled behaviour of an active object.
        internal static void LateUpdateAll()
        {
            // Only LateUpdate is sent; Unity's frame runs Update and its other loop messages
            // before it.
            foreach (var go in all.ToArray())
                if (go && go.activeInHierarchy)
                    foreach (var c in go.components.ToArray())
                        c.Send("LateUpdate");
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            void Walk(Transform t)
            {
                if (includeInactive || t.gameObject.activeInHierarchy)
                    found.AddRange(t.gameObject.GetComponents<T>());
                foreach (var child in t.children)
                    Walk(child);
            }
            Walk(transform);
            return found.ToArray();
        }

        // Messages are found by name, private ones too, and go only to enabled behaviours.
        internal void Send(string message)
        {
            if (this is Behaviour b && (b.enabled || message == "OnDestroy") && !destroyed)
                GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting this sends no OnEnable or OnDisable here, unlike Unity.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour { }

    [AttributeUsage(AttributeTargets.Class)]
    public class DefaultExecutionOrder : Attribute
    {
        /// <summary>
        /// The order is ignored: messages follow object and component creation order, where Unity
        /// sorts scripts by it.
        /// </summary>
        public DefaultExecutionOrder(int order) { }
    }

    public static class Time
    {
        public static float deltaTime { get; private set; }

        // One frame of the game's side.
        public static void Frame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            GameObject.LateUpdateAll();
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Vector3 position
        {
            get => parent ? parent.TransformPoint(localPosition) : localPosition;
            set => localPosition = parent ? parent.InverseTransformPoint(value) : value;
        }

        public Quaternion rotation
        {
            get => parent ? parent.rotation * localRotation : localRotation;
            set => localRotation = parent ? Quaternion.Inverse(parent.rotation) * value : value;
        }

        public Vector3 forward => rotation * Vector3.forward;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            var (p, r) = (position, rotation);
            this.parent?.children.Remove(this);
            this.parent = parent;
            parent?.children.Add(this);
            // Only world position and rotation are restored; Unity also adjusts localScale to keep
            // the world scale.
            if (worldPositionStays)
                SetPositionAndRotation(p, r);
        }

        // Looks down the path by name, inactive children too.
        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
                if ((t = t.children.FirstOrDefault(c => c.name == part)) == null)
                    return null;
            return t;
        }

        Vector3 TransformPoint(Vector3 p)
        {
            p = localRotation * new Vector3(p.x * localScale.x, p.y * localScale.y, p.z * localScale.z) + localPosition;
            return parent ? parent.TransformPoint(p) : p;
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            p = Quaternion.Inverse(localRotation) * ((parent ? parent.InverseTransformPoint(p) : p) - localPosition);
            return new Vector3(p.x / localScale.x, p.y / localScale.y, p.z / localScale.z);
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) => (this.x, this.y) = (x, y);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) => (this.x, this.y, this.z) = (x, y, z);
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 forward => new Vector3(0, 0, 1);
        public static Vector3 one => new Vector3(1, 1, 1);
        public float sqrMagnitude => x * x + y * y + z * z;
        /// <summary>
        /// A zero vector gives NaN components here, where Unity returns the zero vector for a very
        /// short one.
        /// </summary>
        public Vector3 normalized => this / (float)Math.Sqrt(sqrMagnitude);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float f) => new Vector3(a.x * f, a.y * f, a.z * f);
        public static Vector3 operator /(Vector3 a, float f) => new Vector3(a.x / f, a.y / f, a.z / f);
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) => (this.x, this.y, this.z, this.w) = (x, y, z, w);
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) => (this.x, this.y, this.z, this.w) = (x, y, z, w);
        public static Quaternion identity => new Quaternion(0, 0, 0, 1);
        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        // Degrees, turned about z, then x, then y.
        public static Quaternion Euler(float x, float y, float z) => Axis(0, y, 0) * Axis(x, 0, 0) * Axis(0, 0, z);

        static Quaternion Axis(float x, float y, float z)
        {
            var half = (x + y + z) * Mathf.Deg2Rad / 2;
            var s = (float)Math.Sin(half);
            return new Quaternion(x != 0 ? s : 0, y != 0 ? s : 0, z != 0 ? s : 0, (float)Math.Cos(half));
        }

        // With the world's up: a turn about y to the heading, then about x to the slope.
        public static Quaternion LookRotation(Vector3 forward)
        {
            var f = forward.normalized;
            return Euler(-(float)Math.Asin(f.y) * Mathf.Rad2Deg, (float)Math.Atan2(f.x, f.z) * Mathf.Rad2Deg, 0);
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var r = q * new Quaternion(v.x, v.y, v.z, 0) * Inverse(q);
            return new Vector3(r.x, r.y, r.z);
        }
    }

    public static class Mathf
    {
        public const float Deg2Rad = (float)Math.PI / 180;
        public const float Rad2Deg = 180 / (float)Math.PI;
        public static float Clamp(float v, float min, float max) => Math.Max(min, Math.Min(max, v));
        public static float Asin(float f) => (float)Math.Asin(f);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp(t, 0, 1);
        public static float MoveTowards(float from, float to, float step) =>
            Math.Abs(to - from) <= step ? to : from + Math.Sign(to - from) * step;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1) => (this.r, this.g, this.b, this.a) = (r, g, b, a);
        public static Color white => new Color(1, 1, 1);
        public static Color operator *(Color c, float f) => new Color(c.r * f, c.g * f, c.b * f, c.a * f);
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) => (this.r, this.g, this.b, this.a) = (r, g, b, a);
    }

    public struct Matrix4x4
    {
        public Vector4 column0, column1, column2, column3;
        public Matrix4x4(Vector4 column0, Vector4 column1, Vector4 column2, Vector4 column3) =>
            (this.column0, this.column1, this.column2, this.column3) = (column0, column1, column2, column3);
    }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public class Mesh : Object
    {
        readonly List<int[]> submeshes = new List<int[]> { new int[0] };
        public Vector3[] vertices { get; set; }
        public Vector3[] normals { get; set; }
        public Vector2[] uv { get; set; }
        public BoneWeight[] boneWeights { get; set; }
        public Matrix4x4[] bindposes { get; set; }
        /// <summary>
        /// Indices are not checked against the vertex count, as Unity's setter does.
        /// </summary>
        public int[] triangles { get => submeshes[0]; set => submeshes[0] = value; }

        public int subMeshCount
        {
            get => submeshes.Count;
            // The count only grows: a smaller value is ignored, where Unity drops the extra
            // submeshes.
            set { while (submeshes.Count < value) submeshes.Add(new int[0]); }
        }

        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetNormals(List<Vector3> n) => normals = n.ToArray();
        /// <summary>
        /// The channel is ignored and uv is always replaced; Unity writes the channel given.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) => uv = uvs.ToArray();
        public void SetTriangles(List<int> t, int submesh) => submeshes[submesh] = t.ToArray();
        public void SetTriangles(int[] t, int submesh) => submeshes[submesh] = t;
        public int[] GetTriangles(int submesh) => submeshes[submesh];

        // Nothing is drawn here, so no bounds are kept.
        public void RecalculateBounds() { }
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        readonly HashSet<string> keywords = new HashSet<string>();

        public Material() { }

        public Material(Material source)
        {
            name = source.name;
            properties = new Dictionary<string, object>(source.properties);
            keywords = new HashSet<string>(source.keywords);
        }

        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public void SetFloat(string property, float value) => properties[property] = value;
        public void SetColor(string property, Color value) => properties[property] = value;
        public void SetVector(string property, Vector4 value) => properties[property] = value;
        public void SetTexture(string property, Texture value) => properties[property] = value;
        public void SetTextureScale(string property, Vector2 value) => properties[property + "_ST"] = value;
        public Texture GetTexture(string property) => properties.TryGetValue(property, out var v) ? (Texture)v : null;
    }

    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { RGBA32 }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        internal Color32[] pixels;

        /// <summary>
        /// Format and mipChain are ignored; only the size and a pixel array are kept.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            (this.width, this.height) = (width, height);
            pixels = new Color32[width * height];
        }

        public void SetPixel(int x, int y, Color32 color) => pixels[y * width + x] = color;
        /// <summary>
        /// Does nothing; Unity uploads the pixels to the GPU here.
        /// </summary>
        public void Apply() { }
    }

    public static class ImageConversion
    {
        // Reads the size from a PNG's header; the pixels are not decoded here.
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            byte[] signature = { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10 };
            // Only PNG is accepted; Unity's LoadImage also reads JPG.
            if (data.Length < 24 || !data.Take(8).SequenceEqual(signature))
                return false;
            int BigEndian(int at) => data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3];
            (tex.width, tex.height) = (BigEndian(16), BigEndian(20));
            tex.pixels = new Color32[tex.width * tex.height];
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public static Sprite Create(Texture2D texture) => new Sprite { texture = texture };
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get => sharedMaterials.FirstOrDefault();
            set => sharedMaterials = new[] { value };
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Transform[] bones { get; set; } = new Transform[0];
        public Mesh sharedMesh { get; set; }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        // What the game registered under each key.
        public static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        /// <summary>
        /// A missing key or a wrong type gives null silently; Addressables fails the operation with
        /// an InvalidKeyException for a missing key.
        /// </summary>
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(string key) where T : Object =>
            new AsyncOperationHandle<T>(assets.TryGetValue(key, out var asset) ? asset as T : null);
    }

    public struct AsyncOperationHandle<T>
    {
        readonly T result;
        public AsyncOperationHandle(T result) => this.result = result;
        public T WaitForCompletion() => result;
    }
}
