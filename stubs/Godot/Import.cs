// Stand-in for the Godot engine (GodotSharp): model import. The stand-in reads no model format: a missing file
// gives FileNotFound as in Godot, a present one Unavailable, and no scene comes back, so the game counts the
// model as missing.
using System.IO;

namespace Godot
{
public class GltfState : Resource { }

public class FbxState : GltfState { }

public class GltfDocument : Resource
{
    public Error AppendFromFile(string path, GltfState state, uint flags = 0, string basePath = "") =>
        File.Exists(path) ? Error.Unavailable : Error.FileNotFound;

    public Error AppendFromBuffer(byte[] bytes, string basePath, GltfState state, uint flags = 0) => Error.Unavailable;

    /// <summary>The scene of what was appended: nothing, so null.</summary>
    public Node GenerateScene(GltfState state, float bakeFps = 30f, bool trimming = false, bool removeImmutableTracks = true) => null;
}

public class FbxDocument : GltfDocument { }
}
