/*
 * Everything the quake needs runs through this one component, in a fixed order. Prepare creates it
 * under the forest and lays out the doomed objects with a seeded generator, so the same seed gives
 * the same layout. The caller then runs Disaster, which builds a timed list of effect coroutines
 * and fires them as time passes. Cutaway may run alongside it to drive two inset cameras. Update
 * turns the eased shake level into CameraKeeper.Shake, and Calm lets that level fall to zero. The
 * effects share _centre, _kind, _rng and the hut list, and each one destroys or fades its own
 * objects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using PathwayToMiririx.Accessibility;
using PathwayToMiririx.Audio;
using PathwayToMiririx.Scenes;
using UnityEngine;

namespace PathwayToMiririx.Game
{
    /// <summary>
    /// The quake that breaks the ground round a village once a missing friend has been found.
    /// Trees, moss rocks and grass knolls are laid out ahead of time on two rings round the
    /// village. None stands on the lane back toward the start, and the huts are kept clear.
    /// During the quake, cracks spread through the earth and trees creak and topple. Rocks
    /// shatter into flying fragments, and knolls slump with rolling stones and dust.
    /// Rain turns the dust to mud and adds water sprays, steam and a rain layer. Winter lays
    /// ice that breaks, adds snow puffs and a winter layer. In both, the cracks glow like lava.
    ///
    /// <c>Disaster</c> runs until its time is up or the caller says stop; <c>Calm</c> lets
    /// the shake die away. Up to twice per quake, when the player is free to move, the jolt
    /// may knock him down with a spoken cue. <c>Cutaway</c> shows the quake through a camera
    /// inset, first wide and then close. A fight or dying holds it off.
    /// </summary>
    public sealed class VillageQuake : MonoBehaviour
    {
        /// <summary>
        /// Clip path prefixes. Callers append a number, so Random.Range(1, 4) picks file 1, 2 or 3,
        /// and Random.Range(1, 3) picks 1 or 2.
        /// </summary>
        private const string CRACK = "Audio/SFX/Village/Quake_Crack_";
        private const string SHATTER = "Audio/SFX/Village/Quake_Shatter_";
        private const string TREE = "Audio/SFX/Village/Quake_Tree_Fall_";
        private const string SLIDE = "Audio/SFX/Village/Quake_Landslide_";
        /// <summary>
        /// A falling tree spends TREE_CREAK wobbling, TREE_DROP tipping and then 0.35 s bouncing,
        /// about 4.05 s in all.
        /// </summary>
        private const float TREE_CREAK = 1.6f;   // creak before the snap, seconds
        private const float TREE_DROP = 2.1f;    // the toppling itself
        private const string SPLASH = "Audio/SFX/Village/Quake_Splash_";
        private const string ICE = "Audio/SFX/Village/Quake_Ice_Break_";
        private const string LAVA = "Audio/SFX/Village/Quake_Lava_";
        private const string RAIN_LAYER = "Audio/SFX/Village/Quake_Rain_Layer";
        private const string WINTER_LAYER = "Audio/SFX/Village/Quake_Winter_Layer";

        /// <summary>
        /// Copied from ForestWeather.Now at the start of each Disaster. Every effect reads it to
        /// choose mud, snow, sprays, steam, ice or lava.
        /// </summary>
        private ForestWeather.Kind _kind;
        /// <summary>
        /// Built on first use by LavaMat and IceMat, then shared by every crack piece and ice slab
        /// of this quake.
        /// </summary>
        private Material _lavaMat, _iceMat;
        /// <summary>
        /// Ten crack directions in radians, drawn anew by each Disaster. Outer crack n uses entry n
        /// % 10, and LayIce puts slab i on entry i, so in winter each outer crack runs through its
        /// own slab.
        /// </summary>
        private readonly float[] _crackYaw = new float[10];
        /// <summary>
        /// Slot i holds the slab LayIce laid for outer crack i. BreakIce empties the slot before it
        /// destroys the slab, so each slab breaks only once.
        /// </summary>
        private readonly Transform[] _ice = new Transform[10];   // winter only
        private float _wideSwing;   // which side the wide camera began on
        private float _wideHeight;  // how high the wide camera sits
        /// <summary>
        /// Disaster resets this to 0, so the close camera sits on the line from the village toward
        /// the start.
        /// </summary>
        private float _closeSide;   // the close camera's own angle
        private float _closeHeight; // and its height
        /// <summary>
        /// Filled once by Place. Each Disaster shuffles the lists and gives events only to the
        /// first few entries.
        /// </summary>
        private readonly List<Doomed> _trees = new List<Doomed>(), _rocks = new List<Doomed>(), _knolls = new List<Doomed>();
        /// <summary>
        /// Hut centres and their keep-clear radius (4.2). Clear tests points against these.
        /// </summary>
        private readonly List<(Vector3 p, float r)> _huts = new List<(Vector3, float)>();
        /// <summary>
        /// Inner and outer radius, from the village centre, of the ring on which Place lays
        /// objects.
        /// </summary>
        private const float RING_IN = 15f, RING_OUT = 22f;
        private const float SHAKE_NEAR = 0.11f;   // at the village itself
        /// <summary>
        /// Multiplies every sound's volume in Play. It stays 1 until Disaster raises it from 0.3
        /// toward 1 over the quake.
        /// </summary>
        private float _intensity = 1f;
        private Vector3 _centre;
        /// <summary>
        /// Yaw in degrees of the direction from the village toward the world origin, which is the
        /// lane that stays empty.
        /// </summary>
        private float _laneYaw;
        /// <summary>
        /// Seeded with the village seed in Place, so the layout repeats for the same seed. Disaster
        /// reseeds it randomly, so timings and effects differ on each run.
        /// </summary>
        private System.Random _rng;
        private Transform _player;
        /// <summary>
        /// _shakeTo is the target and _shake the eased current level. Update moves _shake toward
        /// the target each frame.
        /// </summary>
        private float _shake, _shakeTo;
        private const float BUILD = 0.6f;
        private static readonly Color Mud = new Color(0.30f, 0.24f, 0.17f), Spray = new Color(0.78f, 0.86f, 0.95f);
        private static readonly Color Snow = new Color(0.93f, 0.95f, 1f), Steam = new Color(0.9f, 0.9f, 0.92f);
        private static readonly Color IceBlue = new Color(0.72f, 0.86f, 0.97f, 0.8f);
        private static readonly Color CrackColour = new Color(0.05f, 0.04f, 0.035f);
        private static Material _dustMat;
        /// <summary>
        /// Pivot is set to null once the object is destroyed, and later effects on it then return
        /// at once. Away is the fall or slump direction. Scale is the model scale for trees and
        /// rocks but the world height for knolls.
        /// </summary>
        private sealed class Doomed { public Transform Pivot; public Vector3 At, Away; public float Scale; }
        private const float STUMBLE_MAX = 3f;

        private static readonly Color Dust = new Color(0.66f, 0.58f, 0.46f);
        /// <summary>
        /// When the "-quaketop" argument is present, the wide camera covers the whole quake and
        /// looks down on the newest outer crack.
        /// </summary>
        private static readonly bool TopDown = Array.IndexOf(Environment.GetCommandLineArgs(), "-quaketop") >= 0;
        /// <summary>
        /// The rectangle each camera gets in Show. Its x of 0.28 and width of 0.44 span 0.28 to
        /// 0.72, centred across.
        /// </summary>
        private static readonly Rect Window = new Rect(0.28f, 0.015f, 0.44f, 0.44f);

        /// <summary>
        /// Uniform value in [a, b) from _rng, so all layout and effect randomness follows that
        /// generator's seed.
        /// </summary>
        private float R(float a, float b) => a + (float)_rng.NextDouble() * (b - a);

        /// <summary>
        /// Must run before Disaster or Cutaway, because both rely on _centre and the placed lists
        /// that Place fills.
        /// </summary>
        public static VillageQuake Prepare(Transform forest, Transform village, int seed)
        {
            GameObject go = new GameObject("Quake_" + village.name);
            go.transform.SetParent(forest, false);
            VillageQuake quake = go.AddComponent<VillageQuake>();
            quake.Place(village, seed);
            return quake;
        }

        /// <summary>
        /// Lays the trees, rocks and knolls out on the rings round the village, off the lane
        /// toward the start and clear of the huts.
        /// </summary>
        private void Place(Transform village, int seed)
        {
            // Seeding here makes the layout repeat for a given seed. Disaster replaces this
            // generator later.
            _rng = new System.Random(seed);
            _centre = village.position;
            for (int i = 0; i < village.childCount; i++)
            {
                Transform child = village.GetChild(i);
                // Only children named exactly "Hut" are kept clear, each with a fixed radius of
                // 4.2.
                if (child.name == "Hut") _huts.Add((child.position, 4.2f));
            }
            // Direction from the village to the world origin, flattened. For a village at (50, 0,
            // 0) this is (-50, 0, 0), and Atan2(-50, 0) gives a lane yaw of -90°.
            Vector3 toStart = new Vector3(-_centre.x, 0f, -_centre.z);
            float lane = _laneYaw = Mathf.Atan2(toStart.x, toStart.z) * Mathf.Rad2Deg;
            float offset = R(0f, 360f);
            const int wanted = 11;
            int placed = 0;
            // The loop tries up to 33 times to place 11 objects, so rejections near the lane or
            // beyond the map bounds can leave fewer than 11.
            for (int tries = 0; tries < wanted * 3 && placed < wanted; tries++)
            {
                // Slots are 360/11 ≈ 32.7° apart, indexed by objects placed so far, with ±12°
                // jitter. The tries × 7° term turns each retry 7° further on, so a rejected slot
                // tries a new angle. Example: offset 10, placed 2, tries 3 gives about 10 + 65.5 +
                // 21 = 96.5° before jitter.
                float yaw = offset + placed * 360f / wanted + R(-12f, 12f) + tries * 7f;
                // Keeps an 80° wedge, 40° either side of the lane toward the start, free of
                // objects.
                if (Mathf.Abs(Mathf.DeltaAngle(yaw, lane)) < 40f) continue;
                float dist = R(RING_IN, RING_OUT);
                Vector3 away = new Vector3(Mathf.Sin(yaw * Mathf.Deg2Rad), 0f, Mathf.Cos(yaw * Mathf.Deg2Rad));
                Vector3 at = _centre + away * dist;
                // Skips points more than 100 units from the origin on either axis.
                if (Mathf.Abs(at.x) > 100f || Mathf.Abs(at.z) > 100f) continue;
                // With all 11 placed, indices 0, 2, 4, 7 and 9 give five trees, 1, 5, 8 and 10
                // give four rocks, and 3 and 6 give two knolls. Placing fewer drops the later
                // kinds first.
                int kind = placed % 11;
                if (kind is 0 or 2 or 4 or 7 or 9) _trees.Add(MakeTree(at, away, placed));
                else if (kind is 1 or 5 or 8 or 10) _rocks.Add(MakeRock(at, away));
                else _knolls.Add(MakeKnoll(at, away));
                placed++;
            }
            Debug.Log($"[QUAKE] {village.name}: {_trees.Count} trees, {_rocks.Count} rocks, {_knolls.Count} knolls stand ready; {_huts.Count} huts kept clear");
        }

        private Doomed MakeTree(Vector3 p, Vector3 away, int i)
        {
            // Angle between the lane and the point 10 m from the tree along dir, seen from the
            // village centre.
            float LaneGap(Vector3 dir)
            {
                Vector3 v = p + dir * 10f - _centre;
                return Mathf.Abs(Mathf.DeltaAngle(Mathf.Atan2(v.x, v.z) * Mathf.Rad2Deg, _laneYaw));
            }
            Transform pivot = new GameObject("QuakeTree").transform;
            pivot.SetParent(transform, false);
            pivot.position = p;
            // Even placement indices (0, 2, 4) give cedars at 0.9–1.15 scale. Odd ones (7, 9) give
            // maples at 1.15–1.45.
            string model = i % 2 == 0 ? "Nature/SM_Wafu_Cedar_01" : "Nature/SM_Wafu_Maple_01";
            float scale = i % 2 == 0 ? R(0.9f, 1.15f) : R(1.15f, 1.45f);
            UnityEngine.Models.Spawn(model, pivot, Vector3.zero, R(0f, 360f), scale, null, null);
            // There are two candidate fall directions, turned ±35–75° from straight outward. The
            // one whose point 10 m along lies farther in angle from the lane is kept, so trees
            // tend to fall away from the path home.
            float turn = R(35f, 75f);
            Vector3 left = Quaternion.Euler(0f, turn, 0f) * away;
            Vector3 right = Quaternion.Euler(0f, -turn, 0f) * away;
            Vector3 fall = LaneGap(left) >= LaneGap(right) ? left : right;
            return new Doomed { Pivot = pivot, At = p, Away = fall.normalized, Scale = scale };
        }

        private Doomed MakeRock(Vector3 p, Vector3 away)
        {
            Transform pivot = new GameObject("QuakeRock").transform;
            pivot.SetParent(transform, false);
            pivot.position = p;
            Vector3 size = UnityEngine.Models.Size("Nature/SM_Wafu_MossRock_M_01");
            // Scales the rock so its larger horizontal extent becomes 1.6–2.2 units. With sizes
            // 1.0 × 1.4 and a target of 2.0, the scale is 1.43. If the reported width is 0.01 or
            // less, the scale stays 1.
            float scale = size.x > 0.01f ? R(1.6f, 2.2f) / Mathf.Max(size.x, size.z) : 1f;
            UnityEngine.Models.Spawn("Nature/SM_Wafu_MossRock_M_01", pivot, Vector3.zero, R(0f, 360f), scale, null, null);
            return new Doomed { Pivot = pivot, At = p, Away = away, Scale = scale };
        }

        private Doomed MakeKnoll(Vector3 p, Vector3 away)
        {
            Transform pivot = new GameObject("QuakeKnoll").transform;
            pivot.SetParent(transform, false);
            pivot.position = p;
            Vector3 size = UnityEngine.Models.Size("Nature/SM_Wafu_MossRock_L_01");
            // Each axis is scaled separately, giving a knoll 6–8 units wide and 3–4 high. Scale
            // stores that height, which Slump uses as the top.
            float wide = R(6f, 8f);
            float high = R(3f, 4f);
            Vector3 scale = size.x > 0.01f
                ? new Vector3(wide / Mathf.Max(size.x, 0.01f), high / Mathf.Max(size.y, 0.01f), wide / Mathf.Max(size.z, 0.01f))
                : Vector3.one;
            UnityEngine.Models.Spawn("Nature/SM_Wafu_MossRock_L_01", pivot, Vector3.zero, R(0f, 360f), scale, null, null);
            return new Doomed { Pivot = pivot, At = p, Away = away, Scale = high };
        }

        public IEnumerator Disaster(float seconds, Func<bool> over)
        {
            // Returns count rising times between from and to. Each is jittered inside its own slot
            // and raised to the power 0.6, which pulls times earlier. Example: count 4, i 0,
            // jitter 0.5 gives 0.125^0.6 ≈ 0.287, so the time is 0.5 + 0.287 × 20.5 ≈ 6.4.
            float[] Spread(int count, float from, float to)
            {
                float[] times = new float[count];
                for (int i = 0; i < count; i++)
                    times[i] = Mathf.Lerp(from, to, Mathf.Pow((i + R(0.1f, 0.9f)) / count, 0.6f));
                return times;
            }

            // May be null. Stumble and the distance falloff in Update then do nothing.
            _player = GameObject.FindGameObjectWithTag("Player")?.transform;
            _rng = new System.Random(UnityEngine.Random.Range(1, int.MaxValue));
            var events = new List<(float at, Action act)>();
            // Times are scripted on a 24-unit scale and stretched by pace. For a 36 s quake pace
            // is 1.5, so a crack at 21 fires at 31.5 s. The latest scripted time is 22, so every
            // event falls inside the quake.
            float pace = seconds / 24f;
            // The integer Random.Range excludes its maximum, so this gives 6–10 outer cracks, 2–5
            // inner, 3–5 falls, 2–4 shatters and 1–2 slumps. The loops below cap these at the
            // number of objects placed.
            float[] outer = Spread(UnityEngine.Random.Range(6, 11), 0.5f, 21f);
            float[] inner = Spread(UnityEngine.Random.Range(2, 6), 4f, 22f);
            float[] falls = Spread(UnityEngine.Random.Range(3, 6), 1.5f, 19f);
            float[] shatters = Spread(UnityEngine.Random.Range(2, 5), 3f, 20f);
            float[] slumps = Spread(UnityEngine.Random.Range(1, 3), 7f, 18f);
            // Shuffles with UnityEngine.Random, so different objects go down each quake even
            // though the layout is fixed.
            Shuffle(_trees);
            Shuffle(_rocks);
            Shuffle(_knolls);
            _wideSwing = R(-5f, 5f);
            _wideHeight = R(0.85f, 1.3f);
            _closeSide = 0f;
            _closeHeight = R(1.2f, 2.4f);
            for (int i = 0; i < outer.Length; i++)
            {
                // A for loop has a single loop variable, so each lambda captures its own copy.
                // Otherwise every event would see the final index.
                int n = i;
                events.Add((outer[i] * pace, () => StartCoroutine(Crack(false, n))));
            }
            for (int i = 0; i < inner.Length; i++)
            {
                int n = i;
                events.Add((inner[i] * pace, () => StartCoroutine(Crack(true, n))));
            }
            for (int i = 0; i < falls.Length && i < _trees.Count; i++)
            {
                Doomed d = _trees[i];
                int n = i;
                events.Add((falls[i] * pace, () => StartCoroutine(TreeFall(d, n))));
            }
            for (int i = 0; i < shatters.Length && i < _rocks.Count; i++)
            {
                Doomed d = _rocks[i];
                int n = i;
                events.Add((shatters[i] * pace, () => StartCoroutine(Shatter(d, n))));
            }
            for (int i = 0; i < slumps.Length && i < _knolls.Count; i++)
            {
                Doomed d = _knolls[i];
                int n = i;
                events.Add((slumps[i] * pace, () => StartCoroutine(Slump(d, n))));
            }
            int stumbles = 0;
            // Both stumble events share this counter, and a stumble counts only when Stumble
            // actually knocks the player down.
            Action stumble = () => { if (stumbles < 2 && Stumble()) stumbles++; };
            for (int i = 0; i < 2; i++)
                events.Add((R(12f, 21f) * pace, stumble));
            // Sorting by time lets the main loop fire events with a single forward cursor.
            events.Sort((a, b) => a.at.CompareTo(b.at));

            _kind = ForestWeather.Now;
            // Each of the ten crack directions is drawn anew here, in radians.
            for (int i = 0; i < _crackYaw.Length; i++)
                _crackYaw[i] = (i * 36f + R(-12f, 12f) + R(0f, 360f)) * Mathf.Deg2Rad;
            // Lays one slab per outer crack, up to ten, before any crack fires, so a crack can
            // find its slab.
            if (_kind == ForestWeather.Kind.Winter) LayIce(outer.Length);
            if (_kind != ForestWeather.Kind.Normal)
                Play(_kind == ForestWeather.Kind.Rain ? RAIN_LAYER : WINTER_LAYER, _centre + Vector3.up * 2f, 0.85f, 260f, 25f, false);
            Debug.Log($"[QUAKE] the land breaks round {name} for {seconds:0} s ({events.Count} events: {outer.Length}+{inner.Length} cracks, {Mathf.Min(falls.Length, _trees.Count)} trees, {Mathf.Min(shatters.Length, _rocks.Count)} rocks, {Mathf.Min(slumps.Length, _knolls.Count)} knolls), weather {_kind}");

            float t = 0f;
            int next = 0;
            float nextSplash = 0.5f;
            // Ends when the time is up or over() returns true. Leaving the loop does not lower
            // _shakeTo, so the shake holds until Calm is called.
            while (t < seconds && !over())
            {
                t += Time.deltaTime;
                // In rain, a spray bursts every 0.25–0.6 s at a random spot 8–30 m out, but not
                // inside a hut's radius. About 30% of them also splash audibly.
                if (_kind == ForestWeather.Kind.Rain && t >= nextSplash)
                {
                    nextSplash = t + R(0.25f, 0.6f);
                    float yaw = R(0f, 360f) * Mathf.Deg2Rad;
                    float dist = R(8f, 30f);
                    Vector3 at = _centre + new Vector3(Mathf.Sin(yaw), 0f, Mathf.Cos(yaw)) * dist;
                    if (Clear(at))
                    {
                        SprayAt(at, 0.8f, 14);
                        if (R(0f, 1f) < 0.3f)
                            Play(SPLASH + UnityEngine.Random.Range(1, 4), at, 0.6f, 90f, 5f, true);
                    }
                }
                // The build reaches 1 at 20/24 of the quake, and the power 1.8 keeps the early
                // shake low. With pace 1 at t = 10, build is 0.5, 0.5^1.8 ≈ 0.287, and _shakeTo ≈
                // 0.12 + 0.88 × 0.287 ≈ 0.37.
                float build = Mathf.Clamp01(t / (20f * pace));
                _shakeTo = Mathf.Lerp(0.12f, 1f, Mathf.Pow(build, 1.8f));
                // Example: halfway through, 0.5^1.5 ≈ 0.354 gives an intensity of about 0.3 + 0.7
                // × 0.354 ≈ 0.55.
                _intensity = Mathf.Lerp(0.3f, 1f, Mathf.Pow(Mathf.Clamp01(t / seconds), 1.5f));
                // Fires every event whose time has passed, so a long frame can start several at
                // once.
                while (next < events.Count && events[next].at <= t)
                {
                    events[next].act();
                    next++;
                }
                yield return null;
            }
        }

        private bool Stumble()
        {
            // Refuses when there is no player, or the player is dying, has input locked or is
            // already down.
            if (_player == null || PlayerStats.IsDying || PlayerController.InputLocked || PlayerController.PlayerIsDown)
                return false;
            float d = Vector3.Distance(Flat(_player.position), Flat(_centre));
            // The chance is 70% within 60 m (flat distance) of the village and 35% beyond.
            if (R(0f, 1f) > (d < 60f ? 0.7f : 0.35f)) return false;
            StartCoroutine(StumbleRoutine());
            return true;
        }

        private IEnumerator StumbleRoutine()
        {
            Vector3 at = _player.position;
            // Probes the ground 0.15 above the player's position to choose the stumble sound's
            // surface.
            TerrainTactics.PlayStumble(at, GroundSurface.Probe(at + new Vector3(0f, 0.15f, 0f)));
            Speech.SayUrgent("You stumble.");
            PlayerController.KnockDown(3f);
            Debug.Log("[QUAKE] the jolt throws you off your feet");
            yield break;
        }

        /// <summary>
        /// Fisher–Yates shuffle. Range(0, i + 1) on integers yields 0 to i, so every order is
        /// equally likely.
        /// </summary>
        private void Shuffle(List<Doomed> list)
        {
            for (int i = list.Count - 1; i > 0; i--)
            {
                int j = UnityEngine.Random.Range(0, i + 1);
                (list[i], list[j]) = (list[j], list[i]);
            }
        }

        /// <summary>
        /// Update then lowers _shake by 0.25 per second, so a full shake of 1 dies out in about 4
        /// s.
        /// </summary>
        public void Calm()
        {
            _shakeTo = 0f;
        }

        /// <summary>
        /// Both cameras are created on the first cutaway and reused after that.
        /// </summary>
        private UnityEngine.Camera _wide, _close, _roadCam;
        /// <summary>
        /// Start point of the newest outer crack. It is followed only in TopDown mode.
        /// </summary>
        private Vector3? _lastCrack;
        /// <summary>
        /// Cracks glow like lava in rain and in winter alike.
        /// </summary>
        private bool Lava => _kind != ForestWeather.Kind.Normal;

        /// <summary>
        /// The wide phase lasts 14/24 of quake (all of it in TopDown), and the close phase lasts
        /// the rest plus rise. For quake 24 and rise 6 that is 14 s wide, then 16 s close.
        /// </summary>
        public IEnumerator Cutaway(float quake, float rise, Transform village, Func<bool> over)
        {
            if (ForestEnemyBase.AnyFightInProgress || PlayerStats.IsDying)
            {
                Debug.Log("[QUAKE] a fight has you: no cutaway, you keep your own view");
                yield break;
            }
            // Keeps enemies off for the whole cutaway plus 2 s.
            ForestEnemyBase.HoldOff(quake + rise + 2f);
            Vector3 toStart = Flat(-_centre);
            // A village at the origin has no direction toward the start, so it falls back to
            // Vector3.back.
            toStart = toStart.sqrMagnitude > 0.01f ? toStart.normalized : Vector3.back;
            if (_wide is null) _wide = MakeCam("QuakeCamWide");
            if (_close is null) _close = MakeCam("QuakeCamClose");
            // Set before any camera shows, so EndCutaway, including the one from OnDestroy, knows
            // there is something to hide.
            CutawayShowing = true;
            Debug.Log("[QUAKE] cutaway: the wide camera");
            Show(_wide);
            float wideFor = TopDown ? quake : quake * 14f / 24f;
            float t = 0f;
            Vector3 look = _centre + Vector3.up * 2f;
            while (t < wideFor && !over())
            {
                t += Time.deltaTime;
                float s = Mathf.SmoothStep(0f, 1f, t / wideFor);
                // Turns the view _wideSwing degrees off the lane and drifts it from -4° to +4°,
                // mirrored when the swing is negative.
                Vector3 dir = Quaternion.Euler(0f, _wideSwing + Mathf.Lerp(-4f, 4f, s) * Mathf.Sign(_wideSwing + 0.01f), 0f) * toStart;
                float near = ForestWeather.Now == ForestWeather.Kind.Rain ? 0.72f : 1f;
                // The camera closes in from 46 to 34 m out and drops from 22 to 15 m up, times
                // _wideHeight. In rain both shrink to 72%, so it starts about 33 m out. This reads
                // ForestWeather.Now each frame, not _kind.
                Vector3 at = _centre + dir * Mathf.Lerp(46f, 34f, s) * near + Vector3.up * Mathf.Lerp(22f, 15f, s) * _wideHeight * near;
                if (TopDown && _lastCrack.HasValue)
                {
                    look = _lastCrack.Value;
                    // Sits 16 m above the crack and 9 m nearer the village, looking down and
                    // outward along it.
                    at = look + Vector3.up * 16f - Flat(look - _centre).normalized * 9f;
                }
                Aim(_wide, at, look, 58f);
                yield return null;
            }
            // When over() cut the wide phase short, the close phase is skipped and the cutaway
            // ends.
            if (!over())
            {
                Debug.Log("[QUAKE] cutaway: the close camera");
                Show(_close);
                Vector3 side = Quaternion.Euler(0f, _closeSide, 0f) * toStart;
                // The close phase covers what is left of the quake plus the rise that follows it.
                float total = quake - wideFor + rise;
                t = 0f;
                while (t < total && !over())
                {
                    t += Time.deltaTime;
                    float f = t / total;
                    Vector3 at = _centre + side * Mathf.Lerp(22f, 18f, f) + Vector3.up * _closeHeight;
                    // lift is how far the village has moved up since Place stored _centre, so the
                    // close camera keeps looking at the village.
                    float lift = village != null ? village.position.y - _centre.y : 0f;
                    Aim(_close, at, _centre + Vector3.up * (2.6f + lift), Mathf.Lerp(62f, 52f, f));
                    yield return null;
                }
            }
            EndCutaway();
        }

        private UnityEngine.Camera MakeCam(string name)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(transform, false);
            UnityEngine.Camera cam = go.AddComponent<UnityEngine.Camera>();
            cam.fieldOfView = 58f;
            cam.farClipPlane = 1000f;
            // Left disabled until Show, so creating it never takes over the view.
            cam.enabled = false;
            return cam;
        }

        private static void Show(UnityEngine.Camera c)
        {
            c.inset = Window;
            c.enabled = true;
        }

        private static void Hide(UnityEngine.Camera c)
        {
            if (c == null) return;
            c.enabled = false;
        }

        private void Aim(UnityEngine.Camera c, Vector3 at, Vector3 look, float fov)
        {
            // Hiding whichever camera is not being aimed leaves only one inset showing.
            if (c != _close) Hide(_close);
            if (c != _wide) Hide(_wide);
            // Jitters the camera by the current camera shake, scaled by 1.6.
            at += UnityEngine.Random.insideUnitSphere * (CameraKeeper.Shake * 1.6f);
            c.transform.position = at;
            c.transform.rotation = Quaternion.LookRotation((look - at).normalized, Vector3.up);
            c.fieldOfView = fov;
        }

        /// <summary>
        /// Safe to call repeatedly. It does nothing unless a cutaway is showing.
        /// </summary>
        public void EndCutaway()
        {
            if (!CutawayShowing) return;
            Hide(_wide); Hide(_close);
            CutawayShowing = false;
            Debug.Log("[QUAKE] cutaway over: back behind you");
        }
        private void Update()
        {
            // The shake rises quickly and dies away slowly, and weakens the further the
            // player stands from the village.
            _shake = Mathf.MoveTowards(_shake, _shakeTo, Time.deltaTime * (_shakeTo > _shake ? 0.8f : 0.25f));
            // Stops writing once the shake has faded. It zeroes CameraKeeper.Shake only if this
            // quake set it last, so another source's shake is left alone.
            if (_shake <= 0.001f)
            {
                if (CameraKeeper.ShakeFrom == this) CameraKeeper.Shake = 0f;
                return;
            }
            // _player is found only by Disaster, so there is no shake before the first quake.
            if (_player == null) return;
            float d = Vector3.Distance(Flat(_player.position), Flat(_centre));
            // Full strength within 40 m, falling to 30% at 150 m. At 95 m, InverseLerp gives 0.5
            // and presence 0.65.
            float presence = Mathf.Lerp(1f, 0.3f, Mathf.InverseLerp(40f, 150f, d));
            CameraKeeper.Shake = SHAKE_NEAR * _shake * presence;
            CameraKeeper.ShakeFrom = this;
        }
        private void OnDestroy()
        {
            if (CameraKeeper.ShakeFrom == this) CameraKeeper.Shake = 0f;
            EndCutaway();
        }
        public static bool CutawayShowing { get; private set; }

        private IEnumerator Crack(bool inside, int n)
        {
            // An inner crack starts 10.2 m out at a random yaw and runs inward, 4–7 m long and
            // 0.55 wide. An outer crack takes its planned yaw, starts 11.6–14 m out, runs outward
            // 9–16 m and is 0.95 wide.
            float yaw = inside ? R(0f, 360f) * Mathf.Deg2Rad : _crackYaw[n % _crackYaw.Length];
            Vector3 dir = new Vector3(Mathf.Sin(yaw), 0f, Mathf.Cos(yaw));
            Vector3 p;
            float width, length;
            if (inside)
            {
                p = _centre + dir * 10.2f;
                dir = -dir;
                length = R(4f, 7f);
                width = 0.55f;
            }
            else
            {
                p = _centre + dir * R(11.6f, 14f);
                length = R(9f, 16f);
                width = 0.95f;
                _lastCrack = p;
            }
            // An inner crack whose start lies inside a hut radius makes no sound. Ice breaks only
            // for outer cracks.
            if (!inside || Clear(p))
            {
                Play(CRACK + UnityEngine.Random.Range(1, 4), p, 1f, 140f, 8f, true);
                if (_kind == ForestWeather.Kind.Rain)
                    Play(SPLASH + UnityEngine.Random.Range(1, 4), p, 0.9f, 120f, 6f, true);
                if (_kind == ForestWeather.Kind.Winter && !inside)
                {
                    Play(ICE + UnityEngine.Random.Range(1, 4), p, 1f, 130f, 7f, true);
                    StartCoroutine(BreakIce(n % _ice.Length));
                }
                if (Lava) StartCoroutine(LavaSound(p));
            }
            Light glow = null;
            // The glow starts dark and brightens by 0.35 per piece, up to 2.6, reached after 8
            // pieces.
            if (Lava && !inside)
            {
                GameObject g = new GameObject("LavaGlow");
                g.transform.SetParent(transform, false);
                g.transform.position = p + Vector3.up * 0.8f;
                glow = g.AddComponent<Light>();
                glow.type = LightType.Point;
                glow.color = new Color(1f, 0.45f, 0.12f);
                glow.range = 8f;
                glow.intensity = 0f;
                glow.shadows = LightShadows.None;
            }
            Transform root = new GameObject(inside ? "QuakeCrackIn" : "QuakeCrack").transform;
            root.SetParent(transform, false);
            int made = 0;
            // One piece per 0.9 m: a 12.5 m crack has 14. The wait per piece is 1.6–2.6 s divided
            // by the piece count, so every crack takes about that long whatever its length.
            int segs = Mathf.CeilToInt(length / 0.9f);
            float grow = R(1.6f, 2.6f) / segs;
            for (int i = 0; i < segs; i++)
            {
                // Each step wanders up to ±28° from the previous step's direction.
                Vector3 step = Quaternion.Euler(0f, R(-28f, 28f), 0f) * dir;
                Vector3 next = p + step * 0.9f;
                // An inner crack stops growing when it reaches a hut or comes within 2 m of the
                // centre.
                if (inside && (!Clear(next) || Vector3.Distance(Flat(next), Flat(_centre)) < 2f)) break;
                // Width tapers from full to 35% along the crack, with ±20% jitter.
                float w = width * Mathf.Lerp(1f, 0.35f, (float)i / segs) * R(0.8f, 1.2f);
                GameObject piece = GameObject.CreatePrimitive(PrimitiveType.Cube);
                Destroy(piece.GetComponent<Collider>());
                piece.name = "Crack";
                piece.transform.SetParent(root, false);
                piece.transform.position = (p + next) * 0.5f + Vector3.up * 0.025f;
                piece.transform.rotation = Quaternion.LookRotation(step, Vector3.up);
                // A length of 0.972, a little over the 0.9 step, makes neighbouring pieces
                // overlap.
                piece.transform.localScale = new Vector3(w, 0.04f, 0.972f);
                if (Lava)
                {
                    piece.GetComponent<MeshRenderer>().material = LavaMat();
                    piece.transform.localScale = new Vector3(w * 1.25f, 0.05f, 0.972f);
                }
                else
                {
                    // Using .material gives each plain piece its own material instance to colour.
                    // Lava pieces share one material.
                    piece.GetComponent<MeshRenderer>().material.color = CrackColour;
                }
                if (glow != null) glow.intensity = Mathf.Min(2.6f, glow.intensity + 0.35f);
                // Dust rises at pieces 0, 3, 6 and so on. Rain adds spray at even pieces and steam
                // at odd ones, and winter adds steam at pieces 1, 4, 7 and so on.
                if (i % 3 == 0) DustAt(next, 0.6f, 6, 1.2f);
                if (_kind == ForestWeather.Kind.Rain && i % 2 == 0) SprayAt(next, 0.5f, 12);
                if (_kind == ForestWeather.Kind.Winter && i % 3 == 1) SteamAt(next, 10f);
                if (_kind == ForestWeather.Kind.Rain && i % 2 == 1) SteamAt(next, 14f);
                p = next;
                dir = step;
                made++;
                yield return new WaitForSeconds(grow);
            }
            Debug.Log($"[QUAKE] crack {(inside ? "inside" : "outside")}: {made} pieces at y {p.y:0.00}");
        }

        /// <summary>
        /// Flat-distance test against every hut radius. With no huts it always returns true.
        /// </summary>
        private bool Clear(Vector3 p)
        {
            foreach (var (hut, radius) in _huts)
            {
                if (Vector3.Distance(Flat(p), Flat(hut)) < radius) return false;
            }
            return true;
        }

        private IEnumerator TreeFall(Doomed d, int n)
        {
            if (d.Pivot == null) yield break;
            Play(TREE + UnityEngine.Random.Range(1, 3), d.At + Vector3.up * 3f, 1f, 170f, 10f, false);
            // Rotating about up × Away by a positive angle tips the top toward Away.
            Vector3 axis = Vector3.Cross(Vector3.up, d.Away).normalized;
            Quaternion start = d.Pivot.rotation;
            float t = 0f;
            while (t < TREE_CREAK)
            {
                t += Time.deltaTime;
                // Sways at 9 rad/s, with the amplitude growing to 3.5° over the creak.
                float wobble = Mathf.Sin(t * 9f) * 3.5f * (t / TREE_CREAK);
                d.Pivot.rotation = Quaternion.AngleAxis(wobble, axis) * start;
                yield return null;
            }
            t = 0f;
            // Stops 84–89° from upright rather than flat. tip × f² makes the fall speed up as it
            // goes.
            float tip = R(84f, 89f);
            while (t < TREE_DROP)
            {
                t += Time.deltaTime;
                float f = Mathf.Clamp01(t / TREE_DROP);
                d.Pivot.rotation = Quaternion.AngleAxis(tip * f * f, axis) * start;
                yield return null;
            }
            for (float b = 0f; b < 0.35f; b += Time.deltaTime)
            {
                // Springs back up to 4° at mid-bounce, then settles at tip.
                d.Pivot.rotation = Quaternion.AngleAxis(tip - Mathf.Sin(b / 0.35f * Mathf.PI) * 4f, axis) * start;
                yield return null;
            }
            d.Pivot.rotation = Quaternion.AngleAxis(tip, axis) * start;
            // Dust lands at reach × i / 4.5. For scale 1 the reach is 9 m, so dust rises at 2, 4,
            // 6 and 8 m along the fallen trunk.
            float reach = 9f * d.Scale;
            Debug.Log($"[QUAKE] a tree falls at ({d.At.x:0},{d.At.y:0.0},{d.At.z:0}), children {d.Pivot.childCount}");
            for (int i = 1; i <= 4; i++)
                DustAt(d.At + d.Away * (reach * i / 4.5f), 1.6f, 10, 2.2f);
            if (_kind == ForestWeather.Kind.Rain)
            {
                Play(SPLASH + UnityEngine.Random.Range(1, 4), d.At + d.Away * reach * 0.6f, 0.9f, 120f, 8f, true);
                for (int i = 1; i <= 3; i++)
                    SprayAt(d.At + d.Away * (reach * i / 3.5f), 1.4f, 20);
            }
        }

        private IEnumerator Shatter(Doomed d, int n)
        {
            if (d.Pivot == null) yield break;
            // Rattles for 0.5 s with ±0.08 sideways jitter and a hop of up to 0.35.
            Vector3 home = d.Pivot.position;
            for (float t = 0f; t < 0.5f; t += Time.deltaTime)
            {
                d.Pivot.position = home + new Vector3(R(-0.08f, 0.08f), Mathf.Sin(t / 0.5f * Mathf.PI) * 0.35f, R(-0.08f, 0.08f));
                yield return null;
            }
            Play(SHATTER + UnityEngine.Random.Range(1, 4), home + Vector3.up, 1f, 150f, 8f, true);
            Destroy(d.Pivot.gameObject);
            // Clearing Pivot makes any later event on the same rock return early.
            d.Pivot = null;
            DustAt(home + Vector3.up * 0.8f, 1.4f, 18, 2.5f);
            for (int i = 0; i < 9; i++)
            {
                float yaw = R(0f, 360f) * Mathf.Deg2Rad;
                // Sideways speed is drawn separately for x and z (2.5–6.5 each), and upward speed
                // is 3.5–7.5.
                Vector3 v = new Vector3(Mathf.Sin(yaw) * R(2.5f, 6.5f), R(3.5f, 7.5f), Mathf.Cos(yaw) * R(2.5f, 6.5f));
                // Models "Rock1" to "Rock5" are used in turn, and each fragment lands back at the
                // rock's base height.
                StartCoroutine(Fly(SpawnFragment("Rock" + (1 + i % 5), home + Vector3.up * 0.9f, R(0.25f, 0.5f)), v, home.y));
            }
        }

        private Transform SpawnFragment(string model, Vector3 at, float wantSize)
        {
            Vector3 size = UnityEngine.Models.Size(model);
            // Scales the model so its largest dimension equals wantSize. If the reported width is
            // 0.01 or less, the scale is 0.3.
            float scale = size.x > 0.01f ? wantSize / Mathf.Max(size.x, Mathf.Max(size.y, size.z)) : 0.3f;
            GameObject go = UnityEngine.Models.Spawn(model, transform, Vector3.zero, R(0f, 360f), scale, new Color(0.55f, 0.55f, 0.5f), null);
            // When Spawn returns null, a cube without collider, wantSize across, is used instead.
            if (go == null)
            {
                go = GameObject.CreatePrimitive(PrimitiveType.Cube);
                Destroy(go.GetComponent<Collider>());
                go.transform.SetParent(transform, false);
                go.transform.localScale = Vector3.one * wantSize;
            }
            go.name = "QuakeFragment";
            go.transform.position = at;
            return go.transform;
        }

        private IEnumerator Fly(Transform f, Vector3 v, float groundY)
        {
            Vector3 spin = new Vector3(R(-400f, 400f), R(-400f, 400f), R(-400f, 400f));
            bool bounced = false;
            float t = 0f;
            while (t < 6f && f != null)
            {
                float dt = Time.deltaTime;
                v.y -= 9.8f * dt;
                Vector3 pos = f.position + v * dt;
                f.Rotate(spin * dt, Space.World);
                // On the first ground touch it keeps 35% of its sideways speed, reverses a quarter
                // of its fall speed and slows its spin. On the second touch it stops.
                if (pos.y <= groundY + 0.05f)
                {
                    pos.y = groundY + 0.05f;
                    if (bounced)
                    {
                        f.position = pos;
                        yield break;
                    }
                    bounced = true;
                    v = new Vector3(v.x * 0.35f, -v.y * 0.25f, v.z * 0.35f);
                    spin *= 0.3f;
                }
                f.position = pos;
                yield return null;
                t += Time.deltaTime;
            }
        }

        private IEnumerator Slump(Doomed d, int n)
        {
            if (d.Pivot == null) yield break;
            Play(SLIDE + UnityEngine.Random.Range(1, 3), d.At + Vector3.up * 2f, 1f, 200f, 14f, true);
            Vector3 home = d.Pivot.position;
            Quaternion start = d.Pivot.rotation;
            Vector3 startScale = d.Pivot.localScale;
            Vector3 axis = Vector3.Cross(Vector3.up, d.Away).normalized;
            float top = d.Scale;
            // Seven boulders start at 70–95% of the knoll's height and roll 6–13 m within ±70° of
            // Away. Each rolls for 2.2–3.4 s after a delay of up to 0.8 s.
            for (int i = 0; i < 7; i++)
            {
                float yaw = Mathf.Atan2(d.Away.x, d.Away.z) * Mathf.Rad2Deg + R(-70f, 70f);
                Vector3 dir = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
                StartCoroutine(Roll(SpawnFragment("Nature/SM_Wafu_MossRock_S_01", home + Vector3.up * top * R(0.7f, 0.95f), R(0.6f, 1.2f)),
                    dir, R(6f, 13f), R(2.2f, 3.4f), home.y, R(0f, 0.8f)));
            }
            // Over 3.2 s the knoll tilts 14° toward Away, loses 45% of its height and spreads 15%
            // wider, while its jitter dies away.
            for (float t = 0f; t < 3.2f; t += Time.deltaTime)
            {
                float s = Mathf.SmoothStep(0f, 1f, t / 3.2f);
                d.Pivot.position = home + new Vector3(R(-0.1f, 0.1f), 0f, R(-0.1f, 0.1f)) * (1f - s);
                d.Pivot.rotation = Quaternion.AngleAxis(14f * s, axis) * start;
                d.Pivot.localScale = new Vector3(startScale.x * (1f + 0.15f * s), startScale.y * (1f - 0.45f * s), startScale.z * (1f + 0.15f * s));
                // A chance of deltaTime × 3 per frame gives about three dust bursts per second.
                if (UnityEngine.Random.value < Time.deltaTime * 3f)
                    DustAt(home + d.Away * R(1f, 4f) + Vector3.up * top * 0.5f, 2.5f, 8, 3f);
                yield return null;
            }
            DustAt(home + Vector3.up * top * 0.4f, 4f, 24, 3.5f);
        }

        private IEnumerator Roll(Transform b, Vector3 dir, float dist, float seconds, float groundY, float delay)
        {
            if (b == null) yield break;
            // Hidden during its delay so it does not hang in the air before rolling.
            b.gameObject.SetActive(false);
            yield return new WaitForSeconds(delay);
            if (b == null) yield break;
            b.gameObject.SetActive(true);
            Vector3 from = b.position;
            Vector3 axis = Vector3.Cross(Vector3.up, dir).normalized;
            for (float t = 0f; t < seconds && b != null; t += Time.deltaTime)
            {
                float f = t / seconds;
                // Ease-out: at f = 0.5 the boulder has covered 75% of dist. Its height reaches
                // ground + 0.3 by f ≈ 0.45.
                float along = dist * (1f - (1f - f) * (1f - f));
                float y = Mathf.Lerp(from.y, groundY + 0.3f, Mathf.Clamp01(f * 2.2f));
                b.position = new Vector3(from.x, 0f, from.z) + dir * along + Vector3.up * y;
                // Spin slows to zero as the roll ends.
                b.Rotate(axis, 360f * (1f - f) * Time.deltaTime * 1.6f, Space.World);
                yield return null;
            }
        }

        /// <summary>
        /// Mud falls fast and low. Snow gets four extra particles, is 10% larger and drifts up.
        /// Plain dust rises slowly, and negative gravity lifts it.
        /// </summary>
        private void DustAt(Vector3 at, float radius, int count, float size)
        {
            if (_kind == ForestWeather.Kind.Rain)
            {
                Puff(at, radius, count, size * 0.8f, Mud, 1.2f, 2.2f, 1f, 3f, 0.6f, 0.85f);
                return;
            }
            if (_kind == ForestWeather.Kind.Winter)
            {
                Puff(at, radius, count + 4, size * 1.1f, Snow, 2.5f, 4.5f, 0.6f, 2.2f, -0.02f, 0.8f);
                return;
            }
            Puff(at, radius, count, size, Dust, 2.5f, 4.5f, 0.4f, 1.8f, -0.03f, 0.75f);
        }

        private void SprayAt(Vector3 at, float radius, int count)
        {
            // Six extra fast particles (4–8.5) that fall back under gravity 1.3.
            Puff(at, radius, count + 6, 0.9f, Spray, 0.8f, 1.6f, 4f, 8.5f, 1.3f, 0.95f);
        }

        private void SteamAt(Vector3 at, float seconds)
        {
            // Unlike the other puffs, steam keeps emitting at 5 per second, up to 40 particles,
            // until StopAfter stops it.
            GameObject go = Puff(at + Vector3.up * 0.2f, 0.6f, 4, 2.2f, Steam, 3f, 5f, 0.3f, 0.9f, -0.06f, 0.55f);
            if (go == null) return;
            ParticleSystem ps = go.GetComponent<ParticleSystem>();
            ParticleSystem.MainModule main = ps.main;
            main.maxParticles = 40;
            ParticleSystem.EmissionModule emission = ps.emission;
            emission.rateOverTime = 5f;
            StartCoroutine(StopAfter(ps, seconds));
            Destroy(go, seconds + 6f);
        }

        private static IEnumerator StopAfter(ParticleSystem ps, float seconds)
        {
            yield return new WaitForSeconds(seconds);
            // The system may already be destroyed by the time the wait ends.
            if (ps != null) ps.Stop();
        }

        private GameObject Puff(Vector3 at, float radius, int count, float size, Color colour, float lifeMin, float lifeMax, float speedMin, float speedMax, float gravity, float alpha)
        {
            // The material is loaded once and shared across all quakes. If it is missing, every
            // puff returns null and shows nothing.
            if (_dustMat is null) _dustMat = Resources.Load<Material>("Visual/VillageSmoke");
            if (_dustMat == null) return null;
            GameObject go = new GameObject("QuakeDust");
            go.transform.SetParent(transform, false);
            go.transform.position = at;
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // Stopped and cleared first so it emits nothing before its settings are applied.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystemRenderer renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = _dustMat;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            ParticleSystem.MainModule main = ps.main;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startLifetime = new ParticleSystem.MinMaxCurve(lifeMin, lifeMax);
            main.startSpeed = new ParticleSystem.MinMaxCurve(speedMin, speedMax);
            main.startSize = new ParticleSystem.MinMaxCurve(size * 0.6f, size * 1.3f);
            main.gravityModifier = new ParticleSystem.MinMaxCurve(gravity);
            main.maxParticles = count + 4;
            main.startColor = colour;
            ParticleSystem.EmissionModule emission = ps.emission;
            // With no continuous emission, the single Emit(count) burst below is the whole puff.
            emission.rateOverTime = 0f;
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Hemisphere;
            shape.radius = radius;
            ParticleSystem.ColorOverLifetimeModule fade = ps.colorOverLifetime;
            fade.enabled = true;
            Gradient gradient = new Gradient();
            // Particles fade in by 10% of their life, drop to 55% of alpha by 60%, and vanish at
            // the end. Their size grows from 0.7 to 2 times the start size.
            gradient.SetKeys(
                new[] { new GradientColorKey(colour, 0f), new GradientColorKey(colour * 0.9f, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(alpha, 0.1f), new GradientAlphaKey(alpha * 0.55f, 0.6f), new GradientAlphaKey(0f, 1f) });
            fade.color = gradient;
            ParticleSystem.SizeOverLifetimeModule grow = ps.sizeOverLifetime;
            grow.enabled = true;
            grow.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.7f, 1f, 2f));
            ps.Play();
            ps.Emit(count);
            // Destroyed 3 s after the longest particle life.
            Destroy(go, lifeMax + 3f);
            return go;
        }

        private Material LavaMat()
        {
            if (_lavaMat != null) return _lavaMat;
            _lavaMat = new Material(Shader.Find("Standard"));
            _lavaMat.color = new Color(1f, 0.32f, 0.06f);
            _lavaMat.EnableKeyword("_EMISSION");
            _lavaMat.SetColor("_EmissionColor", new Color(2.2f, 0.6f, 0.08f));
            return _lavaMat;
        }

        private Material IceMat()
        {
            if (_iceMat != null) return _iceMat;
            _iceMat = new Material(Shader.Find("Standard"));
            _iceMat.EnableKeyword("_ALPHABLEND_ON");
            _iceMat.color = IceBlue;
            _iceMat.SetFloat("_Glossiness", 0.95f);
            _iceMat.EnableKeyword("_EMISSION");
            _iceMat.SetColor("_EmissionColor", new Color(0.1f, 0.14f, 0.18f));
            return _iceMat;
        }

        private void LayIce(int count)
        {
            // Slots that still hold a slab are skipped, so a later Disaster refills only broken
            // ones.
            for (int i = 0; i < Mathf.Min(count, _ice.Length); i++)
            {
                if (_ice[i] != null) continue;
                Vector3 dir = new Vector3(Mathf.Sin(_crackYaw[i]), 0f, Mathf.Cos(_crackYaw[i]));
                GameObject slab = GameObject.CreatePrimitive(PrimitiveType.Cube);
                Destroy(slab.GetComponent<Collider>());
                slab.name = "QuakeIce";
                slab.transform.SetParent(transform, false);
                // Each slab lies 15–18 m out along its crack's direction, measures 3.5–5 per side
                // and 0.12 thick, and is raised by half its thickness.
                slab.transform.position = _centre + dir * R(RING_IN, 18f) + Vector3.up * 0.06f;
                slab.transform.rotation = Quaternion.Euler(0f, R(0f, 360f), 0f);
                slab.transform.localScale = new Vector3(R(3.5f, 5f), 0.12f, R(3.5f, 5f));
                slab.GetComponent<MeshRenderer>().material = IceMat();
                _ice[i] = slab.transform;
            }
        }

        private IEnumerator BreakIce(int i)
        {
            // Waits 0.8 s after the crack so the break follows the crack sound.
            yield return new WaitForSeconds(0.8f);
            Transform slab = _ice[i];
            if (slab == null) yield break;
            // The slot is cleared first, so a second call for the same index returns early.
            _ice[i] = null;
            Vector3 at = slab.position;
            Vector3 size = slab.localScale;
            Quaternion rot = slab.rotation;
            Destroy(slab.gameObject);
            var pieces = new List<(Transform piece, Vector3 tilt)>();
            for (int q = 0; q < 4; q++)
            {
                // Quarter pieces sit ±0.25 of the slab size from its centre. The 1.08 spread and
                // 0.46 size leave gaps between them.
                Vector3 offset = rot * new Vector3((q % 2 == 0 ? -0.25f : 0.25f) * size.x, 0f, (q < 2 ? -0.25f : 0.25f) * size.z);
                GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
                Destroy(go.GetComponent<Collider>());
                go.name = "QuakeIcePiece";
                go.transform.SetParent(transform, false);
                go.transform.position = at + offset * 1.08f;
                go.transform.rotation = rot;
                go.transform.localScale = new Vector3(size.x * 0.46f, size.y, size.z * 0.46f);
                go.GetComponent<MeshRenderer>().material = IceMat();
                pieces.Add((go.transform, new Vector3(R(-18f, 18f), R(-10f, 10f), R(-18f, 18f))));
            }
            SteamAt(at, 12f);
            Puff(at + Vector3.up * 0.3f, 1.5f, 16, 0.4f, Snow, 0.8f, 1.6f, 2f, 5f, 1f, 0.9f);
            float t = 0f;
            // Tilts each piece to its random angle over 0.4 s.
            while (t < 0.4f)
            {
                foreach (var (piece, tilt) in pieces)
                {
                    if (piece != null) piece.rotation = rot * Quaternion.Euler(tilt * (t / 0.4f));
                }
                yield return null;
                t += Time.deltaTime;
            }
            var start = new List<Vector3>();
            foreach (var (piece, _) in pieces)
                start.Add(piece != null ? piece.localScale : Vector3.zero);
            t = 0f;
            // Over 12 s the pieces shrink to 30% in width and 10% in height before they are
            // destroyed.
            while (t < 12f)
            {
                float f = t / 12f;
                for (int m = 0; m < pieces.Count; m++)
                {
                    Transform piece = pieces[m].piece;
                    if (piece == null) continue;
                    piece.localScale = new Vector3(start[m].x * (1f - 0.7f * f), start[m].y * (1f - 0.9f * f), start[m].z * (1f - 0.7f * f));
                }
                yield return null;
                t += Time.deltaTime;
            }
            foreach (var (piece, _) in pieces)
            {
                if (piece != null) Destroy(piece.gameObject);
            }
        }

        /// <summary>
        /// The lava hiss follows the crack by 0.6–1.2 s.
        /// </summary>
        private IEnumerator LavaSound(Vector3 at)
        {
            yield return new WaitForSeconds(R(0.6f, 1.2f));
            Play(LAVA + UnityEngine.Random.Range(1, 3), at, 0.9f, 110f, 6f, true);
        }

        private static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);

        private void Play(string path, Vector3 at, float volume, float maxDistance, float minDistance, bool vary = true)
        {
            // Loaded on every call. A missing clip is logged and nothing plays.
            AudioClip clip = Resources.Load<AudioClip>(path);
            if (clip == null)
            {
                Debug.Log("[QUAKE] sound awaited: " + path);
                return;
            }
            GameObject go = new GameObject("QuakeSound");
            go.transform.position = at;
            AudioSource src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.playOnAwake = false;
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Logarithmic;
            src.minDistance = minDistance;
            src.maxDistance = maxDistance;
            // A lowered pitch makes the clip last longer, so the destroy time below divides by
            // pitch. A 2 s clip at 0.92 lasts 2.17 s, and with the 0.5 s margin it is kept 2.67 s.
            src.pitch = vary ? R(0.92f, 1.06f) : 1f;
            src.dopplerLevel = 0f;
            src.spatialize = true;
            src.spatializePostEffects = false;
            BoundAudioSource bound = go.AddComponent<BoundAudioSource>();
            bound.Bus = "SFX";
            // The volume follows the current _intensity, so sounds late in the quake play louder
            // than early ones.
            bound.SetBaseline(volume * _intensity * 2.239f);
            QuakeChop.Add(src);
            QuakeEdge.Add(go);
            QuakeTreble.Add(go);
            SpatialSource.Ensure(src);
            QuakeReflect.Mark(go);
            QuakeSend.Add(go);
            src.Play();
            Destroy(go, clip.length / src.pitch + 0.5f);
        }
    }
}
