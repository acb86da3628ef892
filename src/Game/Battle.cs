/*
 * Holds the battle's shared static state: the current zone, the places in it and the shapes and
 * lines of its map. It also turns that state into spoken distance and direction lines. Begin
 * starts the battle at the castle. MarchTo records the zone left behind, announces the march and
 * fades to the target zone's scene. EnterZone clears the place and map lists and stops the guide,
 * so places and shapes added after it belong to the new zone. Guide is a single object, created
 * the first time it is needed, that pulses a spatial sound at its Target until the player reaches
 * it. PlaceSound builds spatial sources, mixed on a named bus, that either loop or fire one-shots
 * at random gaps.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using PathwayToMiririx.Accessibility;
using PathwayToMiririx.Scenes;

namespace PathwayToMiririx.Game
{
    /// <summary>
    /// A named point the guide can lead to. AddPlace flattens Pos to y = 0, so FlatDistance and the
    /// guide's sound height work from ground level.
    /// </summary>
    public sealed class BattlePlace
    {
        public string Name;
        public string Kind;
        public PlaceTier Tier;
        public Vector3 Pos;
        /// <summary>
        /// Guide.Update counts the player as arrived when the horizontal distance is at or below
        /// this value. AddPlace defaults it to 4.
        /// </summary>
        public float Reach;
    }

    /// <summary>
    /// The battle: the zone being fought in, its places and map shapes, marching between the zone scenes,
    /// and plain spoken lines for distance and direction.
    /// </summary>
    public static class MiririxBattle
    {
        /// <summary>
        /// Begin sets InBattle, and MarchTo checks it. Nothing in this class clears it.
        /// </summary>
        public static bool InBattle, FinaleActive;
        public static BattleZone Zone = BattleZone.Castle;
        /// <summary>
        /// The zone left by the last MarchTo. Begin resets it to null.
        /// </summary>
        public static BattleZone? From;

        public static readonly List<BattlePlace> Places = new List<BattlePlace>();
        public static string MapTitle = "";
        public static float MapHalf = 100f;
        public static readonly List<(Vector3 Centre, Vector2 Size, Color Colour)> MapShapes = new List<(Vector3, Vector2, Color)>();   // x/z
        public static readonly List<(Vector3 A, Vector3 B)> MapLines = new List<(Vector3, Vector3)>();
        public static Vector3 MapCentre;
        public static readonly Color MapBuilding = new Color(0.55f, 0.52f, 0.50f, 0.85f), MapWater = new Color(0.25f, 0.40f, 0.55f, 0.9f);
        public static readonly Color MapGround = new Color(0.42f, 0.36f, 0.26f, 0.8f);
        public static readonly BattleZone[] AllZones = { BattleZone.Castle, BattleZone.City, BattleZone.EastVillage, BattleZone.WestVillage, BattleZone.Harbour };

        /// <summary>
        /// Keeps only the footprint of the size: x becomes the width and z becomes the depth, and
        /// the height is dropped.
        /// </summary>
        public static void MapShape(Vector3 centre, Vector3 size, Color colour)
        {
            MapShapes.Add((centre, new Vector2(size.x, size.z), colour));
        }

        /// <summary>
        /// Both villages share one scene: the default branch covers EastVillage, WestVillage and
        /// any other value.
        /// </summary>
        public static string SceneOf(BattleZone z)
        {
            switch (z)
            {
                case BattleZone.Castle: return "BattleCastle";
                case BattleZone.City: return "MiririxCity";
                case BattleZone.Harbour: return "BattleHarbour";
                default: return "BattleVillage";
            }
        }
        /// <summary>
        /// The default branch gives the west village's wording to WestVillage and to any unlisted
        /// value.
        /// </summary>
        public static string MarchLabel(BattleZone z)
        {
            switch (z)
            {
                case BattleZone.Castle: return "March to the castle.";
                case BattleZone.City: return "March to the city.";
                case BattleZone.EastVillage: return "March to the east village.";
                case BattleZone.Harbour: return "March to the harbour.";
                default: return "March to the west village.";
            }
        }
        static string MarchLine(BattleZone z)
        {
            switch (z)
            {
                case BattleZone.Castle: return "You march to the castle with your army.";
                case BattleZone.City: return "You march to the city with your army.";
                case BattleZone.EastVillage: return "You march to the east village with your army.";
                case BattleZone.Harbour: return "You march to the harbour with your army.";
                default: return "You march to the west village with your army.";
            }
        }

        /// <summary>
        /// Resets Zone and From even when a battle is already running. It does not load a scene or
        /// clear Places.
        /// </summary>
        public static void Begin()
        {
            InBattle = true; Zone = BattleZone.Castle; From = null;
            BattleWar.Begin();
            Debug.Log("[BATTLE] the battle for Miririx begins at the castle");
        }

        public static void EnterZone(BattleZone zone, string mapTitle, Vector3 centre, float half)
        {
            // The guide is stopped because its Target belongs to the old zone. Stopping it
            // silently means the zone change does not also say "Guide stopped."
            Zone = zone; Places.Clear(); MapShapes.Clear(); MapLines.Clear(); Guide.Stop(silent: true);
            MapTitle = mapTitle; MapCentre = centre; MapHalf = half;
        }

        public static BattlePlace AddPlace(string name, string kind, PlaceTier tier, Vector3 pos, float reach = 4f)
        {
            var p = new BattlePlace { Name = name, Kind = kind, Tier = tier, Pos = new Vector3(pos.x, 0f, pos.z), Reach = reach };
            Places.Add(p); return p;
        }

        public static void MarchTo(BattleZone z)
        {
            // Ignored outside a battle, when already in the requested zone, or while a fade is
            // running, so a repeated request cannot start a second march. For example, marching
            // from Castle to City sets From to Castle and Zone to City before the scene loads.
            if (!InBattle || z == Zone || SceneFader.Busy) return;
            From = Zone; Zone = z;
            Debug.Log("[BATTLE] marching from " + From + " to " + z);
            Speech.SayUrgent(MarchLine(z));
            SceneFader.FadeToScene(SceneOf(z), null, 2.5f);
        }

        // ---- "where am I? where do I go?" - plain strings, screen-reader words ---------------------
        public static string DistanceLine(float metres)
        {
            // Anything under 8 m is "Close by." Otherwise the distance is rounded to the nearest
            // ten and clamped to 10–700. For example, 9 m gives 10, 234 m gives 230, and 5000 m
            // gives 700.
            if (metres < 8f) return "Close by.";
            int m = Mathf.Clamp(Mathf.RoundToInt(metres / 10f) * 10, 10, 700);
            return "About " + m + " metres.";
        }
        public static string DirectionLine(Transform from, Vector3 to)
        {
            // Both vectors are flattened so that height and head pitch do not affect the bearing.
            // If the player stands on the target or looks straight up or down, the result falls
            // back to "Straight ahead."
            var dir = to - from.position; dir.y = 0f;
            var fwd = from.forward; fwd.y = 0f;
            if (dir.sqrMagnitude < 0.0001f || fwd.sqrMagnitude < 0.0001f) return "Straight ahead.";
            // SignedAngle around up is positive to the right and lies between −180 and 180, so
            // step runs from −4 to 4. For example, 100° gives 2.2, which rounds to "To your
            // right," and −30° gives "Ahead, to your left." At 160° the value 3.6 rounds to 4, and
            // ±4 fall to "Behind you."
            int step = Mathf.RoundToInt(Vector3.SignedAngle(fwd, dir, Vector3.up) / 45f);
            switch (step)
            {
                case 0: return "Straight ahead.";
                case 1: return "Ahead, to your right.";
                case 2: return "To your right.";
                case 3: return "Behind you, to your right.";
                case -1: return "Ahead, to your left.";
                case -2: return "To your left.";
                case -3: return "Behind you, to your left.";
                default: return "Behind you.";
            }
        }
        /// <summary>
        /// Ignores height. The Vector3 arguments are struct copies, so the caller's vectors are
        /// unchanged.
        /// </summary>
        public static float FlatDistance(Vector3 a, Vector3 b) { a.y = 0; b.y = 0; return Vector3.Distance(a, b); }

        /// <summary>
        /// Keeps the name, distance and direction as separate strings. Guide.Go speaks them as
        /// parts, and WhereText joins them with spaces.
        /// </summary>
        public static string[] WhereParts(Transform from, BattlePlace p) =>
            new[] { p.Name, DistanceLine(FlatDistance(from.position, p.Pos)), DirectionLine(from, p.Pos) };

        public static string WhereText(Transform from, BattlePlace p)
        {
            var l = WhereParts(from, p);
            return l[0] + " " + l[1] + " " + l[2];
        }
    }

    /// <summary>
    /// The guide sound: a spatial pulse at the chosen place that repeats faster as the player nears it
    /// and stops on arrival.
    /// </summary>
    public sealed class Guide : MonoBehaviour
    {
        /// <summary>
        /// Created lazily by Go and cleared in OnDestroy. Target is static, so Stop works even when
        /// no instance exists.
        /// </summary>
        static Guide _instance;
        public static BattlePlace Target { get; private set; }
        AudioSource _src;
        AudioClip _clip;
        /// <summary>
        /// The Time.time before which no pulse plays.
        /// </summary>
        float _next;

        public static void Go(BattlePlace p)
        {
            // A null place is ignored and does not stop a guide that is already running.
            if (p == null) return;
            if (_instance == null)
            {
                var go = new GameObject("[Guide]");
                _instance = go.AddComponent<Guide>();
                _instance.Setup();
            }
            Target = p;
            // The first pulse comes no sooner than 2.5 s after the call.
            _instance._next = Time.time + 2.5f;
            // the player is looked up only to say the bearing, never stored
            var player = GameObject.FindGameObjectWithTag("Player");
            var parts = new List<string>();
            // With no Player-tagged object, only the "guide sound is on" line is spoken.
            if (player != null) parts.AddRange(MiririxBattle.WhereParts(player.transform, p));
            parts.Add("The guide sound is on.");
            Speech.SayUrgentParts(parts.ToArray());
            Debug.Log("[GUIDE] to " + p.Name);
        }
        public static void Stop(bool silent = false)
        {
            // Does nothing when no target is set, so "Guide stopped." is never spoken for a guide
            // that is not running.
            if (Target == null) return;
            Target = null;
            if (!silent) Speech.SayUrgent("Guide stopped.");
        }

        void Setup()
        {
            // If the clip fails to load, Update never pulses but still detects arrival.
            _clip = Resources.Load<AudioClip>("Audio/UI/Guide_Pulse");
            _src = gameObject.AddComponent<AudioSource>();
            // The pulse keeps full volume out to 25 m and then fades logarithmically.
            _src.spatialBlend = 1f; _src.rolloffMode = AudioRolloffMode.Logarithmic; _src.minDistance = 25f; _src.maxDistance = 1000f;
            _src.playOnAwake = false;
            _src.spatialize = true; _src.spatializePostEffects = false; _src.dopplerLevel = 0f;
            PathwayToMiririx.Audio.SpatialSource.Ensure(_src);
            var bind = gameObject.AddComponent<PathwayToMiririx.Audio.BoundAudioSource>();
            bind.Bus = "SFX"; bind.SetBaseline(0.7f);
        }
        /// <summary>
        /// Only the live instance clears the shared state, so destroying any other Guide object
        /// leaves Target alone.
        /// </summary>
        void OnDestroy() { if (_instance == this) { _instance = null; Target = null; } }

        void Update()
        {
            if (Target == null) return;
            var player = GameObject.FindGameObjectWithTag("Player");
            if (player == null) return;
            float d = MiririxBattle.FlatDistance(player.transform.position, Target.Pos);
            // On arrival the target is cleared before anything is spoken, so the next frame
            // returns early and the arrival is announced once.
            if (d <= Target.Reach)
            {
                string arrived = Target.Name;
                Target = null;
                Speech.SayUrgentParts(new[] { arrived, "You have arrived." });
                Debug.Log("[GUIDE] arrived at " + arrived);
                return;
            }
            // Target.Pos has y = 0, so the sound sits 2 m above the ground.
            transform.position = Target.Pos + Vector3.up * 2f;
            if (Time.time < _next || _clip == null) return;
            _src.PlayOneShot(_clip);
            // The gap is the distance divided by 45, clamped to 0.5–1.8 s. For example, 20 m gives
            // 0.5 s, 45 m gives 1 s, and 100 m gives 1.8 s, so the pulses speed up as the player
            // closes in.
            _next = Time.time + Mathf.Clamp(d / 45f, 0.5f, 1.8f);
        }
    }

    /// <summary>
    /// Placed spatial sounds for the battle zones: steady loops, and sparse one-shots repeated with random gaps.
    /// </summary>
    public static class PlaceSound
    {
        public static AudioSource Loop(Transform parent, string name, AudioClip clip, Vector3 at, float vol, float min, float max, string bus)
        {
            // Returns null when the clip is missing, so callers get no source.
            if (clip == null) { Debug.LogWarning("[BATTLE] no sound for " + name); return null; }
            var src = Make(parent, name, at, min, max, bus, vol);
            src.clip = clip; src.loop = true; src.Play();
            // Starting at a random point within the first 90% of the clip keeps loops that start
            // together from playing in step.
            src.time = Random.Range(0f, clip.length * 0.9f);
            return src;
        }

        // A sound that repeats every now and then with a random gap
        public static void Sparse(MonoBehaviour host, Transform parent, string name, AudioClip clip,
                                  Vector3 at, float vol, float min, float max, string bus, float gapMin, float gapMax)
        {
            if (clip == null) { Debug.LogWarning("[BATTLE] no sound for " + name); return; }
            var src = Make(parent, name, at, min, max, bus, vol);
            host.StartCoroutine(Every(src, clip, gapMin, gapMax));
        }
        static IEnumerator Every(AudioSource src, AudioClip clip, float gapMin, float gapMax)
        {
            // The first play waits a random time between 0.5 s and gapMax.
            yield return new WaitForSeconds(Random.Range(0.5f, gapMax));
            // The loop ends once the source's object is destroyed.
            while (src != null)
            {
                src.PlayOneShot(clip);
                // Each wait covers the clip's length plus a random gap, so one-shots from one
                // source never overlap.
                yield return new WaitForSeconds(clip.length + Random.Range(gapMin, gapMax));
            }
        }

        public static AudioSource Make(Transform parent, string name, Vector3 at, float min, float max, string bus, float vol)
        {
            var go = new GameObject(name);
            // The parent is set before the position, so at is a world position whatever the
            // parent's transform is.
            go.transform.SetParent(parent, false);
            go.transform.position = at;
            var s = go.AddComponent<AudioSource>();
            s.spatialBlend = 1f; s.rolloffMode = AudioRolloffMode.Logarithmic; s.minDistance = min; s.maxDistance = max;
            s.playOnAwake = false;
            s.spatialize = true; s.spatializePostEffects = false; s.dopplerLevel = 0f;
            PathwayToMiririx.Audio.SpatialSource.Ensure(s);
            var b = go.AddComponent<PathwayToMiririx.Audio.BoundAudioSource>();
            b.Bus = bus; b.SetBaseline(vol);
            return s;
        }
    }
}
