/*
 * A colour value type made of four floats, with white, black and gray presets, a clamped linear
 * blend and component-wise multiplication.
 */
namespace UnityEngine
{
    // ==================== Color =====================================================================
    // Linear RGBA floats, normally 0..1.
    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        /// <summary>
        /// Alpha defaults to 1, so a three-channel colour is opaque.
        /// </summary>
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }

        public static Color white => new(1f, 1f, 1f, 1f);
        public static Color black => new(0f, 0f, 0f, 1f);
        public static Color gray => new(0.5f, 0.5f, 0.5f, 1f);

        /// <summary>
        /// Clamping t keeps the result between x and y. Blending black to white at 0.5 gives (0.5,
        /// 0.5, 0.5, 1).
        /// </summary>
        public static Color Lerp(Color x, Color y, float t)
        {
            t = Mathf.Clamp01(t);
            return new(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t);
        }

        public static Color operator *(Color x, Color y) => new(x.r * y.r, x.g * y.g, x.b * y.b, x.a * y.a);
        /// <summary>
        /// Alpha is scaled along with the colour, so white times 0.5 is half transparent.
        /// </summary>
        public static Color operator *(Color x, float d) => new(x.r * d, x.g * d, x.b * d, x.a * d);
    }
}
