using UnityEngine;

namespace PathwayToMiririx.Scenes {
    /// <summary>
    /// Clothing sets for the city's people: a Baju Melayu for men, a baju kurung for women,
    /// with a songkok or a selendang, and tints for garments and skin.
    /// </summary>
    public static class ZorcanDress {
        const string O = "Characters/Outfits/", H = "Characters/Hair/";
        static readonly string[] Baju = { "Male_BajuMelayu", "Male_BajuMelayu_Maroon", "Male_BajuMelayu_Hijau", "Male_BajuMelayu_Biru" };
        static readonly string[] Kurung = { "Female_BajuKurung", "Female_BajuKurung_Hijau", "Female_BajuKurung_Ungu", "Female_BajuKurung_Kunyit" };
        static readonly string[] Selendang = { "Female_Selendang_Kuning", "Female_Selendang", "Female_Selendang_Biru" };

        /// <summary>A civilian man: a Baju Melayu in one of the four colours, and either a songkok
        /// with buzzed hair or the given hair.</summary>
        public static string[] Man(int colour, bool songkok, string hair = "Hair_SimpleParted") {
            // colour must not be negative; it wraps over the four colours. With a songkok, buzzed
            // hair replaces the given hair.
            if (!songkok) return new[] { O + Baju[colour % Baju.Length] + ".glb", H + hair + ".gltf" };
            return new[] { O + Baju[colour % Baju.Length] + ".glb", O + "Male_Songkok.glb", H + "Hair_Buzzed.gltf" };
        }

        /// <summary>
        /// The wayfarer: a muddy Baju Melayu and songkok, with buzzed hair.
        /// </summary>
        public static string[] Wayfarer()
            => new[] { O + "Male_BajuMelayu_Berlumpur.glb", O + "Male_Songkok_Berlumpur.glb", H + "Hair_Buzzed.gltf" };

        /// <summary>
        /// Muddy feet, and the hands tinted to match.
        /// </summary>
        public static void MuddyFeet(AnimatedModel m) {
            // The feet get the darker mud colour, the hands a lighter one.
            m.Tint("Melayu_Feet", new Color(0.50f, 0.38f, 0.27f));
            m.Tint("Melayu_Hands", new Color(0.82f, 0.72f, 0.60f));
        }

        /// <summary>A civilian woman: a baju kurung, and either a selendang (when it is not
        /// negative) with buzzed hair or the given hair.</summary>
        public static string[] Woman(int colour, int selendang, string hair = "Hair_Long") {
            // A negative selendang means none. Other values wrap over the three, e.g. 4 gives
            // Female_Selendang.
            if (selendang < 0) return new[] { O + Kurung[colour % Kurung.Length] + ".glb", H + hair + ".gltf" };
            return new[] { O + Kurung[colour % Kurung.Length] + ".glb", O + Selendang[selendang % Selendang.Length] + ".glb", H + "Hair_Buzzed.gltf" };
        }

        /// <summary>Every garment of an assembled dress in a colour; the skin is left alone.</summary>
        public static void Tint(AnimatedModel m, Color c) {
            // Hands and feet are not in this list; TintSkin covers them.
            foreach (var n in new[] { "Baju_", "Melayu_Sampin", "Songkok", "Selendang" }) m.Tint(n, c);
        }

        /// <summary>The hands and feet in a skin colour.</summary>
        public static void TintSkin(AnimatedModel m, Color c) {
            foreach (var n in new[] { "Melayu_Hands", "Melayu_Feet", "Kurung_Hands", "Kurung_Feet" }) m.Tint(n, c);
        }
    }
}
