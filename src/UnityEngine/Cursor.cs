/*
 * Holds cursor lock and visibility as plain values that nothing here acts on.
 */
namespace UnityEngine
{
    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; } = CursorLockMode.None;
        public static bool visible { get; set; } = true;
    }
}
