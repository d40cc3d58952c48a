// Stand-in for Unity's rendering, audio, physics and IMGUI (UnityEngine, UnityEngine.Rendering,
// UnityEngine.Rendering.Universal). Not Unity: materials, textures and meshes only hold their data,
// nothing is drawn; PNG decoding hands on to StbImageSharp.
using System;
using System.Collections.Generic;
using System.Linq;
using StbImageSharp;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly string[] LitTextures = { "_BaseMap", "_MainTex", "_EmissionMap", "_BumpMap" };
        static readonly string[] LitValues = { "_BaseColor", "_Color", "_EmissionColor", "_Smoothness", "_Surface", "_SrcBlend", "_DstBlend", "_ZWrite", "_ZTest", "_BumpScale" };
        internal string[] textures, values;

        /// <summary>
        /// Only these three names resolve here, and any other name gives null; Unity's Shader.Find
        /// returns any shader that is included in the build.
        /// </summary>
        public static Shader Find(string name) => name switch
        {
            "Universal Render Pipeline/Lit" => new Shader { name = name, textures = LitTextures, values = LitValues },
            "Universal Render Pipeline/Simple Lit" => new Shader { name = name, textures = LitTextures, values = LitValues.Take(4).ToArray() },
            "Unlit/Color" => new Shader { name = name, textures = new string[0], values = new[] { "_Color" } },
            _ => null
        };

        /// <summary>
        /// IDs are handed out in first-use order from 1 and are kept for the whole run, so their
        /// values differ from Unity's.
        /// </summary>
        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
            return id;
        }
        internal static string Name(int id) => ids.First(p => p.Value == id).Key;
    }

    public sealed class Material : Object
    {
        readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        readonly HashSet<string> keywords = new HashSet<string>();
        readonly Dictionary<string, string> tags = new Dictionary<string, string>();
        public Shader shader { get; }
        public int renderQueue = 2000;

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader; renderQueue = source.renderQueue; name = source.name;
            foreach (var p in source.properties) properties[p.Key] = p.Value;
            keywords.UnionWith(source.keywords);
            foreach (var t in source.tags) tags[t.Key] = t.Value;
        }

        string ColorName => HasProperty("_BaseColor") ? "_BaseColor" : "_Color";
        string TextureName => HasProperty("_BaseMap") ? "_BaseMap" : "_MainTex";
        public Color color { get => GetColor(ColorName); set => SetColor(ColorName, value); }
        public Texture mainTexture { get => GetTexture(TextureName); set => SetTexture(TextureName, value); }

        public bool HasProperty(string name) => shader && (shader.textures.Contains(name) || shader.values.Contains(name));
        public void SetFloat(string name, float value) { properties[name] = value; }
        /// <summary>
        /// An id that PropertyToID never issued makes Shader.Name throw here, where Unity accepts
        /// any int id.
        /// </summary>
        public void SetFloat(int id, float value) { SetFloat(Shader.Name(id), value); }
        /// <summary>
        /// A float that was never set reads as 0, and a value of another type also reads as 0;
        /// Unity returns the shader's default for the property.
        /// </summary>
        public float GetFloat(int id) => properties.TryGetValue(Shader.Name(id), out object v) && v is float f ? f : 0f;
        public void SetColor(string name, Color value) { properties[name] = value; }
        /// <summary>
        /// A color that was never set reads as white here, not as the shader's default value that
        /// Unity returns.
        /// </summary>
        public Color GetColor(string name) => properties.TryGetValue(name, out object v) && v is Color c ? c : Color.white;
        public void SetTexture(string name, Texture value) { properties[name] = value; }
        public Texture GetTexture(string name) => properties.TryGetValue(name, out object v) ? v as Texture : null;
        public string[] GetTexturePropertyNames() => shader ? shader.textures.ToArray() : new string[0];
        public void EnableKeyword(string keyword) { keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { keywords.Remove(keyword); }
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
        public void SetOverrideTag(string tag, string value) { tags[tag] = value; }
        public string GetTag(string tag, bool searchFallbacks, string defaultValue) => tags.TryGetValue(tag, out string v) ? v : defaultValue;
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode;
        internal Color32[] pixels;
        internal void Resize(int w, int h) { width = w; height = h; pixels = new Color32[w * h]; }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { Resize(width, height); }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear) : this(width, height, format, mipChain) { }

        static Texture2D white;
        public static Texture2D whiteTexture
        {
            get
            {
                if (!white) { white = new Texture2D(4, 4, TextureFormat.RGBA32, false); white.SetPixels32(Enumerable.Repeat(new Color32(255, 255, 255, 255), 16).ToArray()); }
                return white;
            }
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length != pixels.Length) throw new ArgumentException("SetPixels32 called with invalid number of pixels in the array");
            colors.CopyTo(pixels, 0);
        }
        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        /// <summary>Copies from the active render texture; rows start at the bottom, as in Unity.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var from = RenderTexture.active;
            if (!from) throw new InvalidOperationException("ReadPixels needs an active render texture");
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (sx < from.width && sy < from.height && dx < width && dy < height) pixels[dy * width + dx] = from.pixels[sy * from.width + sx];
                }
        }

        internal void Load(int w, int h, byte[] rgba)
        {
            Resize(w, h);
            // PNG rows run top to bottom; texture rows bottom to top.
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int s = ((h - 1 - y) * w + x) * 4;
                    pixels[y * w + x] = new Color32(rgba[s], rgba[s + 1], rgba[s + 2], rgba[s + 3]);
                }
        }
    }

    public sealed class RenderTexture : Texture
    {
        bool created;
        public static RenderTexture active;
        public RenderTexture(int width, int height, int depth) { Resize(width, height); }
        public bool Create() => created = true;
        public bool IsCreated() => created;
        public static RenderTexture GetTemporary(int width, int height, int depth, RenderTextureFormat format)
        {
            var t = new RenderTexture(width, height, depth);
            t.Create();
            return t;
        }
        public static void ReleaseTemporary(RenderTexture temp) { Destroy(temp); }
    }

    public static class Graphics
    {
        /// <summary>Nearest-sample resampling copy.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.pixels[y * dest.width + x] = source.pixels[y * source.height / dest.height * source.width + x * source.width / dest.width];
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            try
            {
                ImageResult image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
                tex.Load(image.Width, image.Height, image.Data);
                return true;
            }
            catch (Exception) { return false; }
        }
    }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public enum MeshTopology { Triangles = 0 }

    public sealed class Mesh : Object
    {
        readonly List<int[]> submeshes = new List<int[]> { new int[0] };
        public Vector3[] vertices = new Vector3[0];
        public Vector3[] normals = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public BoneWeight[] boneWeights = new BoneWeight[0];
        public Matrix4x4[] bindposes = new Matrix4x4[0];
        public IndexFormat indexFormat;
        public Bounds bounds;
        public bool isReadable => true; // meshes here stay readable
        public int vertexCount => vertices.Length;

        public int subMeshCount
        {
            get => submeshes.Count;
            set { while (submeshes.Count < value) submeshes.Add(new int[0]); if (submeshes.Count > value) submeshes.RemoveRange(value, submeshes.Count - value); }
        }
        public int[] triangles { get => submeshes.SelectMany(s => s).ToArray(); set { subMeshCount = 1; SetTriangles(value, 0); } }
        public void SetTriangles(int[] indices, int submesh) { submeshes[submesh] = (int[])indices.Clone(); RecalculateBounds(); }
        public int[] GetIndices(int submesh) => (int[])submeshes[submesh].Clone();

        public bool HasVertexAttribute(VertexAttribute attribute) =>
            attribute == VertexAttribute.Position ? vertices.Length > 0 : attribute == VertexAttribute.TexCoord0 && uv.Length > 0;

        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (var v in vertices) b.Encapsulate(v);
            bounds = b;
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[vertices.Length];
            foreach (var s in submeshes)
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    Vector3 face = Vector3.Cross(vertices[s[i + 1]] - vertices[s[i]], vertices[s[i + 2]] - vertices[s[i]]);
                    n[s[i]] += face; n[s[i + 1]] += face; n[s[i + 2]] += face;
                }
            normals = n.Select(v => v.normalized).ToArray();
        }
        public void RecalculateTangents() { } // nothing here reads tangents

        // Raw buffer access, as for meshes that are not readable: positions as three floats a
        // vertex in stream 0, indices as 32-bit values of all submeshes in order.
        public VertexAttributeFormat GetVertexAttributeFormat(VertexAttribute attribute) => VertexAttributeFormat.Float32;
        public int GetVertexAttributeDimension(VertexAttribute attribute) => attribute == VertexAttribute.Position ? 3 : 2;
        public int GetVertexAttributeStream(VertexAttribute attribute) => 0;
        public int GetVertexAttributeOffset(VertexAttribute attribute) => 0;
        public int GetVertexBufferStride(int stream) => 12;
        public GraphicsBuffer GetVertexBuffer(int stream) =>
            new GraphicsBuffer(vertices.SelectMany(v => BitConverter.GetBytes(v.x).Concat(BitConverter.GetBytes(v.y)).Concat(BitConverter.GetBytes(v.z))).ToArray(), 12);
        /// <summary>
        /// Indices are always written as 4-byte values, whatever indexFormat holds, whereas Unity's
        /// index buffer uses 2-byte values for UInt16.
        /// </summary>
        public GraphicsBuffer GetIndexBuffer() => new GraphicsBuffer(submeshes.SelectMany(s => s).SelectMany(BitConverter.GetBytes).ToArray(), 4);
        public SubMeshDescriptor GetSubMesh(int index) =>
            new SubMeshDescriptor { indexStart = submeshes.Take(index).Sum(s => s.Length), indexCount = submeshes[index].Length, topology = MeshTopology.Triangles };
    }

    public sealed class GraphicsBuffer : IDisposable
    {
        readonly byte[] data;
        public int count => data.Length / stride;
        public int stride { get; }
        internal GraphicsBuffer(byte[] data, int stride) { this.data = data; this.stride = stride; }
        public void GetData(Array destination) { Buffer.BlockCopy(data, 0, destination, 0, data.Length); }
        public void Dispose() { }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public bool forceRenderingOff;
        public Material[] sharedMaterials = new Material[0];
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
        internal virtual Bounds LocalBounds => GetComponent<MeshFilter>() is MeshFilter f && f.sharedMesh ? f.sharedMesh.bounds : default;

        /// <summary>World bounds: the local bounds' eight corners through the transform.</summary>
        public Bounds bounds
        {
            get
            {
                Bounds local = LocalBounds;
                var b = new Bounds(transform.TransformPoint(local.min), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(transform.TransformPoint(new Vector3((i & 1) == 0 ? local.min.x : local.max.x, (i & 2) == 0 ? local.min.y : local.max.y, (i & 4) == 0 ? local.min.z : local.max.z)));
                return b;
            }
        }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones;
        public Transform rootBone;
        public bool updateWhenOffscreen;
        public Bounds localBounds;
        internal override Bounds LocalBounds => localBounds;

        /// <summary>Skinning is not computed: the baked mesh is a copy of the shared one.</summary>
        public void BakeMesh(Mesh mesh)
        {
            mesh.vertices = (Vector3[])sharedMesh.vertices.Clone();
            mesh.normals = (Vector3[])sharedMesh.normals.Clone();
            mesh.subMeshCount = sharedMesh.subMeshCount;
            for (int i = 0; i < sharedMesh.subMeshCount; i++) mesh.SetTriangles(sharedMesh.GetIndices(i), i);
        }
    }

    public sealed class MeshFilter : Component { public Mesh sharedMesh; }

    public sealed class Canvas : Behaviour { }

    public sealed class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        public float aspect = 16f / 9f;
        public int cullingMask = -1;
        public static Camera main => FindObjectsByType<Camera>(FindObjectsSortMode.None).FirstOrDefault(c => c.enabled && c.gameObject.tag == "MainCamera");

        /// <summary>Perspective projection: x and y in 0..1 across the view, z the distance ahead.</summary>
        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            float half = (float)Math.Tan(fieldOfView * Math.PI / 360);
            return new Vector3(.5f + local.x / (local.z * half * aspect) * .5f, .5f + local.y / (local.z * half) * .5f, local.z);
        }
    }

    public enum LightType { Directional = 1, Point }

    public sealed class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public float intensity = 1f;
        public Color color = Color.white;
    }

    public static class RenderSettings
    {
        public static float ambientIntensity = 1f, reflectionIntensity = 1f, fogDensity = .01f;
        public static Color ambientLight = new Color(.2f, .2f, .2f), fogColor = new Color(.5f, .5f, .5f);
        public static AmbientMode ambientMode = AmbientMode.Skybox;
        public static bool fog;
    }

    public sealed class AudioClip : Object
    {
        float[] data;
        /// <summary>
        /// The count covers every channel, since Create sizes the array as lengthSamples times
        /// channels, so a stereo clip gives twice Unity's per-channel samples and twice its length.
        /// </summary>
        public int samples => data.Length;
        public int frequency { get; private set; }
        public float length => (float)samples / frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, data = new float[lengthSamples * channels], frequency = frequency };

        public bool SetData(float[] source, int offsetSamples)
        {
            if (!this || offsetSamples < 0 || offsetSamples + source.Length > data.Length) return false;
            source.CopyTo(data, offsetSamples);
            return true;
        }
        public bool GetData(float[] destination, int offsetSamples)
        {
            if (!this) return false;
            Array.Copy(data, offsetSamples, destination, 0, Math.Min(destination.Length, data.Length - offsetSamples));
            return true;
        }
    }

    public enum AudioRolloffMode { Logarithmic, Linear }

    /// <summary>Plays on the unscaled clock: no sound, but time and isPlaying follow the clip.</summary>
    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f, pitch = 1f, spatialBlend, minDistance = 1f, maxDistance = 500f, dopplerLevel = 1f;
        public bool loop, playOnAwake = true;
        public int priority = 128;
        public AudioRolloffMode rolloffMode;
        bool playing;
        float offset, startedAt, oneShotUntil = -1f;

        float Elapsed => (Time.unscaledTime - startedAt) * pitch;
        public float time
        {
            get => !playing || !clip ? offset : loop ? (offset + Elapsed) % clip.length : Math.Min(clip.length, offset + Elapsed);
            set { offset = value; startedAt = Time.unscaledTime; }
        }
        public bool isPlaying => playing && clip && (loop || offset + Elapsed < clip.length) || Time.unscaledTime < oneShotUntil;

        public void Play() { playing = true; startedAt = Time.unscaledTime; }
        public void Stop() { playing = false; offset = 0; oneShotUntil = -1f; }
        public void PlayOneShot(AudioClip shot) { PlayOneShot(shot, 1f); }
        public void PlayOneShot(AudioClip shot, float volumeScale) { if (shot) oneShotUntil = Math.Max(oneShotUntil, Time.unscaledTime + shot.length); }
    }

    public sealed class Animator : Behaviour
    {
        readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        public void SetFloat(string name, float value) { floats[name] = value; }
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        /// <summary>
        /// The transform's rotation is not applied, so a rotated box keeps its unrotated size;
        /// Unity's bounds are the world box that encloses the rotated collider.
        /// </summary>
        public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.Scale(size, transform.lossyScale));
    }

    /// <summary>
    /// Nothing simulates the body and isKinematic is not read; position and rotation go straight to
    /// the transform.
    /// </summary>
    public sealed class Rigidbody : Component
    {
        public bool isKinematic;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public Collider collider;
    }

    public static class Physics
    {
        /// <summary>Slab test against the bounds of every enabled BoxCollider; the nearest hit wins.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance)
        {
            hit = default;
            float best = maxDistance;
            direction = direction.normalized;
            foreach (var box in Object.FindObjectsByType<BoxCollider>(FindObjectsSortMode.None))
            {
                if (!box.enabled) continue;
                Bounds b = box.bounds;
                float near = 0, far = best;
                int axis = -1;
                bool missed = false;
                for (int a = 0; a < 3 && !missed; a++)
                {
                    float o = a == 0 ? origin.x : a == 1 ? origin.y : origin.z, d = a == 0 ? direction.x : a == 1 ? direction.y : direction.z;
                    float lo = a == 0 ? b.min.x : a == 1 ? b.min.y : b.min.z, hi = a == 0 ? b.max.x : a == 1 ? b.max.y : b.max.z;
                    if (Math.Abs(d) < 1e-8f) { missed = o < lo || o > hi; continue; }
                    float t1 = (lo - o) / d, t2 = (hi - o) / d;
                    if (t1 > t2) (t1, t2) = (t2, t1);
                    if (t1 > near) { near = t1; axis = a; }
                    far = Math.Min(far, t2);
                    missed = near > far;
                }
                if (missed || axis < 0 || near >= best) continue;
                best = near;
                var normal = Vector3.zero;
                float sign = -Math.Sign(axis == 0 ? direction.x : axis == 1 ? direction.y : direction.z);
                if (axis == 0) normal.x = sign; else if (axis == 1) normal.y = sign; else normal.z = sign;
                hit = new RaycastHit { point = origin + direction * near, normal = normal, collider = box };
            }
            return hit.collider;
        }
    }

    public enum TextAnchor { MiddleLeft = 3, MiddleCenter = 4 }
    public enum FontStyle { Normal, Bold }
    public enum ScaleMode { StretchToFill }

    public sealed class GUIStyleState { public Color textColor; }

    public sealed class GUIStyle
    {
        public TextAnchor alignment;
        public FontStyle fontStyle;
        public int fontSize;
        public GUIStyleState normal = new GUIStyleState();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { alignment = other.alignment; fontStyle = other.fontStyle; fontSize = other.fontSize; normal.textColor = other.normal.textColor; }
    }

    public sealed class GUISkin { public GUIStyle label = new GUIStyle(); }

    /// <summary>Draws nothing; what the current frame's OnGUI asked for is kept in Drawn.</summary>
    public static class GUI
    {
        public static readonly List<object> Drawn = new List<object>();
        public static Color color = Color.white;
        public static int depth;
        public static GUISkin skin { get; } = new GUISkin();
        public static void Label(Rect position, string text, GUIStyle style) { Drawn.Add(text); }
        public static void DrawTexture(Rect position, Texture image) { Drawn.Add(image); }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { Drawn.Add(image); }
    }

    public static class Screen
    {
        /// <summary>
        /// These are fixed defaults that only change when assigned; Unity reports the real display
        /// or window size.
        /// </summary>
        public static int width = 1920, height = 1080;
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum VertexAttribute { Position, TexCoord0 }
    public enum VertexAttributeFormat { Float32 }
    public enum AmbientMode { Skybox, Flat = 3 }
    public enum ShadowCastingMode { Off, On }
    public enum BlendMode { SrcAlpha = 5, OneMinusSrcAlpha = 10 }

    public struct SubMeshDescriptor
    {
        public int indexStart, indexCount, baseVertex;
        public MeshTopology topology;
    }

    public class VolumeComponent : ScriptableObject { }

    public class VolumeParameter<T> { public T value; }

    public sealed class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();
        /// <summary>
        /// The overrides argument is ignored, and adding a type that is already present adds a
        /// second copy; Unity marks the parameters as overridden and throws on a duplicate type.
        /// </summary>
        public T Add<T>(bool overrides = false) where T : VolumeComponent, new()
        {
            var component = CreateInstance<T>();
            components.Add(component);
            return component;
        }
    }

    public sealed class Volume : Behaviour
    {
        public bool isGlobal;
        public float priority, weight = 1f;
        public VolumeProfile sharedProfile;
    }
}

namespace UnityEngine.Rendering.Universal
{
    public sealed class ColorAdjustments : VolumeComponent
    {
        public VolumeParameter<Color> colorFilter = new VolumeParameter<Color>();
        public VolumeParameter<float> postExposure = new VolumeParameter<float>(), saturation = new VolumeParameter<float>(), contrast = new VolumeParameter<float>();
    }

    public sealed class UniversalAdditionalCameraData : MonoBehaviour
    {
        public LayerMask volumeLayerMask;
        public bool renderPostProcessing;
    }
}
