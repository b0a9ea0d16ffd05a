// Stand-in for UnityEngine, the engine the game runs on, which can't run here. It holds plain
// objects, components and assets with the members that the plug-in, the example and the tests
// call: nothing is drawn, no image is decoded, and Frame.Run plays the engine's part in a frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }

        // A missing object tests false, as the plug-in's checks expect.
        public static implicit operator bool(Object o)
        {
            return !ReferenceEquals(o, null);
        }
    }

    public class ScriptableObject : Object
    {
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            AddComponent<Transform>();
        }

        public Transform transform => (Transform)components[0];

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        // Unity runs a new component's Awake before AddComponent returns.
        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            component.Send("Awake");
            return component;
        }

        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        // Nothing is ever inactive here, so includeInactive changes nothing.
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return transform.SelfAndDescendants().SelectMany(t => t.gameObject.components.OfType<T>()).ToArray();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        // A component goes by its object's name.
        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public Component GetComponent(Type type) => gameObject.components.FirstOrDefault(type.IsInstanceOfType);

        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);

        // Calls one of the engine's messages (Awake, LateUpdate) where the component declares it.
        internal void Send(string message)
        {
            const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            GetType().GetMethod(message, Flags)?.Invoke(this, null);
        }
    }

    public sealed class Transform : Component
    {
        private readonly List<Transform> children = new List<Transform>();
        private Transform parentTransform;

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

        // "a/b/c" names c under b under a; null where any step is missing.
        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
            {
                t = t?.children.FirstOrDefault(c => c.name == part);
            }

            return t;
        }

        internal IEnumerable<Transform> SelfAndDescendants()
        {
            return new[] { this }.Concat(children.SelectMany(c => c.SelfAndDescendants()));
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public sealed class Light : Behaviour
    {
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
    }

    public sealed class MeshRenderer : Renderer
    {
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Transform[] bones { get; set; } = new Transform[0];
        public Mesh sharedMesh { get; set; }
    }

    public sealed class Mesh : Object
    {
        public Rendering.IndexFormat indexFormat { get; set; }
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector3[] normals { get; set; }
        public Vector2[] uv { get; set; }
        public BoneWeight[] boneWeights { get; set; }
        public Matrix4x4[] bindposes { get; set; }
        public int vertexCount => vertices.Length;

        // Nothing is drawn here, so the index list, tangents and bounds are not kept.
        public void SetIndices(int[] indices, MeshTopology topology, int submesh)
        {
        }

        public void RecalculateTangents()
        {
        }

        public void RecalculateBounds()
        {
        }
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, object> properties;
        private readonly HashSet<string> keywords;

        public Material()
        {
            properties = new Dictionary<string, object>();
            keywords = new HashSet<string>();
        }

        // A copy starts with every property and keyword of its template.
        public Material(Material template)
        {
            name = template.name;
            properties = new Dictionary<string, object>(template.properties);
            keywords = new HashSet<string>(template.keywords);
        }

        public void SetTexture(string property, Texture2D texture) => properties[property] = texture;

        public Texture2D GetTexture(string property) => properties.TryGetValue(property, out var value) ? value as Texture2D : null;

        public void SetColor(string property, Color color) => properties[property] = color;

        public void SetFloat(string property, float value) => properties[property] = value;

        public void EnableKeyword(string keyword) => keywords.Add(keyword);

        public void DisableKeyword(string keyword) => keywords.Remove(keyword);

        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
    }

    public sealed class Texture2D : Object
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
        }

        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
        public int anisoLevel { get; set; }
        internal Color32[] pixels { get; private set; }

        // No decoder here: a PNG is known by its signature and its pixels are not read.
        public bool LoadImage(byte[] data) => data.Length > 8 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G';

        public void SetPixels32(Color32[] colors) => pixels = colors;

        // Compression and upload belong to the GPU, which there is none of.
        public void Compress(bool highQuality)
        {
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; internal set; }
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f, 1f);
    }

    public struct Color32
    {
        public byte r, g, b, a;

        public Color32(byte r, byte g, byte b, byte a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    // A value type like Unity's: sixteen floats held in the struct itself, so copies don't share.
    public unsafe struct Matrix4x4
    {
        private fixed float values[16];

        public float this[int row, int column]
        {
            get => values[Index(row, column)];
            set => values[Index(row, column)] = value;
        }

        public static Matrix4x4 identity
        {
            get
            {
                var m = new Matrix4x4();
                m[0, 0] = m[1, 1] = m[2, 2] = m[3, 3] = 1f;
                return m;
            }
        }

        // A fixed buffer has no bounds check of its own.
        private static int Index(int row, int column)
        {
            if ((uint)row > 3 || (uint)column > 3)
                throw new IndexOutOfRangeException();
            return row * 4 + column;
        }
    }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public enum TextureFormat
    {
        RGB24,
        RGBA32
    }

    public enum TextureWrapMode
    {
        Clamp
    }

    public enum FilterMode
    {
        Trilinear
    }

    public enum MeshTopology
    {
        Triangles
    }

    // The engine's part in a frame, as far as the plug-in needs it: LateUpdate on each enabled
    // MonoBehaviour under root, lowest DefaultExecutionOrder first.
    public static class Frame
    {
        public static void Run(GameObject root)
        {
            var behaviours = root.GetComponentsInChildren<MonoBehaviour>(true)
                                 .Where(b => b.enabled)
                                 .OrderBy(b => b.GetType().GetCustomAttribute<DefaultExecutionOrderAttribute>()?.order ?? 0);
            foreach (var b in behaviours)
            {
                b.Send("LateUpdate");
            }
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrderAttribute : Attribute
    {
        public DefaultExecutionOrderAttribute(int order)
        {
            this.order = order;
        }

        public int order { get; }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat
    {
        UInt16,
        UInt32
    }
}
