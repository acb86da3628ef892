/*
 * Counts the player's spirit tools by id in a static dictionary and keeps the indexes of cave
 * caches already taken in a set. Found is the pickup path: it adds the kind's amount, marks the
 * cache, plays a chime, then announces. Describe, Save and Load turn the counts into speech or
 * save lines and back; Load and Reset both clear the counts, but only Reset clears the caches. The
 * Play methods schedule one-shot 3D sounds through One, each on a temporary object that removes
 * itself.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PathwayToMiririx.Game
{
    // The spirit tools the player collects, counted by id.
    public static class SpiritTools
    {
        // (id, found message, amount, singular, plural)
        public static readonly (string id, string found, int amount, string one, string many)[] Kinds =
        {
            ("Nails", "an iron nail", 1, "iron nail", "iron nails"),
            ("Hammer", "a hammer", 1, "hammer", "hammers"),
            ("Bottle", "a bottle and its cork", 1, "bottle and cork", "bottles and corks"),
            ("Thorns", "a bundle of thorny mengkuang leaves", 1, "bundle of thorns", "bundles of thorns"),
            ("Glass", "a pouch of broken glass", 1, "pouch of broken glass", "pouches of broken glass"),
            ("Needles", "a packet of needles", 5, "needle", "needles"),
            ("Toys", "a bag of toys and marbles", 1, "bag of toys", "bags of toys"),
            ("Bamboo", "a stoppered bamboo tube", 1, "bamboo tube", "bamboo tubes"),
            ("Scissors", "a pair of scissors", 1, "pair of scissors", "pairs of scissors"),
            ("Offering", "an offering tray of yellow rice", 1, "offering tray", "offering trays"),
        };

        /// <summary>
        /// Same ids as in Kinds, for callers of Count, Use and Add.
        /// </summary>
        public const string Nails = "Nails", Hammer = "Hammer", Bottle = "Bottle", Thorns = "Thorns", Glass = "Glass",
                     Needles = "Needles", Toys = "Toys", Bamboo = "Bamboo", Scissors = "Scissors", Offering = "Offering";
        /// <summary>
        /// Seconds after the trap starts.
        /// </summary>
        const float UNCORK_AT = 0.30f, SCREAM_AT = 0.40f, CLOSE_AT = 1.35f, GURGLE_AT = 1.50f;

        /// <summary>
        /// Ids never added are absent and read as 0 through Count.
        /// </summary>
        static readonly Dictionary<string, int> _count = new Dictionary<string, int>();
        /// <summary>
        /// Cache indexes passed to Found; Load does not touch them.
        /// </summary>
        public static readonly HashSet<int> TakenInCave = new HashSet<int>();

        public static int Count(string id) => _count.TryGetValue(id, out int n) ? n : 0;
        /// <summary>
        /// Sum over every id held.
        /// </summary>
        public static int Total { get { int t = 0; foreach (int n in _count.Values) t += n; return t; } }

        /// <summary>
        /// Creates the entry on first use.
        /// </summary>
        public static void Add(string id, int n) => _count[id] = Count(id) + n;

        /// <summary>
        /// Consumes one; with none held it returns false and the count stays as it was.
        /// </summary>
        public static bool Use(string id)
        {
            if (Count(id) <= 0) return false;
            _count[id] = Count(id) - 1;
            return true;
        }

        public static void Found(string id, int cache)
        {
            // Ids missing from Kinds add 1, through Find's fallback.
            var (_, _, amount, _, _) = Find(id);
            Add(id, amount);
            TakenInCave.Add(cache);
            Debug.Log($"[SPIRITTOOLS] found {id} (+{amount}) at cache {cache}; now {Count(id)}");
            // The chime is optional; it plays at the main camera only when both it and the clip
            // exist.
            AudioClip chime = Resources.Load<AudioClip>("Audio/SFX/Cave/Pickup_" + id);
            if (chime != null && Camera.main != null) AudioSource.PlayClipAtPoint(chime, Camera.main.transform.position);
            // Called after the chime starts so the announcement follows it.
            Inventory.AnnounceSpiritTool(id); // announce after the chime
        }

        /// <summary>
        /// Walks Kinds in table order, so wording order is fixed and ids not in Kinds are left out:
        /// 5 needles and 1 hammer read "Spirit tools: 1 hammer, 5 needles."
        /// </summary>
        public static string Describe()
        {
            var parts = new List<string>();
            foreach (var k in Kinds)
            {
                int n = Count(k.id);
                if (n > 0) parts.Add($"{n} {(n == 1 ? k.one : k.many)}");
            }
            return parts.Count == 0 ? "No spirit tools." : "Spirit tools: " + string.Join(", ", parts) + ".";
        }

        /// <summary>
        /// Unknown ids come back with amount 1 and the id itself as every text.
        /// </summary>
        static (string id, string found, int amount, string one, string many) Find(string id)
        {
            foreach (var k in Kinds) if (k.id == id) return k;
            return (id, id, 1, id, id);
        }

        // The little bottle trap: a grunt at the spirit, then uncork, scream, close and gurgle
        // at the bottle in front of the player.
        public static void PlayBottleTrap(Transform player, Vector3 spirit, float voicePitch = 1f, bool big = false, bool reverb = false, float bottlePitch = 1f)
        {
            if (player == null) return;
            // The bottle sits 1.1 m up and 0.5 m ahead of the player.
            Vector3 mouth = player.position + Vector3.up * 1.1f + player.forward * 0.5f; // the bottle is in front of the player
            string bottle = big ? "BigBottle_" : "Bottle_";
            // Grunt at 0 s at the spirit, then uncork at 0.30, scream 0.40, close 1.35, gurgle
            // 1.50 s. The grunt and scream take voicePitch and the bottle sounds take bottlePitch;
            // big swaps in the BigBottle_ clips.
            One("Bottle_Grunt", spirit + Vector3.up * 0.8f, 0.9f, 0f, voicePitch, reverb); // it wants to bite you
            One(bottle + "Uncork", mouth, 0.9f, UNCORK_AT, bottlePitch, reverb);
            One("Bottle_Scream", mouth, 0.6f, SCREAM_AT, voicePitch, reverb);
            One(bottle + "Close", mouth, 1.0f, CLOSE_AT, bottlePitch, reverb);
            One(bottle + "Gurgle", mouth, 0.6f, GURGLE_AT, bottlePitch, reverb);
        }

        // The hantu raya's trap: the big bottle, with whooshes, its own scream and a drum.
        public static void PlayRayaTrap(Transform player, Vector3 spirit, float voicePitch, float bottlePitch)
        {
            if (player == null) return;
            Vector3 mouth = player.position + Vector3.up * 1.1f + player.forward * 0.5f;
            // Always with reverb and longer than the small trap: whooshes at 0 and 1 s, drum at
            // 3.99, close 4.30, gurgle 4.50 s.
            One("Bottle_Grunt", spirit + Vector3.up * 0.8f, 1.0f, 0f, voicePitch, true); // heard winding up
            One("HantuRaya_Whoosh1", mouth, 0.9f, 0f, 1f, true); // the jar wind-up with it
            One("BigBottle_Uncork", mouth, 1.0f, UNCORK_AT, bottlePitch, true);
            One("HantuRaya_Scream", mouth, 1.0f, SCREAM_AT, 1f, true);
            One("HantuRaya_Whoosh2", mouth, 0.8f, 1f, 1f, true);
            One("HantuRaya_Drum", mouth, 1.0f, 3.99f, 1f, true);
            One("BigBottle_Close", mouth, 1.0f, 4.30f, bottlePitch, true);
            One("BigBottle_Gurgle", mouth, 0.7f, 4.50f, bottlePitch, true);
        }

        // the vapour going in
        public static void PlayVapour(Vector3 at, float delay = 0.35f) => One("Bottle_Gurgle", at + Vector3.up * 1.2f, 0.7f, delay, 1f, reverb: true);

        /// <summary>
        /// Clips load from Resources under Audio/SFX/Spirits; a missing one logs a warning and
        /// nothing plays.
        /// </summary>
        static void One(string name, Vector3 at, float volume, float delay, float pitch = 1f, bool reverb = false)
        {
            AudioClip clip = Resources.Load<AudioClip>("Audio/SFX/Spirits/" + name);
            if (clip == null) { Debug.LogWarning("[SPIRITTOOLS] missing " + name); return; }
            if (reverb) clip = PathwayToMiririx.Audio.ClipReverb.With(clip, 0.30f, 1.4f);
            var obj = new GameObject(name) { transform = { position = at } };
            var a = obj.AddComponent<AudioSource>();
            a.clip = clip;
            a.playOnAwake = false;
            // Fully 3D, logarithmic falloff between 1.5 and 15 m, with no Doppler shift.
            a.spatialBlend = 1f;
            a.pitch = pitch;
            a.rolloffMode = AudioRolloffMode.Logarithmic;
            a.minDistance = 1.50f;
            a.maxDistance = 15f;
            a.dopplerLevel = 0f;
            a.spatialize = true;
            a.spatializePostEffects = false;
            // Routes the source to the SFX bus with the given volume as its baseline.
            var bound = obj.AddComponent<PathwayToMiririx.Audio.BoundAudioSource>();
            bound.Bus = "SFX";
            bound.SetBaseline(volume);
            a.volume = volume;
            PathwayToMiririx.Audio.SpatialSource.Ensure(a);
            if (delay > 0f) a.PlayDelayed(delay);
            else a.Play();
            // Lifetime covers delay, the clip stretched by pitch (kept at least 0.1) and 0.5 s
            // more: a 2 s clip at pitch 0.5 delayed 0.3 s lives 4.8 s.
            Object.Destroy(obj, delay + clip.length / Mathf.Max(0.1f, pitch) + 0.5f);
        }

        public static void Reset()
        {
            _count.Clear();
            TakenInCave.Clear();
        }

        /// <summary>
        /// One "id=count" line per positive count; zero counts are not written.
        /// </summary>
        public static string[] Save()
        {
            var lines = new List<string>();
            foreach (var kv in _count) if (kv.Value > 0) lines.Add($"{kv.Key}={kv.Value}");
            return lines.ToArray();
        }

        /// <summary>
        /// Clears before reading, so a null array leaves no tools.
        /// </summary>
        public static void Load(string[] saved)
        {
            _count.Clear();
            if (saved == null) return;
            foreach (string l in saved)
            {
                int i = l.IndexOf('=');
                // Lines with no '=' after at least one character or with a non-integer value are
                // skipped; "Needles=5" gives 5 needles.
                if (i > 0 && int.TryParse(l.Substring(i + 1), out int n)) _count[l.Substring(0, i)] = n;
            }
        }
    }
}
