/*
 * Unity-style GUI, Resources, TextAsset and WAV-loading APIs implemented on top of Godot. GUI draw
 * calls go to GuiCanvas, tinted by the static GUI color fields, while the GUILayout calls do
 * nothing. Resources builds a lazy, case-insensitive index of files under GameData/Resources plus
 * a set of synthesized particle and land materials. Load turns an indexed entry into an AudioClip,
 * Texture2D, TextAsset or Material depending on the file extension and the requested type, and
 * caches the result by path under a lock. Wav parses RIFF chunks into interleaved float samples
 * for AudioClip.FromPcm.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Godot;
using IxnoDor;

namespace UnityEngine;

#region GUI / GUILayout -> Godot canvas

public static class GUI
{
    public static Color color = Color.white;
    public static Color backgroundColor = Color.white;
    public static Color contentColor = Color.white;
    public static bool enabled = true;
    public static GUISkin skin { get; set; } = new GUISkin();
    public static int depth;
    public static bool changed;
    public static Matrix4x4 matrix = Matrix4x4.identity;

    public static void Label(Rect r, string text) => Label(r, text, skin.label);
    public static void Label(Rect r, GUIContent c) => Label(r, c?.text, skin.label);
    public static void Label(Rect r, GUIContent c, GUIStyle s) => Label(r, c?.text, s);
    /// <summary>
    /// Null text becomes empty and a null style falls back to skin.label; the tint is GUI.color
    /// times contentColor.
    /// </summary>
    public static void Label(Rect r, string text, GUIStyle s) =>
        GuiCanvas.Label(r, text ?? "", s ?? skin.label, color * contentColor);

    public static void Box(Rect r, string text) =>
        GuiCanvas.Box(r, text ?? "", color * backgroundColor);
    public static void DrawTexture(Rect r, Texture t) => DrawTexture(r, t, ScaleMode.StretchToFill);
    public static void DrawTexture(Rect r, Texture t, ScaleMode m) => DrawTexture(r, t, m, true);
    /// <summary>
    /// The scale mode and alpha-blend flag are not passed on: only the rect, texture and GUI.color
    /// reach the canvas.
    /// </summary>
    public static void DrawTexture(Rect r, Texture t, ScaleMode m, bool alphaBlend) => GuiCanvas.Texture(r, t, color);

    // GUI buttons are display-only; they never report a click.
    public static bool Button(Rect r, string text) { Box(r, text); return false; }
}

public static class GUILayout
{
    /// <summary>
    /// These bodies are empty, so layout calls draw nothing and areas have no effect.
    /// </summary>
    public static void Label(string text, params object[] options) { }
    public static void BeginArea(Rect r) { }
    public static void EndArea() { }
}

#endregion

#region Resources -> GameData/Resources directory

internal static class GameData
{
    private static string _root;
    // GameData folder beside the executable, else inside the project folder
    internal static string Root
    {
        get
        {
            // The root is resolved once and cached, so the folder choice is fixed for the whole
            // run.
            if (_root != null) return _root;
            var dir = Path.Combine(Path.GetDirectoryName(Godot.OS.GetExecutablePath()) ?? "", "GameData");
            if (!Directory.Exists(dir)) dir = Path.Combine(Godot.ProjectSettings.GlobalizePath("res://"), "GameData");
            return _root = Path.GetFullPath(dir);
        }
    }
    internal static string ResourcesDir => Path.Combine(Root, "Resources");
}

public static class Resources
{
    // lower-case relative path (no extension) -> absolute file path
    private static Dictionary<string, string> _index;
    private static Dictionary<string, string> Index
    {
        get
        {
            // The index is built once, on first access, so files added to the folder later are
            // never found.
            if (_index != null) return _index;
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var dir = GameData.ResourcesDir;
            if (Directory.Exists(dir))
                foreach (var f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
                {
                    var rel = Path.GetRelativePath(dir, f).Replace('\\', '/');
                    // The key is the relative path without its extension: "Images/Logo.png"
                    // becomes "Images/Logo".
                    var key = rel.Substring(0, rel.Length - Path.GetExtension(rel).Length);
                    // prefer the .wav file when several files share a name
                    if (!dict.ContainsKey(key) || f.EndsWith(".wav", StringComparison.OrdinalIgnoreCase)) dict[key] = f;
                }
            // synthesized materials, keyed like Resources of type Material
            foreach (var k in BuiltinMaterials.Keys) dict.TryAdd(k, "material:" + k);
            // TryAdd lets a real file with the same key win over a built-in material.
            return _index = dict;
        }
    }

    private static readonly Dictionary<string, Object> _cache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly object _lock = new();

    public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;
    public static Object Load(string path) => Load(path, typeof(Object));
    public static Object Load(string path, Type type)
    {
        if (string.IsNullOrEmpty(path)) return null;
        // Backslashes and a leading slash are normalized so keys match the index. An extension is
        // not stripped, so "Logo.png" finds nothing.
        path = path.Replace('\\', '/').TrimStart('/');
        lock (_lock)
        {
            // A cached object is reused only if it is still alive and fits the requested type;
            // otherwise the file is reloaded and replaces that cache entry.
            if (_cache.TryGetValue(path, out var cached) && !Object.IsNull(cached) && type.IsInstanceOfType(cached)) return cached;
            if (!Index.TryGetValue(path, out var file)) return null;
            var obj = LoadFile(file, path, type);
            // Failed loads are not cached, so they are retried on every call.
            if (obj != null) _cache[path] = obj;
            return obj;
        }
    }

    // every resource under folder/ (e.g. "Images/Language/Japanese/Shikan")
    public static T[] LoadAll<T>(string folder) where T : Object
    {
        folder = folder.Replace('\\', '/').Trim('/');
        // An empty folder gives an empty prefix, which matches every key in the index.
        var prefix = folder.Length == 0 ? "" : folder + "/";
        var keys = Index.Keys.Where(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                        .OrderBy(k => k, StringComparer.Ordinal).ToList();
        var list = new List<T>();
        // Entries whose loaded object is not a T are skipped. The ordinal sort gives a stable
        // order.
        foreach (var k in keys) if (Load(k, typeof(T)) is T t) list.Add(t);
        return list.ToArray();
    }
    public static Object[] LoadAll(string folder) => LoadAll<Object>(folder);

    public static void UnloadAsset(Object o) { }
    /// <summary>
    /// The returned operation is already finished, and nothing is unloaded.
    /// </summary>
    public static AsyncOperation UnloadUnusedAssets() { var a = new AsyncOperation(); a.Finish(); return a; }

    private static Object LoadFile(string file, string key, Type type)
    {
        var name = Path.GetFileNameWithoutExtension(key);
        if (file.StartsWith("material:"))
            return type.IsAssignableFrom(typeof(Material)) ? BuiltinMaterials[key]() : null;

        var ext = Path.GetExtension(file).ToLowerInvariant();
        try
        {
            // Asking for Object or AudioClip both pass this check, because either can hold an
            // AudioClip.
            if (ext == ".wav" && type.IsAssignableFrom(typeof(AudioClip)))
            {
                var clip = Wav.Load(file);
                if (clip != null) clip.name = name;
                return clip;
            }
            if (ext == ".png" && type.IsAssignableFrom(typeof(UnityEngine.Texture2D)))
            {
                var img = Image.LoadFromFile(file);
                img.GenerateMipmaps(false);
                return new UnityEngine.Texture2D(ImageTexture.CreateFromImage(img)) { name = name };
            }
            if ((ext == ".txt" || ext == ".json" || ext == ".csv") && type.IsAssignableFrom(typeof(TextAsset)))
                return new TextAsset(File.ReadAllText(file)) { name = name };
        }
        catch (Exception ex) { Debug.LogWarning($"[RESOURCES] could not load {key}: {ex.Message}"); }
        return null;
    }


    // synthesized particle materials keyed by their Resources path
    private static Material Particle(string name, Color tint, bool additive, string texture = "Visual/SpiritWispSoft")
    {
        // The additive flag picks both the shader variant and the DrawKind, so the two always
        // agree.
        var m = new Material(Shader.Find(additive ? "Miririx/DistantParticle (additive)" : "Miririx/DistantParticle")) { name = name };
        m.SetColor("_TintColor", tint); m.SetColor("_Color", tint);
        // This re-enters Load while its lock is held, which works because C# locks are reentrant
        // per thread. If the fallback texture is also missing, mainTexture stays null.
        m.mainTexture = Load<UnityEngine.Texture2D>(texture) ?? Load<UnityEngine.Texture2D>("Visual/SpiritWispSoft");
        m.Kind = additive ? Material.DrawKind.ParticleAdditive : Material.DrawKind.ParticleAlpha;
        return m;
    }
    /// <summary>
    /// The values are factories, so each material is built only when it is first loaded.
    /// </summary>
    private static readonly Dictionary<string, Func<Material>> BuiltinMaterials = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Visual/SpiritWisp"] = () => Particle("SpiritWisp", Color.white, true),
        ["Visual/VillageGlow"] = () => Particle("VillageGlow", new Color(1.0f, 0.55f, 0.25f, 0.5f), true, "Visual/Fire_Puff"),
        ["Visual/VillageSmoke"] = () => Particle("VillageSmoke", new Color(0.45f, 0.43f, 0.42f, 0.55f), false, "Visual/Smoke_Puff"),
        ["Visual/VillageHaze"] = () => Particle("VillageHaze", new Color(1.0f, 0.55f, 0.25f, 0.5f), true),
        ["Visual/BlackSmoke"] = () => Particle("BlackSmoke", new Color(0.2f, 0.19f, 0.18f, 0.7f), false, "Visual/Smoke_Black"),
        ["Visual/StandardShaderKeep"] = () => new Material(Shader.Find("Standard")) { name = "StandardShaderKeep" },
        ["Visual/DistantLand"] = () => new Material(Shader.Find("Miririx/DistantLand")) { name = "DistantLand", Kind = Material.DrawKind.Distant },
    };
}

// a TextAsset resource as found in <GameData>/Resources
public sealed class TextAsset : Object
{
    public string text { get; }
    /// <summary>
    /// A new UTF-8 array is encoded from text on every access.
    /// </summary>
    public byte[] bytes => Encoding.UTF8.GetBytes(text);
    public TextAsset(string t) => text = t;
}

// minimal PCM/float WAV reader
internal static class Wav
{
    public static AudioClip Load(string path)
    {
        var b = File.ReadAllBytes(path);
        // 44 bytes is the size of a canonical PCM header. Only the "RIFF" tag is checked.
        if (b.Length < 44 || b[0] != 'R' || b[1] != 'I' || b[2] != 'F' || b[3] != 'F') throw new InvalidDataException("not RIFF");
        // These defaults apply if no "fmt " chunk comes before the data chunk.
        int pos = 12, fmt = 1, channels = 1, rate = 44100, bits = 16, dataPos = -1, dataLen = 0;
        // Chunk scanning starts at 12, after the RIFF tag, the size and the form type.
        while (pos + 8 <= b.Length)
        {
            var id = Encoding.ASCII.GetString(b, pos, 4);
            var sz = BitConverter.ToInt32(b, pos + 4);
            var body = pos + 8;
            if (id == "fmt ")
            {
                fmt = BitConverter.ToUInt16(b, body);
                channels = BitConverter.ToUInt16(b, body + 2);
                rate = BitConverter.ToInt32(b, body + 4);
                bits = BitConverter.ToUInt16(b, body + 14);
                // For the extensible format, the real format code is read from the first two bytes
                // of the sub-format field.
                if (fmt == 0xFFFE && sz >= 26) fmt = BitConverter.ToUInt16(b, body + 24); // WAVE_FORMAT_EXTENSIBLE
            }
            else if (id == "data") { dataPos = body; dataLen = sz < 0 || body + sz > b.Length ? b.Length - body : sz; break; }
            // Chunks are padded to an even size: a 5-byte chunk means the next one starts 6 bytes
            // after its body.
            pos = body + sz + (sz & 1);
        }
        if (dataPos < 0) throw new InvalidDataException("no data chunk");
        int bytes = bits / 8;
        int n = dataLen / bytes;
        // n counts samples across all channels, trimmed to whole frames: 10 bytes of 16-bit stereo
        // gives 5, then 4.
        n -= n % channels;
        var s = new float[n];
        // 32-bit float samples are copied raw into the array.
        if (fmt == 3 && bits == 32) Buffer.BlockCopy(b, dataPos, s, 0, n * 4);
        else if (fmt == 3 && bits == 64) for (int i = 0; i < n; i++) s[i] = (float)BitConverter.ToDouble(b, dataPos + i * 8);
        else if (bits == 16) for (int i = 0; i < n; i++) s[i] = BitConverter.ToInt16(b, dataPos + i * 2) / 32768f;
        else if (bits == 24) for (int i = 0; i < n; i++) { int o = dataPos + i * 3; int v = b[o] | (b[o + 1] << 8) | (b[o + 2] << 16); if ((v & 0x800000) != 0) v |= unchecked((int)0xFF000000); s[i] = v / 8388608f; }
        else if (bits == 32) for (int i = 0; i < n; i++) s[i] = BitConverter.ToInt32(b, dataPos + i * 4) / 2147483648f;
        else if (bits == 8) for (int i = 0; i < n; i++) s[i] = (b[dataPos + i] - 128) / 128f;
        else throw new InvalidDataException($"unsupported wav: format {fmt}, {bits} bits");
        // The clip is named after the file; LoadFile then overwrites this with the name taken from
        // the key.
        return AudioClip.FromPcm(Path.GetFileNameWithoutExtension(path), s, channels, rate);
    }
}

#endregion
