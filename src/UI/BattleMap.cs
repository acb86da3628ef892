/*
 * Draws a toggleable overhead map of the battle area with immediate-mode GUI. Before the first
 * scene loads, a hidden object that survives scene changes gets this component. The static Toggle
 * flips Shown, and OnGUI redraws every frame while Shown is set and places exist. Each frame it
 * projects world X/Z through a local ToScreen helper into a square panel at the top right, then
 * paints features, dotted lines, tiered place dots with labels, and the player's marker.
 */
using PathwayToMiririx.Accessibility;
using PathwayToMiririx.Game;
using UnityEngine;

namespace PathwayToMiririx.UI
{
    /// <summary>
    /// A screen-space map of the battle area: sighted players see where the places are,
    /// which one is the current target, and where they stand and face.
    /// </summary>
    public sealed class BattleMap : MonoBehaviour
    {
        /// <summary>
        /// Static, so it is shared by every instance and stays set across scene loads.
        /// </summary>
        public static bool Shown { get; private set; }
        private static Texture2D _px;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Bootstrap()
        {
            // HideAndDontSave and DontDestroyOnLoad keep this one object out of the hierarchy and
            // alive through scene loads.
            var go = new GameObject("[BattleMap]") { hideFlags = HideFlags.HideAndDontSave };
            DontDestroyOnLoad(go);
            go.AddComponent<BattleMap>();
        }

        public static void Toggle()
        {
            // With no places, Toggle neither flips the flag nor speaks.
            if (MiririxBattle.Places.Count == 0) return;
            Shown = !Shown;
            Speech.SayMenu(Shown ? "Map shown." : "Map hidden.", true);
        }

        private static Color TierColour(PlaceTier t)
        {
            switch (t)
            {
                case PlaceTier.Castle:    return new Color(0.75f, 0.55f, 0.95f);
                case PlaceTier.Vital:     return new Color(0.95f, 0.40f, 0.30f);
                case PlaceTier.HomesTrade: return new Color(0.90f, 0.80f, 0.40f);
                default:                  return new Color(0.45f, 0.80f, 0.40f);
            }
        }

        private void OnGUI()
        {
            if (!Shown || MiririxBattle.Places.Count == 0) return;
            var player = GameObject.FindGameObjectWithTag("Player");
            if (player == null) return;
            // A single white pixel is created lazily and reused, and GUI.color tints it for every
            // rectangle and dot.
            if (_px == null) { _px = new Texture2D(1, 1); _px.SetPixel(0, 0, Color.white); _px.Apply(); }

            // The UI scale follows the screen height. At 1080 pixels s is 1, at 720 it is clamped
            // from 0.67 up to 0.75, and at 2160 it is 2.
            float s = Mathf.Clamp(Screen.height / 1080f, 0.75f, 2f);
            // At 1920x1080 the square is min(669.6, 864) = 669.6 pixels.
            float size = Mathf.Min(Screen.height * 0.62f, Screen.width * 0.45f);
            float x0 = Screen.width - size - 24f * s, y0 = 70f * s;
            float half = MiririxBattle.MapHalf;
            // A point at the map centre lands in the middle of the panel. A point half units north
            // (+z) lands at y0, the top edge, so north is up. Clamp01 pins anything outside the
            // area to the panel's border.
            Vector2 ToScreen(Vector3 w) => new Vector2(
                x0 + Mathf.Clamp01((w.x - MiririxBattle.MapCentre.x) / (half * 2f) + 0.5f) * size,
                y0 + Mathf.Clamp01(0.5f - (w.z - MiririxBattle.MapCentre.z) / (half * 2f)) * size);
            void Dot(Vector2 p, float r, Color col) { GUI.color = col; GUI.DrawTexture(new Rect(p.x - r, p.y - r, r * 2f, r * 2f), _px); }

            // panel
            GUI.color = new Color(0f, 0f, 0f, 0.7f);
            GUI.DrawTexture(new Rect(x0 - 10f * s, y0 - 44f * s, size + 20f * s, size + 54f * s), _px);
            GUI.color = new Color(0.25f, 0.23f, 0.21f, 0.9f);
            GUI.DrawTexture(new Rect(x0, y0, size, size), _px);
            var head = new GUIStyle(GUI.skin.label)
            { fontSize = Mathf.RoundToInt(20f * s), normal = { textColor = new Color(0.95f, 0.90f, 0.80f) } };
            GUI.color = Color.white;
            GUI.Label(new Rect(x0, y0 - 38f * s, size, 32f * s), $"{MiririxBattle.MapTitle}   (north is up; K hides the map)", head);

            // features
            foreach (var f in MiririxBattle.MapShapes)
            {
                // The Z half-size is negated so that a is the top-left corner (west and north) and
                // b is the bottom-right. Size.y is read as depth along Z.
                var a = ToScreen(f.Centre - new Vector3(f.Size.x, 0f, -f.Size.y) * 0.5f);
                var b = ToScreen(f.Centre + new Vector3(f.Size.x, 0f, -f.Size.y) * 0.5f);
                GUI.color = f.Colour;
                // A 1.5-pixel minimum keeps very small features visible.
                GUI.DrawTexture(new Rect(a.x, a.y, Mathf.Max(1.5f, b.x - a.x), Mathf.Max(1.5f, b.y - a.y)), _px);
            }
            GUI.color = new Color(0.8f, 0.75f, 0.65f, 0.7f);
            foreach (var l in MiririxBattle.MapLines)
            {
                var a = ToScreen(l.A); var b = ToScreen(l.B);
                // Lines are drawn as dots about 3 pixels apart, so a 30-pixel line gets 10 steps
                // and 11 dots. The minimum of 1 avoids dividing by zero when both ends coincide.
                int steps = Mathf.Max(1, Mathf.CeilToInt(Vector2.Distance(a, b) / 3f));
                for (int i = 0; i <= steps; i++)
                {
                    var p = Vector2.Lerp(a, b, i / (float)steps);
                    GUI.DrawTexture(new Rect(p.x - 1, p.y - 1, 2, 2), _px);
                }
            }
            var lab = new GUIStyle(GUI.skin.label)
            { fontSize = Mathf.RoundToInt(13f * s), normal = { textColor = new Color(0.95f, 0.92f, 0.85f) } };
            foreach (var place in MiririxBattle.Places)
            {
                var p = ToScreen(place.Pos);
                // The target's halo is drawn before the tier dot, so it appears as a ring around
                // it.
                if (Guide.Target == place) Dot(p, 9f * s, new Color(1f, 0.82f, 0.20f));
                Dot(p, 5f * s, TierColour(place.Tier));
                GUI.color = Color.white;
                GUI.Label(new Rect(p.x + 7f * s, p.y - 9f * s, 220f * s, 20f * s), place.Name.TrimEnd('.'), lab);
            }

            // the player
            var t = player.transform;
            // Forward is flattened onto the ground plane. Looking straight up or down gives a zero
            // vector, and then all heading dots sit on the player.
            var fwd = t.forward; fwd.y = 0f; fwd.Normalize();
            // Three heading dots at 2.5%, 5% and 7.5% of the half extent ahead show the facing.
            for (int i = 1; i <= 3; i++)
                Dot(ToScreen(t.position + fwd * (half * 0.025f * i)), 2.5f * s, Color.white);
            Dot(ToScreen(t.position), 6f * s, Color.white);
            GUI.color = Color.white;
        }
    }
}
