using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Random = UnityEngine.Random;

namespace PathwayToMiririx.Audio
{
    /// <summary>
    /// Real sounds that never stop; no keys, no talk, no menus.
    ///
    /// The crow, the owls, the lost souls, the magic bells, the sculpture's drone,
    /// the howls, the unseen beasts, the moans, the plants and the gallow bed.
    /// Most of them take a three-dimensional position: where a sound is in the
    /// world is the direction it comes from.
    /// </summary>
    public static class EvilAmbience
    {
        const string PLANTS = "Audio/Ambiance/EvilPlants";
        const string PLANTS_FASTER = "Audio/Ambiance/EvilPlantsFaster";
        const string BEASTS = "Audio/Ambiance/UnseenBeasts";
        const string MOANS = "Audio/Ambiance/UnseenMoans";
        const string ADDITION = "Audio/Ambiance/AmbienceAddition";

        const float ADDITION_VOLUME = 0.22f;


        // Walk-by ambience, anchored in fixed spots.
        const float PLANT_VOLUME = 0.45f;
        const float PLANT_MIN = 2f;
        /// <summary>
        /// Plant loops are built with a 22 m max distance; EarshotLoop starts and stops them at 22
        /// + 2 = 24 m from the listener.
        /// </summary>
        const float PLANT_REACH = 22f;
        const float BED_VOLUME = 0.16f;
        const float MOAN_VOLUME = 0.50f;
        const float MOAN_MIN = 4f;
        const float MOAN_REACH = 55f;
        const int PLANT_SPOTS = 18;
        const int FASTER_SPOTS = 8;
        const int FOREST_MOAN_SPOTS = 14;

        // The forest's cycle: the tension file plays once at the start, then the bed fades in.
        const string TENSION = "Audio/Ambiance/EvilTension";
        const string DRONE = "Audio/Ambiance/CaveDrone";
        const float DRONE_VOLUME = 0.063f;

        const string SCULPTURE = "Audio/Ambiance/EvilForestDrone";
        const float SCULPTURE_VOLUME = 0.08f;

        // Birds in the dead trees.
        const string OWLS = "Audio/Ambiance/EvilOwls";
        const string CROWS = "Audio/Ambiance/EvilCrows";
        const int BIRD_SPOTS = 9;
        const float BIRD_VOLUME = 0.50f;
        const float BIRD_MIN = 5f;
        const float BIRD_REACH = 70f;

        const float OWL_VOLUME = 0.9f;
        const float OWL_MIN = 7.5f;

        // Owls cry at random gaps between these.
        const float OWL_GAP_MIN = 25f;
        const float OWL_GAP_MAX = 70f;

        const int OWL_SPOTS = 13;
        const float OWL_REACH = 90f;

        const string BELLS = "Audio/Ambiance/EvilBells";
        const float BELLS_VOLUME = 0.107f;
        const string HOWLS = "Audio/Ambiance/EvilHowls";
        const string SOULS = "Audio/Ambiance/EvilSouls";
        const string GALLOW = "Audio/Ambiance/EvilGallowBed";
        /// <summary>
        /// Also the tension file's volume. EvilCycle.GallowBedVolume holds its own 0.4, and that is
        /// what the bed fades up to.
        /// </summary>
        const float GALLOW_VOLUME = 0.4f;

        /// <summary>
        /// The classroom's air: the drone, the souls, a few birds around the seat, far howls and drips.
        /// </summary>
        public static void AttachClassroom(Transform parent, Vector3 seat)
        {
            var go = new GameObject("ClassroomAmbience").transform;
            go.SetParent(parent, worldPositionStays: false);
            SculptureDrone(go, 0.0712f);
            LostSouls(go, 0.08f);
            var anchors = new List<Vector3>();
            for (int i = 0; i < 5; i++)
            {
                // Five anchors 72° apart (360 / 5) with ±20° of jitter, 15 to 22 m out and 3 to 8
                // m up; i = 2 sits near 144° from the seat.
                float angle = (i * 72f + Random.Range(-20f, 20f)) * Mathf.Deg2Rad;
                float r = Random.Range(15f, 22f);
                anchors.Add(seat + new Vector3(Mathf.Cos(angle) * r, Random.Range(3f, 8f),
                    Mathf.Sin(angle) * r));
            }
            // Owls take the even anchors and crows the odd ones, so the two kinds alternate around
            // the seat.
            int owls = BirdSpots(go, OWLS, "Owl",
                new List<Vector3> { anchors[0], anchors[2], anchors[4] },
                0.446f, OWL_MIN, OWL_REACH, 12f, 30f, 3f, 14f);
            int crows = BirdSpots(go, CROWS, "Crow",
                new List<Vector3> { anchors[1], anchors[3] },
                0.356f, BIRD_MIN, BIRD_REACH, 14f, 34f, 5f, 18f);
            // Arguments in order: first howl 6–16 s in, volume 0.535, then gaps of 14–32 s, much
            // busier than the forest's 50–120 s.
            DistantHowls(go, 6f, 16f, 0.535f, 14f, 32f);
            var drips = Resources.Load<AudioClip>("Audio/Ambiance/CaveBackground/Cave_Magic_Drips");
            var spots = new[]
            {
                seat + new Vector3(-7f, 1f, 11f),
                seat + new Vector3(7.5f, 0.5f, -2.5f)
            };
            // With the drips clip missing, no spot is built and the log reports it as missing.
            for (int i = 0; i < spots.Length && drips != null; i++)
            {
                var drip = new GameObject("ClassroomDrips_" + (i + 1)).transform;
                drip.SetParent(go, worldPositionStays: false);
                drip.position = spots[i];
                // 0.52 × 0.6 = 0.312 volume, full level within 3 m, max distance 30 m.
                var source = MakeSource(drip.gameObject, drips, 0.52f * 0.6f, 3f, 30f, loop: true);
                // Start offsets of 15 % and 60 % of the clip keep the two drips out of step; for a
                // 10 s clip, 1.5 s and 6 s.
                source.time = drips.length * (0.15f + 0.45f * i) % drips.length;
                source.Play();
            }
            Debug.Log($"[CLASSROOM] air: drone, souls, {owls} owl(s), {crows} crow(s), far howls, drips {(drips != null ? "on" : "missing")}");
        }

        /// <summary>
        /// The evil forest's ambience: the tension file, the souls, birds and howls at once; the rest comes in later and fades in.
        /// </summary>
        public static void AttachEvilForest(Transform parent, float half)
        {
            var go = new GameObject("EvilAmbience").transform;
            go.SetParent(parent, worldPositionStays: false);
            // Spots are drawn inside this radius, but RandomSpots rejects anything within 8 m of
            // the centre, so with half below 16 no forest spot can be placed.
            float r = half - 8f;   // inside the bounding wall
            // Null when the tension folder is empty; EvilCycle then schedules only the bed.
            AudioSource tension = TensionSource(go);
            LostSouls(go, 0.13f);

            // A null taken list means owls are spaced 20 m from each other but not from the crows.
            int owls = BirdSpots(go, OWLS, "Owl", RandomSpots(OWL_SPOTS, r, 4f, 12f, null, 20f),
                OWL_VOLUME, OWL_MIN, OWL_REACH, OWL_GAP_MIN, OWL_GAP_MAX, 2f, 15f);
            // Crows keep 25 m apart, give their first cry 2–15 s in, then wait 35–110 s between
            // cries.
            int crows = BirdSpots(go, CROWS, "Crow", RandomSpots(BIRD_SPOTS, r, 4f, 12f, null, 25f),
                BIRD_VOLUME, BIRD_MIN, BIRD_REACH, 35f, 110f, 2f, 15f);
            DistantHowls(go, 3f, 15f, 0.6f, 50f, 120f);
            Debug.Log($"[EVIL] birds in the dead trees: {owls} owl(s), {crows} crow(s)");
            // Everything parented under this root, the bed included, is faded in by EvilCycle once
            // BED_LAG has passed.
            var later = new GameObject("PreviousBed").transform;
            later.SetParent(go, worldPositionStays: false);
            // Null if the gallow folder is empty; EvilCycle checks for that.
            AudioSource bed = GallowBed(later);
            var cycle = go.gameObject.AddComponent<EvilCycle>();
            cycle.Tension = tension;
            cycle.Bed = bed;
            cycle.LaterRoot = later;
            // Runs once, from EvilCycle.Update, when BED_LAG is reached and before it collects the
            // sources to fade. Anything built here must sit under later, or it is not part of the
            // fade.
            cycle.Later = () =>
            {
                // Shared by both plant kinds, so slow and faster plants also keep 14 m from one
                // another.
                var taken = new List<Vector3>();
                int plants = AnchoredLoops(later, PLANTS,
                    RandomSpots(PLANT_SPOTS, r, 0.15f, 0.8f, taken, 14f));
                int faster = AnchoredLoops(later, PLANTS_FASTER,
                    RandomSpots(FASTER_SPOTS, r, 0.15f, 0.8f, taken, 14f));
                // Moans get their own list, so they can land next to plants.
                int moans = MoanSpots(later, RandomSpots(FOREST_MOAN_SPOTS, r, 0.5f, 4f, null, 30f));
                bool beasts = FloatingBed(later, outdoors: true);
                int addition = Addition(later);
                SculptureDrone(later, SCULPTURE_VOLUME);
                MagicBells(later);
                Debug.Log($"[EVIL] unseen life: {plants} plant spots, {faster} faster-plant spots, {moans} moan spots, beasts bed {(beasts ? "on" : "missing")}, {addition} stereo addition(s)");
            };
        }

        /// <summary>
        /// The tension file: a 2D player that EvilCycle plays once, at the start of the cycle.
        /// </summary>
        static AudioSource TensionSource(Transform root)
        {
            var clips = Resources.LoadAll<AudioClip>(TENSION);
            Debug.Log("[EVIL] tension: " + (clips.Length > 0 ? $"on, {clips[0].length:0.000} s" : "missing"));
            if (clips.Length == 0) return null;
            var go = new GameObject("Tension");
            go.transform.SetParent(root, worldPositionStays: false);
            var source = go.AddComponent<AudioSource>();
            source.clip = clips[0];
            source.loop = false;
            source.playOnAwake = false;
            source.spatialBlend = 0f;
            source.volume = GALLOW_VOLUME;
            var bound = go.AddComponent<BoundAudioSource>();
            bound.Bus = "Environment";
            bound.SetBaseline(GALLOW_VOLUME);
            return source;
        }



        /// <summary>The cave's air: the moan spots the caller passes, the floating bed, the stereo addition and the drone.</summary>
        public static void AttachCave(Transform parent, IList<Vector3> moanSpots)
        {
            var go = new GameObject("CaveUnseenLife").transform;
            go.SetParent(parent, worldPositionStays: false);
            int moans = MoanSpots(go, moanSpots);
            bool beasts = FloatingBed(go, outdoors: false);
            int addition = Addition(go);
            bool drone = CaveDrone(go);
            Debug.Log($"[CAVE] unseen life: {moans} moan spots, beasts bed {(beasts ? "on" : "missing")}, {addition} stereo addition(s), drone {(drone ? "on" : "missing")}");
        }

        /// <summary>One 2D looping drone under the whole cave, started at a random point.</summary>
        static bool CaveDrone(Transform root)
        {
            var clips = Resources.LoadAll<AudioClip>(DRONE);
            if (clips.Length == 0) { Debug.Log("[CAVE] nothing in " + DRONE); return false; }
            var go = new GameObject("CaveDrone");
            go.transform.SetParent(root, worldPositionStays: false);
            var source = go.AddComponent<AudioSource>();
            source.clip = clips[0];
            source.loop = true;
            source.playOnAwake = false;
            source.spatialBlend = 0f;
            source.volume = DRONE_VOLUME;
            var bound = go.AddComponent<BoundAudioSource>();
            bound.Bus = "Environment";
            bound.SetBaseline(DRONE_VOLUME);
            // A random start, so each load begins the drone at a different point.
            source.time = UnityEngine.Random.Range(0f, source.clip.length);
            source.Play();
            return true;
        }

        /// <summary>The sculpture's drone: three 2D voices taking turns through the folder's clips, so their swells overlap.</summary>
        static void SculptureDrone(Transform root, float volume = 0.08f)
        {
            var clips = Resources.LoadAll<AudioClip>(SCULPTURE);
            if (clips.Length == 0) { Debug.Log("[EVIL] nothing in " + SCULPTURE); return; }
            var go = new GameObject("SculptureDrone");
            go.transform.SetParent(root, worldPositionStays: false);
            // Three non-looping voices. OverlappingSwells picks clips for them and starts each one
            // before the previous swell ends.
            var voices = new AudioSource[3];
            for (int i = 0; i < voices.Length; i++)
            {
                var voice = new GameObject("Swell_" + i).transform;
                voice.SetParent(go.transform, worldPositionStays: false);
                var source = voice.gameObject.AddComponent<AudioSource>();
                source.playOnAwake = false;
                source.loop = false;
                source.spatialBlend = 0f;   // 2D
                source.volume = volume;
                var bound = voice.gameObject.AddComponent<BoundAudioSource>();
                bound.Bus = "Environment";
                bound.SetBaseline(volume);
                voices[i] = source;
            }
            var swells = go.AddComponent<OverlappingSwells>();
            swells.Voices = voices;
            swells.Clips = clips;
            Debug.Log("[EVIL] sculpture drone on");
        }

        static int Addition(Transform root) => Addition(root, ADDITION, ADDITION_VOLUME);

        /// <summary>
        /// A quiet 2D stereo layer: one player on which StereoNowAndThen plays the folder's clips now and then.
        /// </summary>
        static int Addition(Transform root, string folder, float volume)
        {
            var clips = Resources.LoadAll<AudioClip>(folder);
            if (clips.Length == 0) { Debug.Log("[EVIL] nothing in " + folder); return 0; }
            {
                var go = new GameObject("AmbienceAddition");
                go.transform.SetParent(root, worldPositionStays: false);
                var source = go.AddComponent<AudioSource>();
                source.playOnAwake = false;
                source.loop = false;
                source.spatialBlend = 0f;
                source.volume = volume;
                var bound = go.AddComponent<BoundAudioSource>();
                bound.Bus = "Environment";
                bound.SetBaseline(volume);
                var play = go.AddComponent<StereoNowAndThen>();
                play.Source = source;
                play.Clips = clips;
            }
            // Returns the number of clips, not players: one player is built however many clips
            // there are.
            return clips.Length;
        }

        /// <summary>
        /// Random spots within r of the centre, at least 8 m out, kept apart from one another and from the spots already taken.
        /// </summary>
        static List<Vector3> RandomSpots(int count, float r, float y0, float y1, List<Vector3> taken, float apart)
        {
            // The caller's list is added to, so passing one list to several calls keeps all their
            // spots apart.
            taken ??= new List<Vector3>();
            var spots = new List<Vector3>();
            // Stops after count × 60 draws, e.g. 1080 for 18 plants, so a crowded or small area
            // yields fewer spots than asked; callers log the real count.
            for (int tries = 0; spots.Count < count && tries < count * 60; tries++)
            {
                Vector2 p = Random.insideUnitCircle * r;
                // Keeps a clear 8 m circle at the centre.
                if (p.magnitude < 8f) continue;
                var at = new Vector3(p.x, Random.Range(y0, y1), p.y);
                bool free = true;
                foreach (var o in taken)
                    if (Flat(at - o) < apart) { free = false; break; }
                if (!free) continue;
                spots.Add(at);
                taken.Add(at);
            }
            return spots;
        }

        static float Flat(Vector3 v) => new Vector2(v.x, v.z).magnitude;

        /// <summary>Real loops in fixed places, each playing only while the listener is in earshot.</summary>
        static int AnchoredLoops(Transform root, string folder, List<Vector3> spots)
        {
            var clips = Resources.LoadAll<AudioClip>(folder);
            if (clips.Length == 0) { Debug.Log("[EVIL] nothing in " + folder); return 0; }
            string kind = Path.GetFileName(folder);
            for (int i = 0; i < spots.Count; i++)
            {
                var go = new GameObject($"{kind}_{i}");
                go.transform.SetParent(root, worldPositionStays: false);
                go.transform.position = spots[i];
                // Clips are dealt out in turn; with fewer clips than spots they repeat.
                var source = MakeSource(go, clips[i % clips.Length], PLANT_VOLUME, PLANT_MIN, PLANT_REACH, loop: true);
                // A ±5 % pitch spread, so spots sharing a clip don't sound identical.
                source.pitch = Random.Range(0.95f, 1.05f);
                go.AddComponent<EarshotLoop>().Source = source;
            }
            return spots.Count;
        }

        /// <summary>Birds set in fixed places, each crying on its own schedule.</summary>
        static int BirdSpots(Transform root, string folder, string kind, IList<Vector3> spots,
            float volume, float min, float reach, float gapMin, float gapMax,
            float firstMin, float firstMax)
        {
            var clips = Resources.LoadAll<AudioClip>(folder);
            if (clips.Length == 0) { Debug.Log("[EVIL] nothing in " + folder); return 0; }
            for (int i = 0; i < spots.Count; i++)
            {
                var go = new GameObject(kind + "_" + i);
                go.transform.SetParent(root, worldPositionStays: false);
                go.transform.position = spots[i];
                // The source is built with the first clip; MoanSpot gets the whole folder as
                // Cries.
                var source = MakeSource(go, clips[0], volume, min, reach, loop: false);
                var talker = go.AddComponent<MoanSpot>();
                talker.Source = source;
                talker.Cries = clips;
                talker.GapMin = gapMin;
                talker.GapMax = gapMax;
                talker.FirstMin = firstMin;
                talker.FirstMax = firstMax;
            }
            return spots.Count;
        }

        /// <summary>Creatures that are not here: moan sounds set in fixed spots, each on its own schedule.</summary>
        static int MoanSpots(Transform root, IList<Vector3> spots)
        {
            var clips = Resources.LoadAll<AudioClip>(MOANS);
            if (clips.Length == 0) { Debug.Log("[EVIL] nothing in " + MOANS); return 0; }
            for (int i = 0; i < spots.Count; i++)
            {
                var go = new GameObject("UnseenMoan_" + i);
                go.transform.SetParent(root, worldPositionStays: false);
                go.transform.position = spots[i];
                // Unlike BirdSpots, no gap or first-cry times are set here.
                var source = MakeSource(go, clips[0], MOAN_VOLUME, MOAN_MIN, MOAN_REACH, loop: false);
                var talker = go.AddComponent<MoanSpot>();
                talker.Source = source;
                talker.Cries = clips;
            }
            return spots.Count;
        }

        /// <summary>Two bell voices on an anchor that follows the listener, circling on opposite sides in opposite directions.</summary>
        static void MagicBells(Transform root)
        {
            var clips = Resources.LoadAll<AudioClip>(BELLS);
            // Prefers OpenAlOutput.Ears and falls back to the first AudioListener; with neither,
            // no bells are built.
            var ears = OpenAlOutput.Ears != null ? OpenAlOutput.Ears : UnityEngine.Object.FindFirstObjectByType<AudioListener>()?.transform;
            Debug.Log("[EVIL] magic bells: " + (clips.Length > 0 ? "on" : "missing"));
            if (clips.Length == 0 || ears == null) return;
            var anchor = new GameObject("MagicBells");
            anchor.transform.SetParent(root, worldPositionStays: false);
            anchor.AddComponent<FollowPositionOnly>().Target = ears;
            for (int i = 0; i < 2; i++)
            {
                var go = new GameObject("MagicBells_" + (i + 1));
                go.transform.SetParent(anchor.transform, worldPositionStays: false);
                var fly = go.AddComponent<FloatAround>();
                // Start angles of 120° and 300°, opposite each other, circling in opposite
                // directions.
                fly.StartAngle = i * 180f + 120f;   // to either side
                fly.Direction = i == 0 ? -1f : 1f;
                fly.MinRadius = 10f;
                fly.MaxRadius = 20f;
                fly.MinHeight = 1f;
                fly.MaxHeight = 7f;
                fly.MinSpeed = 2f;
                fly.MaxSpeed = 6f;
                fly.MinTurnGap = 50f;
                fly.MaxTurnGap = 120f;
                var source = MakeSource(go, clips[0], BELLS_VOLUME, 6f, 45f, loop: true);
                // Offsets of 10 % and 60 % into the clip keep the two bells out of step; for a 4 s
                // clip, 0.4 s and 2.4 s.
                source.time = clips[0].length * (0.1f + 0.5f * i) % clips[0].length;
                source.Play();
            }
        }

        /// <summary>A pack at the horizon: one source the caller sets up for DistantCalls to play the howls on.
        /// FirstMin/FirstMax set the first cry's moment; GapMin/GapMax the gaps after it.</summary>
        static void DistantHowls(Transform root, float firstMin = 25f, float firstMax = 60f,
            float volume = 0.6f, float gapMin = 50f, float gapMax = 120f)
        {
            var clips = Resources.LoadAll<AudioClip>(HOWLS);
            Debug.Log($"[EVIL] distant howls: {clips.Length} clip(s)");
            if (clips.Length == 0) return;
            var go = new GameObject("DistantHowls");
            go.transform.SetParent(root, worldPositionStays: false);
            var calls = go.AddComponent<DistantCalls>();
            calls.Clips = clips;
            calls.FirstMin = firstMin;
            calls.FirstMax = firstMax;
            calls.GapMin = gapMin;
            calls.GapMax = gapMax;
            calls.Source = MakeSource(go, clips[0], volume, 8f, 95f, loop: false);
        }

        // The pitch of each lost soul's voice.
        static readonly float[] SOUL_TONES = { 1f, 0.87f, 1.14f };

        /// <summary>Three voices of the souls clip on an anchor that follows the listener, each circling at its own pitch; the third floats vertically.</summary>
        static void LostSouls(Transform root, float volume = 0.13f)
        {
            var clips = Resources.LoadAll<AudioClip>(SOULS);
            var ears = OpenAlOutput.Ears != null ? OpenAlOutput.Ears : UnityEngine.Object.FindFirstObjectByType<AudioListener>()?.transform;
            Debug.Log("[EVIL] lost souls: " + (clips.Length > 0 ? $"on, {SOUL_TONES.Length} voices" : "missing"));
            if (clips.Length == 0 || ears == null) return;
            var anchor = new GameObject("LostSouls");
            anchor.transform.SetParent(root, worldPositionStays: false);
            anchor.AddComponent<FollowPositionOnly>().Target = ears;
            for (int i = 0; i < SOUL_TONES.Length; i++)
            {
                var go = new GameObject("LostSoul_" + (i + 1));
                go.transform.SetParent(anchor.transform, worldPositionStays: false);
                var drift = go.AddComponent<FloatAround>();
                if (i == 2)
                {
                    drift.Mode = FloatAround.FloatMode.Vertical;
                    drift.MinRadius = 6f;
                    drift.MaxRadius = 12f;
                    drift.LateralOffset = 2f;
                }
                else
                {
                    drift.MinRadius = 8f;
                    drift.MaxRadius = 18f;
                    // The two horizontal souls circle at different heights: -1 to 6 m and 2 to 10
                    // m from the anchor.
                    drift.MinHeight = i == 0 ? -1f : 2f;
                    drift.MaxHeight = i == 0 ? 6f : 10f;
                }
                // Start angles of 30°, 150° and 270°, with alternating directions (+, −, +).
                drift.StartAngle = i * 120f + 30f;   // diagonal offsets
                drift.Direction = i % 2 == 0 ? 1f : -1f;
                drift.MinSpeed = 3f;
                drift.MaxSpeed = 8f;
                drift.MinTurnGap = 40f;
                drift.MaxTurnGap = 100f;
                var source = MakeSource(go, clips[0], volume, 6f, 45f, loop: true);
                source.pitch = SOUL_TONES[i];
                // Offsets of 5 %, 38 % and 71 % of the clip; with a 10 s clip, 0.5 s, 3.8 s and
                // 7.1 s.
                source.time = clips[0].length * (0.05f + 0.33f * i) % clips[0].length;
                source.Play();
            }
        }

        /// <summary>The looping 2D gallow bed; EvilCycle schedules it and fades it in.</summary>
        static AudioSource GallowBed(Transform root)
        {
            var clips = Resources.LoadAll<AudioClip>(GALLOW);
            Debug.Log("[EVIL] gallow bed: " + (clips.Length > 0 ? $"on, {clips[0].channels} channel(s)" : "missing"));
            if (clips.Length == 0) return null;
            var go = new GameObject("GallowBed");
            go.transform.SetParent(root, worldPositionStays: false);
            var source = go.AddComponent<AudioSource>();
            source.clip = clips[0];
            source.loop = true;
            source.playOnAwake = false;
            source.spatialBlend = 0f;   // 2D
            // EvilCycle sets the baseline to 0 in Start and fades it up to its own
            // GallowBedVolume.
            source.volume = GALLOW_VOLUME;   // stands until EvilCycle sets the fade
            var bound = go.AddComponent<BoundAudioSource>();
            bound.Bus = "Environment";
            bound.SetBaseline(GALLOW_VOLUME);
            return source;
        }

        /// <summary>
        /// One player per file in the folder, on an anchor that follows the listener, each circling at its own range,
        /// height, angle and speed, so the pack is heard all around the listener.
        /// </summary>
        static bool FloatingBed(Transform root, bool outdoors)
        {
            var clips = Resources.LoadAll<AudioClip>(BEASTS);
            if (clips.Length == 0) { Debug.Log("[EVIL] nothing in " + BEASTS); return false; }
            var ears = OpenAlOutput.Ears != null ? OpenAlOutput.Ears : UnityEngine.Object.FindFirstObjectByType<AudioListener>()?.transform;
            if (ears == null) { Debug.LogWarning("[EVIL] no listener: beasts bed silent"); return false; }
            var anchor = new GameObject("UnseenBeastsBed");
            anchor.transform.SetParent(root, worldPositionStays: false);
            anchor.AddComponent<FollowPositionOnly>().Target = ears;
            // The ordinal name sort fixes which clip gets which start angle and direction.
            Array.Sort(clips, (a, b) => string.CompareOrdinal(a.name, b.name));
            for (int i = 0; i < clips.Length; i++)
            {
                var go = new GameObject(clips[i].name);
                go.transform.SetParent(anchor.transform, worldPositionStays: false);
                var fly = go.AddComponent<FloatAround>();
                // Angles run 60°, 240°, 420° (= 60°) and so on, so with more than two clips the
                // voices share start angles.
                fly.StartAngle = i * 180f + 60f;   // spread the pack around the head
                fly.Direction = i % 2 == 0 ? 1f : -1f;
                fly.MinRadius = outdoors ? 9f : 6f;
                fly.MaxRadius = outdoors ? 18f : 11f;
                fly.MinHeight = -0.5f;
                fly.MaxHeight = outdoors ? 5f : 3f;
                fly.MinSpeed = 3f;
                fly.MaxSpeed = 9f;
                fly.MinTurnGap = 45f;
                fly.MaxTurnGap = 110f;
                var source = MakeSource(go, clips[i], BED_VOLUME, 6f, 45f, loop: true);
                source.time = UnityEngine.Random.Range(0f, clips[i].length);
                source.Play();
            }
            return true;
        }

        /// <summary>A 3D player with logarithmic rolloff on the environment bus, with reverb send where a spatial voice is available.</summary>
        static AudioSource MakeSource(GameObject go, AudioClip clip, float volume,
            float min, float max, bool loop)
        {
            var source = go.AddComponent<AudioSource>();
            source.clip = clip;
            source.loop = loop;
            source.playOnAwake = false;
            // Fully 3D with Doppler off, so the drifting floaters don't bend in pitch as they
            // move.
            source.spatialBlend = 1f;
            source.rolloffMode = AudioRolloffMode.Logarithmic;
            source.minDistance = min;
            source.maxDistance = max;
            source.volume = volume;
            source.dopplerLevel = 0f;

            source.spatialize = true;
            source.spatializePostEffects = false;
            var bound = go.AddComponent<BoundAudioSource>();
            bound.Bus = "Environment";
            bound.SetBaseline(volume);
            // The reverb send is set only when SpatialSource.Ensure returns a voice.
            if (SpatialSource.Ensure(source) is { } spatial) spatial.ReverbSend = true;
            return source;
        }
    }
}
