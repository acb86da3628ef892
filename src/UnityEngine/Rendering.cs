/*
 * Provides Unity-style rendering types on top of Godot: global quality and scene render settings
 * in static fields, textures holding a CPU pixel array that is uploaded to a Godot texture on
 * Apply, materials keeping named properties in dictionaries, and meshes that report bounds. Most
 * mutators increment an internal _version counter, so readers can compare versions to notice
 * changes. Texture pixels written with SetPixel or SetPixels reach Godot only after Apply, which
 * flips rows because this array counts rows from the bottom. Copied materials get their own
 * property dictionaries but share the same Texture objects.
 */
using System;
using Godot;

namespace UnityEngine
{
    public static class PictureQuality
    {
        public static PictureMode Mode;
        public static bool Low => Mode == PictureMode.Low;
        public static bool Flat => Mode == PictureMode.Flat;
        public const float LOW_FAR = 120f, LOW_SCALE = 0.6f;

        /// <summary>
        /// In Low mode a positive distance is capped at LOW_FAR and a zero or negative one becomes
        /// LOW_FAR: Cap(500) = 120, Cap(80) = 80, Cap(0) = 120. In any other mode d passes through
        /// unchanged.
        /// </summary>
        public static float Cap(float d)
            => Low ? (d > 0 ? Math.Min(d, LOW_FAR) : LOW_FAR) : d;
    }

    public static class RenderSettings
    {
        public static bool fog;
        public static FogMode fogMode = FogMode.ExponentialSquared;
        public static Color fogColor = new Color(0.5f, 0.5f, 0.5f, 1);
        public static float fogDensity = 0.01f, fogStartDistance = 0f, fogEndDistance = 300f;
        public static float dream = 0f;
        public static Rendering.AmbientMode ambientMode = Rendering.AmbientMode.Skybox;
        public static Color ambientLight = new Color(0.212f, 0.227f, 0.259f, 1); // Unity 5+ default flat ambient
        public static Color ambientEquatorColor = new Color(0.114f, 0.125f, 0.133f, 1);
        public static Color ambientGroundColor = new Color(0.047f, 0.043f, 0.035f, 1);
        public static float ambientIntensity = 1f, reflectionIntensity = 1f;
        public static Material skybox;
        /// <summary>
        /// Alias for ambientLight, so writing either one changes both.
        /// </summary>
        public static Color ambientSkyColor { get => ambientLight; set => ambientLight = value; }
        public static Light sun;
        public static float drawDistance;
        /// <summary>
        /// Restores draw distance, fog and ambient values to the field initializers; fog start and
        /// end, equator and ground colors, reflectionIntensity, skybox, sun and dream keep whatever
        /// they were set to.
        /// </summary>
        internal static void ResetToSceneDefaults()
        {
            drawDistance = 0f;
            fog = false; fogMode = FogMode.ExponentialSquared; fogColor = new Color(0.5f, 0.5f, 0.5f, 1); fogDensity = 0.01f;
            ambientMode = Rendering.AmbientMode.Skybox;
            ambientLight = new Color(0.212f, 0.227f, 0.259f, 1); ambientIntensity = 1f;
        }
    }

    public class Shader : Object
    {
        /// <summary>
        /// Nothing is looked up: each call returns a new Shader carrying only the name, so two
        /// calls with the same name give distinct objects.
        /// </summary>
        public static Shader Find(string n) => new Shader { name = n };
        /// <summary>
        /// String hash codes in .NET are randomized per process, so these IDs differ between runs;
        /// the int-keyed Material setters ignore them anyway.
        /// </summary>
        public static int PropertyToID(string n) => n.GetHashCode();
        public bool isSupported => true;
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public TextureWrapMode wrapMode;
        public FilterMode filterMode = FilterMode.Bilinear;
        /// <summary>
        /// Godot-side texture; null until Apply runs, unless the texture was built from a Godot
        /// texture.
        /// </summary>
        internal Godot.Texture2D _godot;
        internal int _version;
    }

    public sealed class Texture2D : Texture
    {
        /// <summary>
        /// Row-major with row 0 at the bottom, index y * width + x; null for textures wrapped from
        /// Godot, which makes the pixel methods no-ops or return white.
        /// </summary>
        internal Color[] _pixels;

        public Texture2D(int w, int h)
        {
            width = w; height = h; _pixels = new Color[w * h];
        }
        /// <summary>
        /// Format, mipmap and linear arguments are accepted and ignored.
        /// </summary>
        public Texture2D(int w, int h, TextureFormat f, bool mip) : this(w, h) { }
        public Texture2D(int w, int h, TextureFormat f, bool mip, bool linear) : this(w, h) { }
        /// <summary>
        /// Wraps an existing Godot texture without a CPU copy, so GetPixel returns white and Apply
        /// does nothing.
        /// </summary>
        internal Texture2D(Godot.Texture2D tex)
        { _godot = tex; width = tex.GetWidth(); height = tex.GetHeight(); }

        /// <summary>
        /// Each access builds and uploads a new 1x1 texture rather than returning a shared one.
        /// </summary>
        public static Texture2D whiteTexture { get { var t = new Texture2D(1, 1); t.SetPixel(0, 0, Color.white); t.Apply(); return t; } }
        public static Texture2D blackTexture { get { var t = new Texture2D(1, 1); t.SetPixel(0, 0, Color.black); t.Apply(); return t; } }

        public void SetPixel(int x, int y, Color c)
        {
            // Writes outside the texture are dropped silently.
            if (_pixels != null && x >= 0 && y >= 0 && x < width && y < height)
            { _pixels[y * width + x] = c; }
        }
        /// <summary>
        /// Reads clamp to the nearest edge: on a 4x4 texture GetPixel(-3, 9) reads (0, 3), index
        /// 12.
        /// </summary>
        public Color GetPixel(int x, int y) => _pixels == null ? Color.white
            : _pixels[Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1)];
        /// <summary>
        /// Copies only as many colors as fit: a shorter array leaves the remaining pixels
        /// unchanged, a longer one is truncated.
        /// </summary>
        public void SetPixels(Color[] c)
        { if (_pixels != null) Array.Copy(c, _pixels, Math.Min(c.Length, _pixels.Length)); }
        public Color[] GetPixels() => (Color[])(_pixels?.Clone() ?? Array.Empty<Color>());

        public void Apply() => Apply(true);
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);
        /// <summary>
        /// Both flags are ignored; every call rebuilds the whole image and replaces _godot, and
        /// bumping _version tells consumers to pick up the new texture.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (_pixels == null) return;
            var img = Godot.Image.CreateEmpty(width, height, false, Godot.Image.Format.Rgba8);
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    var c = _pixels[y * width + x];
                    // Unity's GetPixel is bottom-left; Godot's is top-left.
                    img.SetPixel(x, height - 1 - y, new Godot.Color(c.r, c.g, c.b, c.a));
                }
            }
            _godot = Godot.ImageTexture.CreateFromImage(img);
            _version++;
        }
    }

    public sealed class Material : Object
    {
        private Shader _shader;
        /// <summary>
        /// The Shader constructor seeds _Color with white; the copy constructor copies entries one
        /// by one, so later sets on either material do not affect the other.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, Color> _colors = new();
        private readonly System.Collections.Generic.Dictionary<string, float> _floats = new();
        private readonly System.Collections.Generic.Dictionary<string, Texture> _textures = new();
        private readonly System.Collections.Generic.HashSet<string> _keywords = new();
        internal int _version;
        public Vector2 mainTextureScale { get; set; } = Vector2.one;

        public bool enableInstancing;
        public int renderQueue = -1;

        public Material(Shader s) { _shader = s; name = s?.name ?? "Material"; _colors["_Color"] = Color.white; }
        /// <summary>
        /// Texture references are shared with src, not cloned; _version, mainTextureScale,
        /// mainTextureOffset and enableInstancing are not copied.
        /// </summary>
        public Material(Material src)
        {
            _shader = src._shader;
            name = src.name;
            foreach (var kv in src._colors)
            {
                _colors[kv.Key] = kv.Value;
            }
            foreach (var kv in src._floats)
            {
                _floats[kv.Key] = kv.Value;
            }
            foreach (var kv in src._textures)
            {
                _textures[kv.Key] = kv.Value;
            }
            foreach (var k in src._keywords)
            {
                _keywords.Add(k);
            }
            renderQueue = src.renderQueue;
            Kind = src.Kind;
        }

        internal static Material _default;
        internal enum DrawKind { Lit, ParticleAdditive, ParticleAlpha, Distant }
        internal DrawKind Kind;

        /// <summary>
        /// `_EmissionColor` while the `_EMISSION` keyword is on, black otherwise.
        /// </summary>
        internal Color Emission
        {
            // Needs both the keyword and a stored color; either one alone yields black.
            get => _keywords.Contains("_EMISSION") && _colors.TryGetValue("_EmissionColor", out var e)
                ? e : Color.black;
        }

        /// <summary>
        /// Reads 0 when _Mode was never set.
        /// </summary>
        internal float Mode => GetFloat("_Mode");

        /// <summary>
        /// Created on first use and shared by every caller afterwards.
        /// </summary>
        internal static Material DefaultLit => _default ??= new Material(Shader.Find("Standard")) { name = "Default-Material" };

        public Shader shader { get => _shader; set { _shader = value; _version++; } }
        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }
        public Texture mainTexture
        {
            get => GetTexture("_MainTex");
            set => SetTexture("_MainTex", value);
        }
        public Vector2 mainTextureOffset { get; set; }
        /// <summary>
        /// The getter's order follows HashSet enumeration; the setter replaces every keyword at
        /// once.
        /// </summary>
        public string[] shaderKeywords { get { var a = new string[_keywords.Count]; _keywords.CopyTo(a); return a; } set { _keywords.Clear(); foreach (var k in value) _keywords.Add(k); _version++; } }

        public void SetColor(string n, Color c) { _colors[n] = c; _version++; }
        /// <summary>
        /// The int-id overloads here and for SetFloat store nothing.
        /// </summary>
        public void SetColor(int id, Color c) { }
        /// <summary>
        /// A missing _Color reads white, any other missing color black.
        /// </summary>
        public Color GetColor(string n) => _colors.TryGetValue(n, out var c) ? c : (n == "_Color" ? Color.white : Color.black);
        public void SetFloat(string n, float f) { _floats[n] = f; _version++; }
        public void SetFloat(int id, float f) { }
        public float GetFloat(string n) => _floats.TryGetValue(n, out var f) ? f : 0f;
        /// <summary>
        /// Integers are stored as floats, and GetInt truncates toward zero, so a stored 2.7 reads
        /// back as 2.
        /// </summary>
        public void SetInt(string n, int i) => SetFloat(n, i);
        public int GetInt(string n) => (int)GetFloat(n);
        public void SetTexture(string n, Texture t) { _textures[n] = t; _version++; }
        public Texture GetTexture(string n) => _textures.TryGetValue(n, out var t) ? t : null;
        /// <summary>
        /// _Color is always reported present, even though the copy constructor could carry a
        /// material without it.
        /// </summary>
        public bool HasProperty(string n) => _colors.ContainsKey(n) || _floats.ContainsKey(n) || _textures.ContainsKey(n) || n == "_Color";
        public void EnableKeyword(string k) { _keywords.Add(k); _version++; }
        public void DisableKeyword(string k) { _keywords.Remove(k); _version++; }
        public bool IsKeywordEnabled(string k) => _keywords.Contains(k);
        /// <summary>
        /// Vectors share the color dictionary, x, y, z, w going to r, g, b, a, so GetColor reads
        /// them back.
        /// </summary>
        public void SetVector(string n, Vector4 v) => SetColor(n, new Color(v.x, v.y, v.z, v.w));
    }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices = Array.Empty<Vector3>();
        public int[] triangles = Array.Empty<int>();
        public Vector3[] normals = Array.Empty<Vector3>();
        public Vector2[] uv = Array.Empty<Vector2>();
        public Color[] colors = Array.Empty<Color>();
        internal int _version;
        /// <summary>
        /// Set for built-in shapes; null for geometry built from vertex arrays.
        /// </summary>
        internal PrimitiveType? Primitive;
        internal Godot.ArrayMesh Model;
        internal Vector3 ModelSize;
        internal System.Func<Godot.ArrayMesh> Reload;

        public Bounds bounds
        {
            get
            {
                // Imported bounds sit on y = 0: a ModelSize of (2, 4, 2) gives center (0, 2, 0),
                // so min y is 0 and max y is 4.
                if (Model != null || Reload != null)
                {
                    // Imported meshes stand with their feet on the ground.
                    return new Bounds(new Vector3(0, ModelSize.y * .5f, 0), ModelSize);
                }
                // Edited geometry is bounded from its actual vertices; anything else is its unit-primitive bounds.
                if (Primitive == null && vertices.Length > 0)
                {
                    return Custom();
                }

                // Plane is 10x10 and flat, Quad 1x1 with no depth, Capsule and Cylinder 2 tall; a
                // null Primitive with no vertices falls to the unit cube.
                return Primitive switch
                {
                    PrimitiveType.Plane => new Bounds(Vector3.zero, new Vector3(10, 0, 10)),
                    PrimitiveType.Quad => new Bounds(Vector3.zero, new Vector3(1, 1, 0)),
                    PrimitiveType.Capsule or PrimitiveType.Cylinder => new Bounds(Vector3.zero, new Vector3(1, 2, 1)),
                    _ => new Bounds(Vector3.zero, Vector3.one),
                };
            }
        }
        private Bounds Custom()
        {
            // Starts from the first vertex with zero size so the origin is not included unless a
            // vertex lies there; the caller guarantees at least one vertex.
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (var v in vertices)
            {
                b.Encapsulate(v);
            }
            return b;
        }
        /// <summary>
        /// List overloads copy via ToArray and array overloads clone, so later edits to the
        /// caller's collection do not reach the mesh; submesh and channel arguments are ignored.
        /// </summary>
        public void SetVertices(System.Collections.Generic.List<Vector3> v) { vertices = v.ToArray(); _version++; }
        public void SetVertices(Vector3[] v) { vertices = (Vector3[])v.Clone(); _version++; }
        public void SetTriangles(System.Collections.Generic.List<int> t, int submesh) { triangles = t.ToArray(); _version++; }
        public void SetTriangles(int[] t, int submesh) { triangles = (int[])t.Clone(); _version++; }
        public void SetNormals(System.Collections.Generic.List<Vector3> n) { normals = n.ToArray(); _version++; }
        public void SetUVs(int channel, System.Collections.Generic.List<Vector2> u) { uv = u.ToArray(); _version++; }
        public void SetColors(System.Collections.Generic.List<Color> c) { colors = c.ToArray(); _version++; }
        /// <summary>
        /// Clears only vertices and triangles; normals, uv and colors keep their old arrays.
        /// </summary>
        public void Clear() { vertices = Array.Empty<Vector3>(); triangles = Array.Empty<int>(); _version++; }
        /// <summary>
        /// Only bumps the version and leaves normals unchanged; RecalculateBounds has nothing to do
        /// because bounds are computed on each read.
        /// </summary>
        public void RecalculateNormals() { _version++; }
        public void RecalculateBounds() { }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh mesh { get; set; }
        /// <summary>
        /// Alias for the same field; no copy is made, so edits through either property reach one
        /// Mesh.
        /// </summary>
        public Mesh sharedMesh { get => mesh; set => mesh = value; }
    }
}
