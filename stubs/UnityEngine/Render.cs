// Stand-in for the Unity engine's rendering types (host stand-in, not the engine): meshes hold
// their vertex data, materials their properties, textures their pixels. There is no renderer:
// a camera's Render only clears its target, and PNG work is handed to StbImageWriteSharp.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }
    public enum IndexFormat { UInt16, UInt32 }
    public enum GraphicsDeviceType { Null = 4, Vulkan = 21 }
}

namespace UnityEngine
{
    using UnityEngine.Rendering;

    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror }
    public enum LineTextureMode { Stretch, Tile, DistributePerSegment, RepeatPerSegment }
    public enum LineAlignment { View, TransformZ }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    public static class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.Vulkan; // a game in a window; a dedicated server has Null
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, int> _ids = new Dictionary<string, int>();
        public static Shader Find(string name) => new Shader { name = name };
        public static int PropertyToID(string name)
        {
            if (!_ids.TryGetValue(name, out int id)) _ids[name] = id = _ids.Count + 1;
            return id;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> _props = new Dictionary<string, object>();
        private readonly HashSet<string> _keywords = new HashSet<string>();
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; renderQueue = source.renderQueue;
            foreach (var p in source._props) _props[p.Key] = p.Value;
            _keywords.UnionWith(source._keywords);
        }
        internal override Object CloneObject() => new Material(this);
        public string[] shaderKeywords { get => _keywords.ToArray(); set { _keywords.Clear(); _keywords.UnionWith(value); } }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        /// <summary>
        /// Always returns true, even for names the shader never declares, unlike Unity, which
        /// returns false when the shader lacks the property.
        /// </summary>
        public bool HasProperty(string n) => true;
        public bool HasProperty(int id) => true;
        public void SetFloat(string n, float v) => _props[n] = v;
        /// <summary>
        /// Values set by ID go under a separate "#" key, so SetFloat("_X", v) is not seen by
        /// GetFloat(Shader.PropertyToID("_X")). The same holds for colors and textures. In Unity
        /// both forms address the same property.
        /// </summary>
        public void SetFloat(int id, float v) => _props["#" + id] = v;
        public float GetFloat(string n) => _props.TryGetValue(n, out object v) && v is float f ? f : 0f;
        public float GetFloat(int id) => GetFloat("#" + id);
        public void SetInt(string n, int v) => _props[n] = (float)v;
        public void SetColor(string n, Color c) => _props[n] = c;
        public void SetColor(int id, Color c) => _props["#" + id] = c;
        public Color GetColor(string n) => _props.TryGetValue(n, out object v) && v is Color c ? c : Color.white;
        public void SetTexture(string n, Texture t) => _props[n] = t;
        public void SetTexture(int id, Texture t) => _props["#" + id] = t;
        public Texture GetTexture(string n) => _props.TryGetValue(n, out object v) ? v as Texture : null;
        public void SetVector(string n, Vector4 v) => _props[n] = v;
        public Vector2 GetTextureScale(int id) => GetTextureScale("#" + id);
        public Vector2 GetTextureOffset(int id) => GetTextureOffset("#" + id);
        public void CopyPropertiesFromMaterial(Material m) { foreach (var p in m._props) _props[p.Key] = p.Value; _keywords.UnionWith(m._keywords); }
        public Vector2 GetTextureScale(string n) => _props.TryGetValue(n + "_ST_S", out object v) && v is Vector2 s ? s : Vector2.one;
        public Vector2 GetTextureOffset(string n) => _props.TryGetValue(n + "_ST_O", out object v) && v is Vector2 o ? o : Vector2.zero;
        public void SetTextureScale(string n, Vector2 s) => _props[n + "_ST_S"] = s;
        public void SetTextureOffset(string n, Vector2 o) => _props[n + "_ST_O"] = o;
        public void EnableKeyword(string k) => _keywords.Add(k);
        public void DisableKeyword(string k) => _keywords.Remove(k);
        public bool IsKeywordEnabled(string k) => _keywords.Contains(k);
    }

    public class MaterialPropertyBlock
    {
        private readonly Dictionary<int, object> _props = new Dictionary<int, object>();
        public void SetColor(int id, Color c) => _props[id] = c;
        public void SetColor(string n, Color c) => SetColor(Shader.PropertyToID(n), c);
        public void SetFloat(int id, float v) => _props[id] = v;
        public void SetFloat(string n, float v) => SetFloat(Shader.PropertyToID(n), v);
        public void SetVector(int id, Vector4 v) => _props[id] = v;
        public void SetVector(string n, Vector4 v) => SetVector(Shader.PropertyToID(n), v);
        public Color GetColor(int id) => _props.TryGetValue(id, out object v) && v is Color c ? c : Color.white;
        public float GetFloat(int id) => _props.TryGetValue(id, out object v) && v is float f ? f : 0f;
        public void Clear() => _props.Clear();
        public bool isEmpty => _props.Count == 0;
        internal void CopyTo(MaterialPropertyBlock o) { o._props.Clear(); foreach (var p in _props) o._props[p.Key] = p.Value; }
    }

    public class Mesh : Object
    {
        private readonly List<int[]> _subMeshes = new List<int[]>();
        public IndexFormat indexFormat { get; set; }
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Color[] colors { get; set; } = new Color[0];
        public Vector4[] tangents { get; set; } = new Vector4[0];
        public int vertexCount => vertices.Length;
        public int subMeshCount { get => Math.Max(1, _subMeshes.Count); set { while (_subMeshes.Count < value) _subMeshes.Add(new int[0]); } }
        /// <summary>
        /// Assigning triangles leaves bounds as they were until RecalculateBounds is called, unlike
        /// Unity, which recalculates bounds when a triangle array is assigned.
        /// </summary>
        public int[] triangles { get => _subMeshes.SelectMany(s => s).ToArray(); set { _subMeshes.Clear(); _subMeshes.Add(value); } }
        public Bounds bounds { get; private set; }
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetVertices(Vector3[] v) => vertices = (Vector3[])v.Clone();
        public void SetNormals(List<Vector3> n) => normals = n.ToArray();
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) uv = uvs.ToArray(); }
        public void SetColors(List<Color> c) => colors = c.ToArray();
        public void SetTriangles(List<int> t, int sub) => SetTriangles(t.ToArray(), sub);
        public void SetTriangles(List<int> t, int sub, bool calculateBounds) { SetTriangles(t.ToArray(), sub); if (calculateBounds) RecalculateBounds(); }
        public void SetTriangles(int[] t, int sub)
        {
            subMeshCount = sub + 1;
            _subMeshes[sub] = (int[])t.Clone();
        }
        public int[] GetTriangles(int sub) => sub < _subMeshes.Count ? (int[])_subMeshes[sub].Clone() : new int[0];
        public void Clear() { vertices = new Vector3[0]; normals = new Vector3[0]; uv = new Vector2[0]; colors = new Color[0]; _subMeshes.Clear(); }
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = new Bounds(); return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (Vector3 v in vertices) b.Encapsulate(v);
            bounds = b;
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[vertices.Length];
            int[] t = triangles;
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                Vector3 f = Vector3.Cross(vertices[t[i + 1]] - vertices[t[i]], vertices[t[i + 2]] - vertices[t[i]]);
                n[t[i]] += f; n[t[i + 1]] += f; n[t[i + 2]] += f;
            }
            normals = n.Select(v => v.normalized).ToArray();
        }
        /// <summary>
        /// Fills the array with zero vectors instead of computing tangents from normals and UVs as
        /// Unity does.
        /// </summary>
        public void RecalculateTangents() => tangents = new Vector4[vertices.Length];
        public void UploadMeshData(bool markNoLongerReadable) { }
        internal override Object CloneObject()
        {
            var m = new Mesh { vertices = (Vector3[])vertices.Clone(), normals = (Vector3[])normals.Clone(), uv = (Vector2[])uv.Clone(), colors = (Color[])colors.Clone() };
            for (int i = 0; i < _subMeshes.Count; i++) m.SetTriangles(_subMeshes[i], i);
            m.bounds = bounds;
            return m;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// Returns the shared mesh itself, unlike Unity, which makes the renderer its own copy on
        /// first access, so edits here reach every user of the mesh.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class Renderer : Component
    {
        private Material[] _materials = new Material[0];
        private readonly MaterialPropertyBlock _block = new MaterialPropertyBlock();
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Material sharedMaterial { get => _materials.FirstOrDefault(); set => _materials = new[] { value }; }
        /// <summary>
        /// Gives the shared material, unlike Unity's material and materials, which make
        /// per-renderer copies, so changes reach every renderer using it.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set => _materials = (Material[])value.Clone(); }
        public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }
        public void SetPropertyBlock(MaterialPropertyBlock b) => b.CopyTo(_block);
        public void GetPropertyBlock(MaterialPropertyBlock b) => _block.CopyTo(b);
        /// <summary>
        /// Only the mesh's min and max corners are transformed, unlike Unity, which bounds the
        /// whole transformed box. Under rotation this box can come out smaller, for example a unit
        /// cube turned 45 degrees about y.
        /// </summary>
        public Bounds bounds
        {
            get
            {
                Mesh m = GetComponent<MeshFilter>()?.sharedMesh;
                if (m == null) return new Bounds(transform.position, Vector3.zero);
                m.RecalculateBounds();
                var b = new Bounds(transform.TransformPoint(m.bounds.min), Vector3.zero);
                b.Encapsulate(transform.TransformPoint(m.bounds.max));
                return b;
            }
        }
    }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { public Mesh sharedMesh { get; set; } }

    public class AnimationCurve
    {
        public Keyframe[] keys { get; set; }
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
        public static AnimationCurve Constant(float timeStart, float timeEnd, float value) => new AnimationCurve(new Keyframe(timeStart, value), new Keyframe(timeEnd, value));
        /// <summary>
        /// Interpolates linearly between neighbouring keys and clamps outside them, unlike Unity,
        /// which uses Hermite tangents and the curve's wrap modes.
        /// </summary>
        public float Evaluate(float t)
        {
            if (keys == null || keys.Length == 0) return 0f;
            if (t <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Length; i++)
                if (t <= keys[i].time)
                    return Mathf.Lerp(keys[i - 1].value, keys[i].value, Mathf.InverseLerp(keys[i - 1].time, keys[i].time, t));
            return keys[keys.Length - 1].value;
        }
    }
    public struct Keyframe
    {
        public float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] _points = new Vector3[0];
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public Vector2 textureScale { get; set; } = Vector2.one;
        public LineTextureMode textureMode { get; set; }
        public LineAlignment alignment { get; set; }
        public int numCornerVertices { get; set; }
        public int numCapVertices { get; set; }
        public bool generateLightingData { get; set; }
        public int positionCount { get => _points.Length; set => Array.Resize(ref _points, value); }
        public void SetPosition(int i, Vector3 p) => _points[i] = p;
        public Vector3 GetPosition(int i) => _points[i];
        public void SetPositions(Vector3[] ps) { for (int i = 0; i < Math.Min(ps.Length, _points.Length); i++) _points[i] = ps[i]; }
        public int GetPositions(Vector3[] ps) { int n = Math.Min(ps.Length, _points.Length); Array.Copy(_points, ps, n); return n; }
    }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
        public float mipMapBias { get; set; }
        internal Color32[] pixels = new Color32[0];
        internal void Resize(int w, int h) { width = w; height = h; pixels = new Color32[w * h]; }
    }

    public class Texture2D : Texture
    {
        public TextureFormat format { get; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.format = format; Resize(width, height); }
        public void Reinitialize(int w, int h) => Resize(w, h);
        public void SetPixels32(Color32[] colors) { if (colors.Length == pixels.Length) Array.Copy(colors, pixels, colors.Length); }
        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        public void SetPixels(Color[] colors) { for (int i = 0; i < Math.Min(colors.Length, pixels.Length); i++) pixels[i] = colors[i]; }
        public Color[] GetPixels() => pixels.Select(p => (Color)p).ToArray();
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = c; }
        public Color GetPixel(int x, int y) => pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }
        /// <summary>Copies from the active render texture, rows from the bottom as the engine does.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture src = RenderTexture.active;
            if (src == null) return;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y;
                    if (sx < src.width && sy < src.height) SetPixel(destX + x, destY + y, src.pixels[sy * src.width + sx]);
                }
        }
        /// <summary>PNG of the texture's pixels, top row first as PNG wants; the engine's ImageConversion module hands on to this.</summary>
        internal byte[] EncodePng()
        {
            var data = new byte[width * height * 4];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    Color32 c = pixels[(height - 1 - y) * width + x];
                    int d = (y * width + x) * 4;
                    data[d] = c.r; data[d + 1] = c.g; data[d + 2] = c.b; data[d + 3] = format == TextureFormat.RGB24 ? (byte)255 : c.a;
                }
            using var ms = new System.IO.MemoryStream();
            new StbImageWriteSharp.ImageWriter().WritePng(data, width, height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms);
            return ms.ToArray();
        }
        internal bool LoadPng(byte[] data)
        {
            try
            {
                var img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
                Resize(img.Width, img.Height);
                for (int y = 0; y < img.Height; y++)
                    for (int x = 0; x < img.Width; x++)
                    {
                        int s = ((img.Height - 1 - y) * img.Width + x) * 4;
                        pixels[y * img.Width + x] = new Color32(img.Data[s], img.Data[s + 1], img.Data[s + 2], img.Data[s + 3]);
                    }
                return true;
            }
            catch (Exception) { return false; }
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public RenderTexture(int w, int h, int depth) { Resize(w, h); }
        public static RenderTexture GetTemporary(int w, int h, int depth, RenderTextureFormat format) => new RenderTexture(w, h, depth);
        public static RenderTexture GetTemporary(int w, int h, int depth) => new RenderTexture(w, h, depth);
        public static void ReleaseTemporary(RenderTexture rt) { }
        public void Release() { }
    }

    /// <summary>No renderer here: a screenshot is a blank image of the screen's size.</summary>
    public static class ScreenCapture
    {
        /// <summary>
        /// The image is a quarter of the screen's width and height (480 by 270 at the defaults) and
        /// stays blank, unlike Unity, which saves the rendered frame.
        /// </summary>
        public static void CaptureScreenshot(string path) =>
            System.IO.File.WriteAllBytes(path, new Texture2D(Screen.width / 4, Screen.height / 4, TextureFormat.RGB24, false).EncodePng());
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest)
        {
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.pixels[y * dest.width + x] = source.pixels.Length == 0 ? new Color32() :
                        source.pixels[(y * source.height / dest.height) * source.width + x * source.width / dest.width];
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector4 border { get; private set; }
        public static Sprite Create(Texture2D tex, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default) =>
            new Sprite { texture = tex, rect = rect, border = border, name = tex?.name ?? "" };
        public static Sprite Create(Texture2D tex, Rect rect, Vector2 pivot) => Create(tex, rect, pivot, 100f);
    }
    public enum SpriteMeshType { FullRect, Tight }

    public class Camera : Behaviour
    {
        /// <summary>
        /// Takes the first Camera found, whatever its tag, unlike Unity, which looks for a camera
        /// tagged MainCamera.
        /// </summary>
        public static Camera main => FindObjectOfType<Camera>();
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public RenderTexture targetTexture { get; set; }
        public CameraClearFlags clearFlags { get; set; }
        public Color backgroundColor { get; set; }
        public int cullingMask { get; set; } = -1;
        public void CopyFrom(Camera other) { fieldOfView = other.fieldOfView; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane; cullingMask = other.cullingMask; }
        /// <summary>No renderer here: the target is only cleared to the background colour.</summary>
        public void Render()
        {
            if (targetTexture == null) return;
            Color32 bg = backgroundColor;
            for (int i = 0; i < targetTexture.pixels.Length; i++) targetTexture.pixels[i] = bg;
        }
    }

    public class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
    }

    public enum AnimatorUpdateMode { Normal, AnimatePhysics, UnscaledTime }
    public class Avatar : Object { }
    public class Animator : Behaviour
    {
        public AnimatorUpdateMode updateMode { get; set; }
        public Avatar avatar { get; set; }
        /// <summary>
        /// Always null, and isHuman is always false, so no humanoid bones are available, unlike
        /// Unity with a humanoid avatar.
        /// </summary>
        public Transform GetBoneTransform(HumanBodyBones bone) => null;
        public bool isHuman => false;
    }
    public enum HumanBodyBones { Hips, Spine, Chest, UpperChest, LeftUpperArm, LeftLowerArm, LeftHand, RightUpperArm, RightLowerArm, RightHand, Head, Neck }
}
