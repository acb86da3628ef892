using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Numerics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Collections.Concurrent;
using Godot;
using IxnoDor;

namespace UnityEngine
{
    /// <summary>
    /// The game's models, read from its Models folder and cached as one mesh
    /// each: spawned singly, batched, merged, tinted, and let go and read back
    /// when the picture goes off and on.
    /// </summary>
    public static class Models
    {
        private static string Dir => Path.Combine(GameData.Root, "Models");

        sealed class Entry { public ArrayMesh Mesh; public Vector3 Size; }
        /// <summary>
        /// Names match ignoring case. A null value marks a model that could not be loaded.
        /// </summary>
        static readonly Dictionary<string, Entry> _cache = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<(string, int), ArrayMesh> _tinted = new Dictionary<(string, int), ArrayMesh>();
        // Every batch placed through Batch, keyed by its game object, so a
        // scene can ask afterwards what it drew. MergeMixed never registers.
        internal static readonly Dictionary<GameObject, (string name, List<Placement> placements)>
            FlatParts = new Dictionary<GameObject, (string, List<Placement>)>();

        /// One copy's place in a batch: where, which way, how big.
        public struct Placement
        {
            public Vector3 Pos; public float Yaw; public Vector3 Scale;
            public Placement(Vector3 pos, float yaw, Vector3 scale) { Pos = pos; Yaw = yaw; Scale = scale; }
        }

        /// A model's triangles with z negated, and the surface and material
        /// each of them came from.
        public sealed class Geometry
        {
            public Vector3[] Vertices;       // triangle soup, -z applied
            public int[] Triangles;          // indices into Vertices, 3 per triangle
            public int[] SurfaceOf;          // the surface each triangle came from
            public string[] SurfaceMaterial; // that surface's material name, from the file
            public Vector3 Size;
        }
        static readonly Dictionary<string, Geometry> _geometry =
            new Dictionary<string, Geometry>(StringComparer.OrdinalIgnoreCase);

        // Every Mesh handed out, by weak reference, so UnloadAll and ReloadAll
        // reach the live ones. Pruned of dead references as it grows.
        static readonly List<WeakReference<Mesh>> _live = new List<WeakReference<Mesh>>();

        // The stored meshes are used only when the game is started with -modelcache.
        static readonly bool StoreOff = Array.IndexOf(System.Environment.GetCommandLineArgs(), "-modelcache") < 0;

        /// A model's size: loaded and cached first.
        public static Vector3 Size(string name) => Get(name)?.Size ?? Vector3.zero;

        /// <summary>True while the picture is off: UnloadAll has let the meshes go.</summary>
        public static bool Unloaded { get; private set; }

        static void Track(Mesh m)
        {
            // The list is pruned only at 4096 entries and at every 1024 after, so the cost of the
            // sweep is spread over many adds.
            if (_live.Count >= 4096 && _live.Count % 1024 == 0)
                _live.RemoveAll(w => !w.TryGetTarget(out _));
            _live.Add(new WeakReference<Mesh>(m));
        }

        /// <summary>
        /// The picture off: every live model mesh let go, the cache left
        /// holding nothing but sizes, variants and geometry dropped, and the
        /// sizes saved.
        /// </summary>
        public static void UnloadAll()
        {
            Unloaded = true;
            int n = 0;
            _live.RemoveAll(w => !w.TryGetTarget(out _));
            foreach (var w in _live)
                if (w.TryGetTarget(out var m) && m.Model != null)
                {
                    m.Model = null;
                    m._version++;   // the holders that drew this one drop theirs too
                    n++;
                }
            // The keys are copied first, so entries can be replaced while they are walked.
            foreach (var key in new List<string>(_cache.Keys))
                if (_cache[key] != null)
                    _cache[key] = new Entry { Mesh = null, Size = _cache[key].Size };
            _tinted.Clear();
            _geometry.Clear();
            // Sizes are saved so that Get can still answer them with the picture off, in this run
            // or a later one.
            SaveSizes();
            AnimatedModel.FreeAll();
            GC.Collect();
            Debug.Log($"[MODELS] picture off: {n} model meshes let go");
        }

        /// <summary>
        /// The picture back: every live mesh that was let go is built again
        /// through its Reload.
        /// </summary>
        public static void ReloadAll()
        {
            Unloaded = false;
            int n = 0;
            _live.RemoveAll(w => !w.TryGetTarget(out _));
            foreach (var w in _live)
                if (w.TryGetTarget(out var m) && m.Model == null && m.Reload != null)
                {
                    // If Reload gives null, the mesh stays empty and goes uncounted, and the next
                    // ReloadAll tries it again.
                    m.Model = m.Reload();
                    if (m.Model != null) { m._version++; n++; }
                }
            Debug.Log($"[MODELS] picture on: {n} model meshes back");
        }

        static string SizesPath => Path.Combine(Application.persistentDataPath, "model_sizes.json");
        static Dictionary<string, Vector3> _sizes;
        static bool _sizesDirty;

        // A mesh's size has to outlive its mesh: with the picture off Get
        // answers a size without reading the file back.
        static Dictionary<string, Vector3> Sizes
        {
            get
            {
                // The saved sizes are read once. A missing or bad file leaves an empty record
                // rather than null, so it is not reread.
                if (_sizes != null) return _sizes;
                _sizes = new Dictionary<string, Vector3>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    if (File.Exists(SizesPath))
                    {
                        var saved = JsonSerializer.Deserialize<Dictionary<string, float[]>>(File.ReadAllText(SizesPath));
                        foreach (var kv in saved)
                            if (kv.Value != null && kv.Value.Length == 3)
                                _sizes[kv.Key] = new Vector3(kv.Value[0], kv.Value[1], kv.Value[2]);
                    }
                }
                catch { /* a bad file is just a record we grow again */ }
                return _sizes;
            }
        }

        static void NoteSize(string name, Vector3 size)
        {
            // An unchanged size leaves nothing to write.
            if (Sizes.TryGetValue(name, out var had) && had == size) return;
            Sizes[name] = size;
            _sizesDirty = true;
        }

        internal static void SaveSizes()
        {
            if (!_sizesDirty) return;
            // The flag is cleared before writing, so a failed write is not tried again until
            // another size changes.
            _sizesDirty = false;
            try
            {
                var saved = new Dictionary<string, float[]>();
                foreach (var kv in Sizes) saved[kv.Key] = new[] { kv.Value.x, kv.Value.y, kv.Value.z };
                Directory.CreateDirectory(Application.persistentDataPath);
                File.WriteAllText(SizesPath, JsonSerializer.Serialize(saved));
            }
            catch { }
        }

        /// <summary>
        /// A model as a game object of its own, placed at localPos, turned by
        /// yawDeg and scaled per axis; optionally tinted, with the named
        /// materials made to glow.
        /// </summary>
        public static GameObject Spawn(string name, Transform parent, Vector3 localPos, float yawDeg,
                                       Vector3 scale, Color? tint = null, string[] glowMaterials = null)
        {
            LoadingCue.Pump();
            var entry = Get(name);
            if (entry == null) return null;
            var go = new GameObject("Model_" + name);
            if (parent != null) go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            go.transform.localRotation = Quaternion.Euler(0f, yawDeg, 0f);
            go.transform.localScale = scale;

            // Build is also the Reload. It calls Get again rather than holding the old mesh, so
            // after ReloadAll it picks up the model that was read back.
            ArrayMesh Build()
            {
                var src = Get(name)?.Mesh;
                if (src == null) return null;
                // Glow without a tint uses white, which multiplies the albedo by one and leaves it
                // as it is.
                return tint != null || glowMaterials != null
                    ? Variant(name, src, tint ?? Color.white, glowMaterials) : src;
            }

            var mesh = new Mesh { name = name,
                Model = Unloaded ? null : Build(),
                ModelSize = entry.Size,
                Reload = Build };
            Track(mesh);
            go.AddComponent<MeshFilter>().mesh = mesh;
            go.AddComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            return go;
        }

        /// <summary>Spawn with one scale for every axis.</summary>
        public static GameObject Spawn(string name, Transform parent, Vector3 localPos, float yawDeg,
                                       float uniformScale = 1f, Color? tint = null,
                                       string[] glowMaterials = null) =>
            Spawn(name, parent, localPos, yawDeg, Vector3.one * uniformScale, tint, glowMaterials);

        /// <summary>A model's Godot mesh as loaded, or null while the picture is off.</summary>
        internal static ArrayMesh GodotMesh(string name) =>
            Unloaded ? null : Get(name)?.Mesh;

        /// <summary>
        /// The same name spread over a map, in one draw call per piece of it: a
        /// single mesh that covers the whole stage leaves the renderer nothing
        /// to cull the frustum with. Chunks of the given cell size each cull
        /// for themselves.
        /// </summary>
        public static List<GameObject> BatchChunked(string name, Transform parent,
            IList<Placement> placements, float cell, Color? tint = null)
        {
            var cells = new Dictionary<(int, int), List<Placement>>();
            foreach (var p in placements)
            {
                // FloorToInt sends negative positions to negative cells: with cell 50, x = -10
                // goes to cell -1 and x = 10 goes to cell 0. A cell of zero gives no usable key.
                var key = (Mathf.FloorToInt(p.Pos.x / cell), Mathf.FloorToInt(p.Pos.z / cell));
                if (!cells.TryGetValue(key, out var list)) cells[key] = list = new List<Placement>();
                list.Add(p);
            }
            var made = new List<GameObject>();
            foreach (var kv in cells)
            {
                // Cell (-1, 2) at 50 m has its origin at (-25, 0, 125). Placements become relative
                // to the cell centre so each piece's bounds stay local for culling; y is not
                // shifted.
                var origin = new Vector3((kv.Key.Item1 + 0.5f) * cell, 0f, (kv.Key.Item2 + 0.5f) * cell);
                var local = new List<Placement>(kv.Value.Count);
                foreach (var p in kv.Value)
                    local.Add(new Placement(p.Pos - origin, p.Yaw, p.Scale));
                // Each piece registers in FlatParts with its cell-local placements, and quiet
                // keeps the per-piece log lines down to the one summary below.
                var go = Batch(name, parent, local, tint, quiet: true);
                if (go == null) continue;
                go.transform.localPosition = origin;
                made.Add(go);
            }
            // Fewer pieces than cells are made when Batch returns null for some.
            Debug.Log($"[MODELS] batch {name}: {placements.Count} copies in {made.Count} pieces of {cell:0} m");
            return made;
        }

        /// <summary>
        /// Every copy of a model in one draw: each placement's position, yaw
        /// and scale are baked into one merged mesh on a single game object.
        /// Every surface and material survives the merge.
        /// </summary>
        public static GameObject Batch(string name, Transform parent,
                                       IList<Placement> placements, Color? tint = null,
                                       bool quiet = false)
        {
            LoadingCue.Pump();
            if (Get(name) == null || placements.Count == 0) return null;
            // The list is copied so later changes to the caller's list reach neither Reload nor
            // FlatParts.
            var copy = new List<Placement>(placements);
            var mesh = Unloaded ? null : BatchMesh(name, copy, tint, quiet);
            var go = new GameObject($"Batch_{name}_{placements.Count}");
            if (parent != null) go.transform.SetParent(parent, false);
            // ModelSize comes from the merged bounds; with the picture off there are none and it
            // is zero.
            var box = mesh?.GetAabb() ?? default;
            var bm = new Mesh { name = name, Model = mesh,
                ModelSize = new Vector3(box.Size.X, box.Size.Y, box.Size.Z),
                Reload = () => BatchMesh(name, copy, tint, quiet) };
            Track(bm);
            go.AddComponent<MeshFilter>().mesh = bm;
            go.AddComponent<MeshRenderer>();
            FlatParts[go] = (name, copy);
            return go;
        }

        private static ArrayMesh BatchMesh(string name, List<Placement> placements, Color? tint, bool quiet)
        {
            var entry = Get(name);
            if (entry?.Mesh == null) return null;
            var mesh = tint == null ? entry.Mesh : Variant(name, entry.Mesh, tint.Value);
            var batch = new ArrayMesh();
            // Each surface gets its own FastMerge. If any copy refuses, the partial merge is
            // dropped and that whole surface goes through the SurfaceTool, so no surface is ever
            // half one and half the other.
            for (int s = 0; s < mesh.GetSurfaceCount(); s++)
            {
                // A fast merge where every copy allows it, else the SurfaceTool.
                var fastBatch = FastMerge.Off ? null : new FastMerge();
                if (fastBatch != null)
                    foreach (var p in placements)
                        if (!fastBatch.Add(mesh, s,
                            Bridge.ToGodot(Matrix4x4.TRS(p.Pos, Quaternion.Euler(0f, p.Yaw, 0f), p.Scale))))
                            { fastBatch = null; break; }
                if (fastBatch != null) { fastBatch.Commit(batch, mesh.SurfaceGetMaterial(s)); continue; }
                var st = new SurfaceTool();
                foreach (var p in placements)
                    st.AppendFrom(mesh, s, Bridge.ToGodot(
                        Matrix4x4.TRS(p.Pos, Quaternion.Euler(0f, p.Yaw, 0f), p.Scale)));
                st.SetMaterial(mesh.SurfaceGetMaterial(s));
                st.Commit(batch);
            }
            long tris = 0;
            // The count covers only indexed surfaces; an unindexed one reports an index length of
            // 0.
            for (int s = 0; s < batch.GetSurfaceCount(); s++) tris += batch.SurfaceGetArrayIndexLen(s) / 3;
            if (!quiet) Debug.Log($"[MODELS] batch {name}: {placements.Count} copies, {tris} triangles");
            return batch;
        }

        // A model is read from its .glb, .gltf or .fbx file once and cached
        // as one mesh.

        static Entry Get(string name)
        {
            // A hit is returned as it stands when it is null (known missing, never retried), when
            // it has a mesh, or while the picture is off. A size-only entry seen with the picture
            // on falls through and is read again.
            if (_cache.TryGetValue(name, out var hit))
                if (hit == null || hit.Mesh != null || Unloaded) return hit;

            // With the picture off a known size is enough.
            if (Unloaded && Sizes.TryGetValue(name, out var known))
                return _cache[name] = new Entry { Mesh = null, Size = known };

            Entry loaded = null;
            LoadingCue.Pump();
            try { loaded = Load(name); }
            catch (Exception e) { Debug.LogWarning($"[MODELS] could not load {name}: {e.Message}"); }
            // A null result is cached below, so a missing model is looked for only once.
            if (loaded == null) Debug.LogWarning($"[MODELS] {name} not found in {Dir}");
            else NoteSize(name, loaded.Size);

            // A model first read while the picture is off keeps only its size.
            if (loaded != null && Unloaded)
                loaded = new Entry { Mesh = null, Size = loaded.Size };   // keep the size, let the geometry go

            _cache[name] = loaded;
            return loaded;
        }

        static string StoreDir => Path.Combine(Application.persistentDataPath, "model_cache");

        // One file per model, named for the file and its stamp so a new
        // export is a new entry and an old one never shadows it.
        const int STORE_VERSION = 1;
        static string StorePath(string name)
        {
            string file = null;
            foreach (var ext in new[] { ".glb", ".gltf", ".fbx" })
            {
                var p = Path.Combine(Dir, name + ext);
                if (File.Exists(p)) { file = p; break; }
            }
            if (file == null) return null;
            var info = new FileInfo(file);
            // A changed length or write time gives a new file name, so an old stored mesh is
            // simply never matched again.
            long stamp = info.Length ^ info.LastWriteTimeUtc.Ticks;
            // A glTF's external buffer is part of the model too - a stamp
            // that saw only the .gltf would let a re-exported .bin shadow.
            var bin = Path.ChangeExtension(file, ".bin");
            // The bin's ticks are multiplied by 31 before the XOR, so a .bin stamped the same tick
            // as its .gltf does not cancel that tick out of the stamp.
            if (File.Exists(bin)) stamp ^= new FileInfo(bin).LastWriteTimeUtc.Ticks * 31;
            // Slashes become underscores so a name in a subfolder stays one file in the store.
            var safe = name.Replace('/', '_').Replace('\\', '_');
            return Path.Combine(StoreDir, $"{safe}_{stamp:x}_v{STORE_VERSION}.res");
        }

        static Entry Load(string name)
        {
            // StoreOff is true unless -modelcache was given, and then the file is always read
            // afresh.
            var store = StoreOff ? null : StorePath(name);
            if (store != null && File.Exists(store))
            {
                try
                {
                    // CacheMode.Ignore gives a fresh copy rather than Godot's shared cached
                    // resource. A stored file without the size meta falls through and is rebuilt
                    // over.
                    if (ResourceLoader.Load(store, "ArrayMesh", ResourceLoader.CacheMode.Ignore) is ArrayMesh stored
                        && stored.HasMeta("miririx_size"))
                    {
                        var v = stored.GetMeta("miririx_size").AsVector3();
                        return new Entry { Mesh = stored, Size = new Vector3(v.X, v.Y, v.Z) };
                    }
                }
                catch (Exception e) { Debug.LogWarning($"[MODELS] store unreadable for {name}: {e.Message}"); }
            }
            var entry = LoadFromFile(name);
            if (entry?.Mesh != null && store != null)
            {
                try
                {
                    Directory.CreateDirectory(StoreDir);
                    // The size rides along as meta so a stored load needs no bounds pass.
                    entry.Mesh.SetMeta("miririx_size", new Godot.Vector3(entry.Size.x, entry.Size.y, entry.Size.z));
                    var err = ResourceSaver.Save(entry.Mesh, store, ResourceSaver.SaverFlags.Compress);
                    if (err != Error.Ok) Debug.LogWarning($"[MODELS] could not store {name}: {err}");
                }
                catch (Exception e) { Debug.LogWarning($"[MODELS] could not store {name}: {e.Message}"); }
            }
            return entry;
        }

        static Entry LoadFromFile(string name)
        {
            var fbx = Path.Combine(Dir, name + ".fbx");
            var glb = Path.Combine(Dir, name + ".glb");
            var gltf = Path.Combine(Dir, name + ".gltf");
            Node root;
            // .glb wins over .gltf, and both win over .fbx, in the same order StorePath looks.
            if (File.Exists(glb) || File.Exists(gltf))
            {
                var gltfDoc = new GltfDocument();
                var gltfState = new GltfState();
                byte[] source = null;
                // A .gltf goes through SharedPictures: its plan comes with the
                // file's bytes, which are then read from the buffer.
                var planned = File.Exists(glb) ? null : SharedPictures.Plan(gltf, out source);
                var err = planned != null
                    ? gltfDoc.AppendFromBuffer(source,
                        Path.GetDirectoryName(gltf).Replace('\\', '/') + "/", gltfState)
                    : gltfDoc.AppendFromFile(File.Exists(glb) ? glb : gltf, gltfState);
                if (err != Error.Ok) return null;
                // The plan is applied after the append and before the scene is generated from that
                // state.
                if (planned != null) SharedPictures.Apply(gltfState, planned);
                root = gltfDoc.GenerateScene(gltfState);
            }
            else if (File.Exists(fbx))
            {
                var doc = new FbxDocument();
                var state = new FbxState();
                if (doc.AppendFromFile(fbx, state) != Error.Ok) return null;
                root = doc.GenerateScene(state);
            }
            else return null;
            if (root == null) return null;

            var parts = new List<(Godot.Mesh mesh, Godot.Transform3D xf)>();
            // isRoot true leaves the root's own transform out, so every part is placed in root
            // space.
            Collect(root, Godot.Transform3D.Identity, parts, true);

            // The bounds of every visible part together.
            var bounds = default(Godot.Aabb); bool none = true;
            foreach (var (mesh, xf) in parts)
            {
                var b = xf * mesh.GetAabb();
                bounds = none ? b : bounds.Merge(b);
                none = false;
            }
            // A file with no visible part gives null, and Get caches that as missing.
            if (none) { root.Free(); return null; }

            // Geometry shifted so its base sits on the ground, centred on X and Z.
            var shift = new Godot.Transform3D(Godot.Basis.Identity,
                -new Godot.Vector3(bounds.GetCenter().X, bounds.Position.Y, bounds.GetCenter().Z));
            var built = new ArrayMesh();
            foreach (var (mesh, globalXf) in parts)
            {
                var xf = shift * globalXf;
                for (int i = 0; i < mesh.GetSurfaceCount(); i++)
                {
                    var st = new SurfaceTool();
                    st.AppendFrom(mesh, i, xf);
                    var mat = mesh.SurfaceGetMaterial(i);
                    // A colour given per vertex has to drive the albedo or the
                    // surface is plain.
                    if (mat is StandardMaterial3D sm
                        && mesh is ArrayMesh am && ((long)am.SurfaceGetFormat(i) & (long)Godot.Mesh.ArrayFormat.FormatColor) != 0)
                        sm.VertexColorUseAsAlbedo = true;
                    st.SetMaterial(mat);
                    st.Commit(built);
                }
            }
            // The generated scene is never added to the tree, so it has to be freed here, once its
            // surfaces are copied into built.
            root.Free();
            var size = bounds.Size;
            Debug.Log($"[MODELS] {name}: {built.GetSurfaceCount()} surfaces, {size.X:0.00} x {size.Y:0.00} x {size.Z:0.00} m");
            return new Entry { Mesh = built, Size = new Vector3(size.X, size.Y, size.Z) };
        }

        /// <summary>
        /// A model's triangles, read once: every surface's vertices with z
        /// negated, and which surface and material each triangle came from.
        /// </summary>
        public static Geometry GetGeometry(string name)
        {
            // Null results are cached too, so a missing model is not read again. UnloadAll clears
            // this cache.
            if (_geometry.TryGetValue(name, out var done)) return done;
            Geometry geometry = null;
            var entry = Get(name);
            if (entry != null && entry.Mesh == null)
            {
                // With the picture off the cache holds no mesh - the geometry
                // is read from the file all the same.
                try { entry = Load(name); } catch { entry = null; }
            }
            if (entry != null)
            {
                var verts = new List<Vector3>();
                var tris = new List<int>();
                var surfaceOf = new List<int>();
                var surfaceNames = new List<string>();
                for (int s = 0; s < entry.Mesh.GetSurfaceCount(); s++)
                {
                    var arrays = entry.Mesh.SurfaceGetArrays(s);
                    var v = arrays[(int)Godot.Mesh.ArrayType.Vertex].AsVector3Array();
                    var idx = arrays[(int)Godot.Mesh.ArrayType.Index].AsInt32Array();
                    // The offset makes each surface's indices point into the joined vertex list.
                    int baseIdx = verts.Count;
                    foreach (var vert in v) verts.Add(new Vector3(vert.X, vert.Y, -vert.Z));
                    if (idx.Length == 0)   // an unindexed surface - take it straight
                    {
                        // Six unindexed vertices get the indices 0 to 5, which make two triangles.
                        idx = new int[v.Length];
                        for (int i = 0; i < idx.Length; i++) idx[i] = i;
                    }
                    // One or two trailing indices that make no full triangle are dropped.
                    for (int t = 0; t + 2 < idx.Length; t += 3)
                    {
                        tris.Add(baseIdx + idx[t]);
                        tris.Add(baseIdx + idx[t + 1]);
                        tris.Add(baseIdx + idx[t + 2]);
                        surfaceOf.Add(s);
                    }
                    // One name per surface, matching SurfaceOf, and empty when the surface has no
                    // material.
                    surfaceNames.Add(entry.Mesh.SurfaceGetMaterial(s)?.ResourceName ?? "");
                }
                geometry = new Geometry { Vertices = verts.ToArray(), Triangles = tris.ToArray(),
                    SurfaceOf = surfaceOf.ToArray(), SurfaceMaterial = surfaceNames.ToArray(),
                    Size = entry.Size };
            }
            _geometry[name] = geometry;
            return geometry;
        }

        // Every visible mesh under n, with its transform from the root; nothing
        // is added to the scene tree. A node named -col, -convcolonly, -colonly
        // or UCX_* is collision, and its own mesh is left out.
        static void Collect(Node n, Godot.Transform3D parentXf,
                            List<(Godot.Mesh, Godot.Transform3D)> parts, bool isRoot)
        {
            var xf = parentXf;
            if (n is Node3D n3 && !isRoot) xf = parentXf * n3.Transform;
            var nm = n.Name.ToString();
            // A collision node's own mesh is skipped, but its children are still walked.
            bool isCol = nm.EndsWith("-col") || nm.Contains("-convcolonly")
                      || nm.Contains("-colonly") || nm.StartsWith("UCX_");
            if (!isCol && n is MeshInstance3D mi && mi.Mesh != null) parts.Add((mi.Mesh, xf));
            foreach (var c in n.GetChildren())
                Collect(c, xf, parts, false);
        }

        sealed class MergeSlot
        {
            public Godot.Material Mat;
            public readonly List<(ArrayMesh, int, Godot.Transform3D)> Parts = new();
            public FastMerge Fast;
        }

        /// <summary>
        /// Many different models into one mesh, one surface per model, material and
        /// tint, so a group of parts costs a draw call per material rather
        /// than one per part.
        /// </summary>
        public static Mesh MergeMixed(IList<(string name, Placement at, Color? tint)> items)
        {
            var copy = new List<(string, Placement, Color?)>(items);
            var meshMerged = MergeMixedMesh(copy);
            // With the picture off, null is expected, and an empty Mesh is still returned so
            // ReloadAll can fill it. With the picture on, null means no item had a mesh.
            if (meshMerged == null && !Unloaded) return null;   // nothing to merge
            var box = meshMerged?.GetAabb() ?? default;
            var mesh = new Mesh { name = "Merged",
                Model = meshMerged,
                ModelSize = new Vector3(box.Size.X, box.Size.Y, box.Size.Z),
                Reload = () => MergeMixedMesh(copy) };
            Track(mesh);
            return mesh;
        }

        private static ArrayMesh MergeMixedMesh(IList<(string name, Placement at, Color? tint)> items)
        {
            if (Unloaded) return null;
            var slots = new Dictionary<string, MergeSlot>();
            foreach (var (name, at, tint) in items)
            {
                var entry = Get(name);
                if (entry?.Mesh == null) continue;
                var mesh = tint == null ? entry.Mesh : Variant(name, entry.Mesh, tint.Value);
                var xf = Bridge.ToGodot(
                    Matrix4x4.TRS(at.Pos, Quaternion.Euler(0f, at.Yaw, 0f), at.Scale));
                for (int s = 0; s < mesh.GetSurfaceCount(); s++)
                {
                    var mat = mesh.SurfaceGetMaterial(s);
                    // One surface per model, material and tint - named, or numbered
                    // when the file leaves the material nameless.
                    var key = ((mat != null && !string.IsNullOrEmpty(mat.ResourceName))
                                ? name + "/" + mat.ResourceName : name + "#" + s) +
                        (tint == null ? "" : $"@{tint.Value.r:0.00},{tint.Value.g:0.00},{tint.Value.b:0.00}");
                    if (!slots.TryGetValue(key, out var slot))
                        slots[key] = slot = new MergeSlot
                        {
                            Mat = mat,
                            Fast = FastMerge.Off ? null : new FastMerge()
                        };
                    slot.Parts.Add((mesh, s, xf));
                    // Once one part refuses the fast merge, the slot falls back for good. Parts
                    // still holds every piece, so the SurfaceTool covers them all.
                    if (slot.Fast != null && !slot.Fast.Add(mesh, s, xf)) slot.Fast = null;
                }
            }
            if (slots.Count == 0) return null;
            var merged = new ArrayMesh();
            foreach (var slot in slots.Values)
            {
                if (slot.Fast != null) { slot.Fast.Commit(merged, slot.Mat); continue; }
                var st = new SurfaceTool();
                foreach (var (m, s, xf) in slot.Parts) st.AppendFrom(m, s, xf);
                st.SetMaterial(slot.Mat);
                st.Commit(merged);
            }
            return merged;
        }

        private static ArrayMesh Variant(string name, ArrayMesh src, Color tint, string[] glow = null)
        {
            // Alpha plays no part in the key, and the glow list counts in its given order.
            int key = HashCode.Combine(tint.r, tint.g, tint.b,
                glow == null ? "" : string.Join("|", glow));
            if (_tinted.TryGetValue((name, key), out var done)) return done;
            // This is a shallow copy that still shares its materials, so each material is
            // duplicated before it is changed.
            var copy = (ArrayMesh)src.Duplicate(false);
            for (int s = 0; s < copy.GetSurfaceCount(); s++)
                if (copy.SurfaceGetMaterial(s) is BaseMaterial3D m0)
                {
                    var m = (BaseMaterial3D)m0.Duplicate(false);
                    // Glow matches by name prefix, ignoring case. A glowing surface takes its
                    // emission from its albedo and is left untinted.
                    if (glow != null && Array.Exists(glow, g =>
                        m.ResourceName.StartsWith(g, StringComparison.OrdinalIgnoreCase)))
                    { m.EmissionEnabled = true; m.Emission = m.AlbedoColor; m.EmissionEnergyMultiplier = 1.6f; }
                    else m.AlbedoColor = new Godot.Color(m.AlbedoColor.R * tint.r, m.AlbedoColor.G * tint.g,
                                                         m.AlbedoColor.B * tint.b, m.AlbedoColor.A);
                    copy.SurfaceSetMaterial(s, m);
                }
            // Variants are kept per name and key until UnloadAll clears them.
            _tinted[(name, key)] = copy;
            return copy;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }
}
