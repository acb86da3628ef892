namespace UnityEngine
{
    // Texture sharing between .gltf models. No plan is ever made: models are loaded whole,
    // each with its own pictures (the callers then use AppendFromFile).
    internal static class SharedPictures
    {
        internal static object Plan(string gltfPath, out byte[] bytes)
        {
            bytes = null;
            return null;
        }

        internal static void Apply(Godot.GltfState state, object plan) { }
    }
}
