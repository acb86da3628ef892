using UnityEngine;
using PathwayToMiririx.Audio;
using PathwayToMiririx.Game;

namespace PathwayToMiririx.Scenes
{
    /// <summary>
    /// Builds the harbour battle zone when the scene starts. `Start` creates `_k` first because
    /// `Build`, `Sounds`, `FloatingBreeze`, `Boat` and `Prop` all read `_k` or `_k.Root`. It then
    /// builds the geometry, then the sounds, places the player, shows the opening line and finally
    /// attaches the battle director.
    /// </summary>
    public sealed class BattleHarbourController : MonoBehaviour
    {
        /// <summary>
        /// Shared by every helper in this class and null until `Start` assigns it, so none of them
        /// may run earlier.
        /// </summary>
        ZoneKit _k;

        /// <summary>
        /// Centre x of each pier. `Build` and `Sounds` both loop over this array, but `craneSets`
        /// in `Sounds` has exactly three entries indexed by pier, so adding a pier also needs a
        /// fourth crane pair or that loop throws.
        /// </summary>
        private static readonly float[] Piers = { -60f, 0f, 60f };
        /// <summary>
        /// Piers run from the quay edge at z = 0 out to z = -PIER_LEN over the sea. PIER_HALF is
        /// half the width, so each pier is 6 wide.
        /// </summary>
        private const float PIER_LEN = 55f, PIER_HALF = 3f;
        /// <summary>
        /// Centre x of the breakwater. Its walls at x = 111 and 119, and the shoreline walls that
        /// stop at 111 and resume at 119, are written as literals equal to BREAK_X ∓ 4, so changing
        /// this alone misaligns them.
        /// </summary>
        private const float BREAK_X = 115f;

        void Start()
        {
            _k = new ZoneKit(new GameObject("BattleHarbour").transform);
            MiririxBattle.EnterZone(BattleZone.Harbour, "The harbour", new Vector3(0, 0, 25), 150f);
            Footsteps.DefaultSurfaceOverride = null;
            ZoneKit.Atmosphere(new Color(0.29f, 0.3f, 0.32f), new Color(0.20f, 0.21f, 0.23f), 0.007f,
                new Color(0.75f, 0.70f, 0.65f), 0.6f);
            Build();
            Sounds();
            // With no tagged player the scene still builds and nothing is placed. The spawn point
            // matches the road place marker set in `Build`, at the inland end of the map.
            var player = GameObject.FindGameObjectWithTag("Player");
            if (player != null)
                CastleHunt.Place(player.transform, new Vector3(0, 1f, 128f), 180f);
            StartCoroutine(ZoneKit.Say("The harbour. The docks lie straight ahead."));
            // Attached last, once the geometry and sounds already exist under the root.
            BattleDirector.Attach(gameObject);
        }

        /// <summary>
        /// Lays out the zone on x (across) and z (inland is positive, the sea lies at negative z,
        /// and the quay edge is z = 0), then walls the walkable area.
        /// </summary>
        void Build()
        {
            var k = _k;
            // ground
            GroundLook.Keep(k.Block("Land", new Vector3(0, -0.25f, 75f), new Vector3(300f, 0.5f, 150f),
                new Color(0.27f, 0.25f, 0.23f), solid: true), GroundLook.Kind.Earth, 2.2f, 4.5f);
            // Land tops out at y = 0, so the quay and road are raised a hundredth or so to draw
            // above it rather than flicker through it.
            GroundLook.Keep(k.Block("Quay", new Vector3(0, 0.01f, 6), new Vector3(260, 0.02f, 12),
                new Color(0.34f, 0.33f, 0.33f)), GroundLook.Kind.Cobble, 2.0f, 0f);
            // Centred at z = -150 with depth 300, so the water spans z = 0 to -300 seaward of the
            // quay, with its top at y = -0.3, below the land.
            k.Block("Sea", new Vector3(0, -0.4f, -150), new Vector3(700, 0.2f, 300), ZoneKit.Water);
            GroundLook.Keep(k.Block("Road", new Vector3(0, 0.012f, 85f), new Vector3(8, 0.02f, 110),
                new Color(0.30f, 0.27f, 0.23f)), GroundLook.Kind.Mud, 2.2f, 0f);
            // Spans x = -130 to -114, just outside the west bound wall at -112.
            k.Block("RiverMouth", new Vector3(-122, 0.015f, 75), new Vector3(16, 0.02f, 150), ZoneKit.Water);

            // piers, each with boats and crates
            var gaps = new System.Collections.Generic.List<(float, float)>();
            // Collects open stretches of shoreline between piers. With piers at -60, 0 and 60 this
            // gives (-110, -63), (-57, -3) and (3, 57), then (63, 111) after the loop. Each pier's
            // own width is skipped so the player can step onto it.
            float strip = -110f;
            foreach (float cx in Piers)
            {
                gaps.Add((strip, cx - PIER_HALF));
                strip = cx + PIER_HALF;
                // Centred at z = -PIER_LEN/2, so the deck runs from 0 to -55.
                k.Block("Pier", new Vector3(cx, 0.05f, -PIER_LEN / 2f), new Vector3(PIER_HALF * 2, 0.3f, PIER_LEN),
                    ZoneKit.Wood, solid: true);
                // Walls on both long sides and the far end only. The shore end stays open,
                // matching the gap left in the shoreline.
                k.Wall(new Vector3(cx - PIER_HALF, 0), new Vector3(cx - PIER_HALF, 0, -PIER_LEN));
                k.Wall(new Vector3(cx + PIER_HALF, 0), new Vector3(cx + PIER_HALF, 0, -PIER_LEN));
                k.Wall(new Vector3(cx - PIER_HALF, 0, -PIER_LEN), new Vector3(cx + PIER_HALF, 0, -PIER_LEN));
                // bollards
                for (float z = -6; z > -PIER_LEN; z -= 10f)
                    k.Cylinder("Bollard", new Vector3(cx + PIER_HALF - 0.4f, 0.5f, z), new Vector3(0.4f, 0.35f, 0.4f), ZoneKit.DarkStone);
                // a big pinisi moored alongside
                if (Models.Spawn("Harbour/Pinisi", k.Root, new Vector3(cx + PIER_HALF + 3.4f, -2.1f, -30),
                        cx < 0 ? 88f : cx > 0 ? 92f : 90f, 0.6f) == null)
                {
                    k.Block("Hull", new Vector3(cx + PIER_HALF + 4.5f, 0.6f, -30), new Vector3(7f, 3.2f, 28f),
                        new Color(0.2f, 0.14f, 0.1f));
                    k.Cylinder("Mast", new Vector3(cx + PIER_HALF + 4.5f, 11f, -28), new Vector3(0.45f, 9f, 0.45f), ZoneKit.Wood);
                }
                // small boats tied close to the pier
                Boat("Harbour/boat-row-small", new Vector3(cx - PIER_HALF - 1.6f, -0.45f, -14), 3.5f, 4f);
                Boat("Harbour/boat-fishing-small", new Vector3(cx - PIER_HALF - 2.4f, -0.45f, -30), 6f, -5f);
                Boat("Harbour/boat-row-large", new Vector3(cx - PIER_HALF - 1.8f, -0.45f, -44), 4.5f, 8f);
                Prop("Barrel", new Vector3(cx - PIER_HALF + 0.8f, 0.2f, -10), 1.1f);
                Prop("Barrel", new Vector3(cx - PIER_HALF + 0.9f, 0.2f, -11.2f), 1.1f);
                Prop("Harbour/crate", new Vector3(cx - PIER_HALF + 0.9f, 0.2f, -24), 1.0f);
                Prop("Harbour/crate", new Vector3(cx - PIER_HALF + 0.8f, 0.2f, -38), 1.0f);
            }
            // Closes the last stretch at x = 111, where the breakwater's west wall begins.
            gaps.Add((strip, 111f));
            // the shoreline between the piers
            foreach (var (a, b) in gaps)
                k.Wall(new Vector3(a, 0), new Vector3(b, 0));
            // Shoreline from the breakwater's east wall at 119 to the east bound at 140.
            k.Wall(new Vector3(119, 0), new Vector3(140, 0));

            // breakwater to the lighthouse over the open water, with a lit tower
            k.Block("Breakwater", new Vector3(BREAK_X, 0.05f, -46), new Vector3(8f, 0.3f, 92f), ZoneKit.DarkStone, solid: true);
            // The block covers z = 0 to -92, and these walls enclose it out to -94, leaving its
            // shore end open.
            k.Wall(new Vector3(111, 0), new Vector3(111, 0, -94));
            k.Wall(new Vector3(119, 0), new Vector3(119, 0, -94));
            k.Wall(new Vector3(111, 0, -94), new Vector3(119, 0, -94));
            k.Cylinder("Lighthouse", new Vector3(BREAK_X, 12f, -88), new Vector3(7f, 12f, 7f), new Color(0.5f, 0.48f, 0.45f), true);
            k.Cylinder("LanternRoom", new Vector3(BREAK_X, 25f, -88), new Vector3(5, 1.2f, 5), ZoneKit.DarkStone);
            // Parented with local values kept, then given a world position, so it lands at the
            // lantern room whatever transform the root has.
            var lamp = new GameObject("Beacon");
            lamp.transform.SetParent(k.Root, false);
            lamp.transform.position = new Vector3(BREAK_X, 25.6f, -88);
            var flame = Resources.Load<Material>("Visual/VillageGlow");
            // The flame is only added if the material loads, but the fire light below is added
            // either way.
            if (flame != null) PathwayToMiririx.Scenes.ForestVillages.Bonfire(lamp.transform, flame);
            k.FireLight(new Vector3(BREAK_X, 26.5f, -88), 40f);

            k.Place("The docks.", "docks", PlaceTier.Vital, new Vector3(0, 0, -4), 8f, 10f);
            k.Place("The ships.", "ships", PlaceTier.Vital, new Vector3(60, 0, -30), 5f, 6f);
            k.Place("The lighthouse.", "lighthouse", PlaceTier.Vital, new Vector3(BREAK_X, 0, -80), 6f, 7f);
            k.Place("The road to the city.", "road", PlaceTier.Land, new Vector3(0, 0, 128), 8f, 10);

            // warehouses
            var stone = new Color(0.42f, 0.40f, 0.37f);
            k.Building("The west warehouse.", "warehouse", PlaceTier.Vital, new Vector3(-38, 0, 30), new Vector3(26, 10, 14),
                Vector3.back, stone, ZoneKit.Roof);
            k.Building("The east warehouse.", "warehouse", PlaceTier.Vital, new Vector3(38, 0, 30), new Vector3(26, 10, 14),
                Vector3.back, stone, ZoneKit.Roof);
            k.Building("The north warehouse.", "warehouse", PlaceTier.Vital, new Vector3(-38, 0, 80), new Vector3(26, 10, 16),
                Vector3.right, stone, ZoneKit.Roof);
            k.Building("The harbourmaster's house.", "harbourmaster", PlaceTier.HomesTrade,
                new Vector3(88, 0, 30), new Vector3(14, 8, 12), Vector3.back, new Color(0.5f, 0.45f, 0.38f), ZoneKit.Roof);
            // market stalls
            for (int i = 0; i < 6; i++)
            {
                // Lays the stalls out in a 3-by-2 grid: i % 3 picks x = -92, -83 or -74, and i / 3
                // picks z = 22 or 32. For example, i = 4 gives (-83, 0, 32). The fish market
                // marker below uses the middle column.
                var p = new Vector3(-92 + i % 3 * 9f, 0, 22 + i / 3 * 10f);
                k.Block("Stall", p + Vector3.up * 0.5f, new Vector3(4, 1, 2), ZoneKit.Wood, solid: true);
                k.Block("Awning", p + Vector3.up * 2.6f, new Vector3(5, 0.15f, 3), new Color(0.35f, 0.22f, 0.18f));
            }
            k.Place("The fish market.", "fish market", PlaceTier.HomesTrade, new Vector3(-83, 0, 16), 7f, 10);

            // the outer bounds
            k.Wall(new Vector3(-112, 0), new Vector3(-112, 0, 140));
            k.Wall(new Vector3(140, 0), new Vector3(140, 0, 140));
            k.Wall(new Vector3(-112, 0, 140), new Vector3(140, 0, 140));
            // The short piece from -112 to -110 joins the west bound to the start of the first
            // shoreline gap.
            k.Wall(new Vector3(-112, 0), new Vector3(-110, 0));
        }

        /// <summary>A breeze that drifts around the listener instead of sitting
        /// at one fixed spot.</summary>
        void FloatingBreeze(AudioClip clip)
        {
            // With no clip, the method ends before any objects are created.
            if (clip == null) { Debug.LogWarning("[HARBOUR] no breeze"); return; }
            var listener = Object.FindFirstObjectByType<AudioListener>();
            // Prefers the ears exposed by `OpenAlOutput`, then the first `AudioListener`. If
            // neither exists, the holder gets no follow target and stays where it was placed under
            // the root.
            Transform ear = PathwayToMiririx.Audio.OpenAlOutput.Ears != null
                ? PathwayToMiririx.Audio.OpenAlOutput.Ears
                : listener != null ? listener.transform : null;
            // Two levels: the holder tracks the ear's position, and the child below it wanders
            // within the radius, height, speed and turn-gap ranges set on `FloatAround`.
            var holder = new GameObject("HarbourBreeze");
            holder.transform.SetParent(_k.Root, false);
            if (ear != null) holder.AddComponent<PathwayToMiririx.Audio.FollowPositionOnly>().Target = ear;
            var breathing = new GameObject("Breeze");
            breathing.transform.SetParent(holder.transform, false);
            var float_ = breathing.AddComponent<PathwayToMiririx.Audio.FloatAround>();
            float_.MinRadius = 6f; float_.MaxRadius = 11f;
            float_.MinHeight = 0.5f; float_.MaxHeight = 3f;
            float_.MinSpeed = 5f; float_.MaxSpeed = 12f;
            float_.MinTurnGap = 30f; float_.MaxTurnGap = 70f;
            var source = breathing.AddComponent<AudioSource>();
            source.clip = clip;
            source.loop = true;
            source.playOnAwake = false;
            source.spatialBlend = 1f;
            source.rolloffMode = AudioRolloffMode.Logarithmic;
            source.minDistance = 12f;
            source.maxDistance = 60f;
            source.spatialize = true;
            source.spatializePostEffects = false;
            // Doppler is off because a source that keeps moving would otherwise shift in pitch.
            source.dopplerLevel = 0f;
            PathwayToMiririx.Audio.SpatialSource.Ensure(source);
            var bound = breathing.AddComponent<PathwayToMiririx.Audio.BoundAudioSource>();
            bound.Bus = "Environment";
            bound.SetBaseline(0.6f);
            source.Play();
            // Set after `Play` so each run starts at a random point within the first 90% of the
            // loop.
            source.time = Random.Range(0f, clip.length * 0.9f);
        }

        /// <summary>A boat of a known model and length, resting on the water. If a
        /// model does not load, no empty placeholder box is put in its place.</summary>
        void Boat(string model, Vector3 at, float length, float yaw)
        {
            // A zero size ends the call, so no object is created for that boat.
            var b = Models.Size(model);
            if (b == Vector3.zero) return;
            // Scales the larger horizontal extent to the requested length. For example, a model 7
            // long and 2 wide at length 3.5 gets scale 0.5. The 0.1 floor keeps a near-flat model
            // from producing a huge scale.
            Models.Spawn(model, _k.Root, at, yaw, length / Mathf.Max(0.1f, Mathf.Max(b.x, b.z)));
        }

        /// <summary>A cargo model of a known height.</summary>
        void Prop(string model, Vector3 at, float height)
        {
            var b = Models.Size(model);
            if (b == Vector3.zero) return;
            // The yaw is derived from z, so each prop has a fixed but varied turn, for example z =
            // -10 gives -370°. Scale fits the model's height to `height`.
            Models.Spawn(model, _k.Root, at, at.z * 37f, height / Mathf.Max(0.1f, b.y));
        }

        /// <summary>
        /// Places all ambient sound under the zone root, mostly on the "Environment" bus, with the
        /// fire and warehouse creaks on "SFX".
        /// </summary>
        void Sounds()
        {
            var ctr = _k.Root;
            // lapping along the quay
            int n = 1;
            // `n++` inside the interpolated path numbers the five lap clips 1 to 5 in array order.
            foreach (float x in new[] { -95f, -45f, 5f, 55f, 100f })
                PlaceSound.Loop(ctr, "Waves", ZoneKit.Clip($"Audio/Ambiance/Battle/Harbour_Lap_{n++}"),
                    new Vector3(x, 0, -6), 0.8f, 12f, 90f, "Environment");
            // creaking beside each pier
            for (int i = 0; i < Piers.Length; i++)
            {
                // Sits 2 beyond the pier's +x edge, on the pinisi side.
                float x = Piers[i] + PIER_HALF + 2f;
                PlaceSound.Sparse(this, ctr, "DockCreak", ZoneKit.Clip($"Audio/Ambiance/Battle/Harbour_Creak_{i + 1}"),
                    new Vector3(x, 2f, -30f), 0.85f, 8f, 70f, "Environment", 2f, 7);
            }
            // a breeze drifting around the listener
            FloatingBreeze(ZoneKit.Clip("Audio/Ambiance/Battle/Harbour_Breeze"));
            // scattered labour along the quay
            foreach (var (i, x, z) in new[] {
                         (1, -85f, 9f), (2, -25f, 10f), (3, 35f, 9f), (1, 90f, 10f),
                         (4, -40f, 4f), (5, -72f, 3f), (6, 12f, 3f), (7, 72f, 3f), (8, 25f, 6f)})
                PlaceSound.Sparse(this, ctr, "Labour",
                    ZoneKit.Clip($"Audio/Ambiance/Battle/Harbour_Labour_{i}"),
                    new Vector3(x, 1.4f, z), 0.85f, 10f, 60f,
                    "Environment", 6, 22);
            // hoists beside each pier
            var craneSets = new[] { (1, 4), (2, 5), (3, 1) };
            for (int i = 0; i < Piers.Length; i++)
            {
                // Each pier takes its own pair of hoist clip numbers, played at two depths along
                // the pier.
                var (a, b) = (craneSets[i].Item1, craneSets[i].Item2);
                float x = Piers[i] + PIER_HALF + 2f;
                PlaceSound.Sparse(this, ctr, "Hoist",
                    ZoneKit.Clip($"Audio/Ambiance/Battle/Harbour_Hoist_{a}"),
                    new Vector3(x, 6f, -20f), 0.85f, 8f, 60f, "Environment", 8, 28);
                PlaceSound.Sparse(this, ctr, "Hoist",
                    ZoneKit.Clip($"Audio/Ambiance/Battle/Harbour_Hoist_{b}"),
                    new Vector3(x, 6f, -40f), 0.85f, 8f, 60f, "Environment", 8, 28);
            }
            // gulls over the water
            PlaceSound.Sparse(this, ctr, "Gull", ZoneKit.Clip("Audio/Ambiance/Battle/Harbour_Gull"),
                new Vector3(-50f, 14f, -40f), 0.9f, 15f, 200f, "Environment", 5, 14);
            // These ten positions take clips `Harbour_Gull_2` to `Harbour_Gull_11`, with a longer
            // wait range than the single unnumbered gull above.
            var gulls = new[] {
                new Vector3(20, 18, -60), new Vector3(90, 16, -30), new Vector3(-100, 20, -55),
                new Vector3(-20, 24, -20), new Vector3(60, 22, -70), new Vector3(-75, 15, -12),
                new Vector3(10, 14, -35), new Vector3(110, 18, -10),
                new Vector3(-35, 26, 8), new Vector3(45, 20, 6)};
            for (int i = 0; i < gulls.Length; i++)
                PlaceSound.Sparse(this, ctr, "Gull",
                    ZoneKit.Clip($"Audio/Ambiance/Battle/Harbour_Gull_{i + 2}"), gulls[i], 0.9f, 15f, 200f,
                    "Environment", 15, 45);
            // the fish market
            PlaceSound.Loop(ctr, "FishMarket", ZoneKit.Clip("Audio/Ambiance/Villages/Village_Life_1"),
                new Vector3(-83, 2, 27), 0.5f, 6f, 120f, "Environment");
            PlaceSound.Loop(ctr, "LighthouseFire", ZoneKit.Clip("Audio/Ambiance/Battle/Fire_Crackle"),
                new Vector3(BREAK_X, 25, -88), 0.6f, 10f, 260f, "SFX");
            // Loaded once and shared by all three warehouse points.
            var creakClip = ZoneKit.Clip("Audio/Ambiance/Battle/Granary_Creak");
            foreach (var w in new[] { new Vector3(-38, 1.5f, 21), new Vector3(38, 1.5f, 21), new Vector3(-23, 1.5f, 80) })
                PlaceSound.Loop(ctr, "WarehouseCreak", creakClip, w, 0.35f, 3f, 70f, "SFX");
        }
    }

    /// <summary>
    /// Keeps the player camera behind and above the head, pulled in short of anything solid,
    /// smoothed over time and expressed in the player's local space.
    /// </summary>
    public sealed class CameraKeeper : MonoBehaviour
    {
        /// <summary>
        /// Read once when the type is first used, so adding "-camlog" later in a run has no effect.
        /// </summary>
        private static readonly bool LogMotion =
            System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-camlog") >= 0;
        UnityEngine.Vector3 _vel;
        /// <summary>
        /// Only the first 16 hits of each cast are considered.
        /// </summary>
        readonly RaycastHit[] _hits = new RaycastHit[16];
        const float PROBE_RADIUS = 0.30f;
        const float HEAD = 1.7f;
        const float FOLLOW_SECONDS = 0.18f;
        Transform _player;
        /// <summary>
        /// Static, so one value is shared by every keeper. Nothing in this class lowers it, so
        /// shaking lasts until other code resets it.
        /// </summary>
        public static float Shake;
        // which object last asked to shake the screen
        public static object ShakeFrom;
        Vector3 _homeLocal;
        Vector3 _smoothed;
        bool _started;

        /// <summary>Adds the keeper to the main camera when that camera is
        /// parented to the player and has none yet.</summary>
        public static void Attach(Transform player)
        {
            var cam = Camera.main;
            // Requires the main camera to be a direct child of the player, which `LateUpdate`
            // depends on when it writes `localPosition`. A second call adds no second keeper.
            if (cam == null || cam.transform.parent != player || cam.GetComponent<CameraKeeper>() != null) return;
            var keeper = cam.gameObject.AddComponent<CameraKeeper>();
            keeper._player = player;
            float pitch = CamPitch();
            keeper._homeLocal = new Vector3(0f, 2.3f, -4.6f);
            cam.transform.localRotation = Quaternion.Euler(pitch, 0, 0);
            cam.fieldOfView = 68f;
        }

        static float CamPitch()
        {
            var args = System.Environment.GetCommandLineArgs();
            int index = System.Array.IndexOf(args, "-campitch");
            // Falls back to 12° when the flag is absent, has no following value or fails to parse.
            // For example, "-campitch 20" gives 20.
            if (index < 0 || index + 1 >= args.Length) return 12f;
            return float.TryParse(args[index + 1],
                       System.Globalization.NumberStyles.Float,
                       System.Globalization.CultureInfo.InvariantCulture, out float v)
                ? v
                : 12f;
        }

        void LateUpdate()
        {
            if (_player == null) return;
            // the camera follows the avatar's visual offset
            Vector3 swing = PlayerAvatar.VisualOffsetWorld;
            // The pivot is head height above the player plus the avatar's visual offset. The
            // wanted spot is the home offset carried through the player's transform and shifted by
            // the same offset.
            var head = _player.position + swing + Vector3.up * HEAD;
            Vector3 wantWorld = _player.TransformPoint(_homeLocal) + swing;
            Vector3 toWant = wantWorld - head;
            float wantDist = toWant.magnitude;
            // The 0.001 floor avoids dividing by zero if the wanted spot coincides with the head.
            Vector3 wantDir = toWant / Mathf.Max(0.001f, wantDist);
            float allowed = wantDist;
            // the player's own colliders and enemies do not block the view;
            // one buffer, reused every frame
            int count = Physics.CapsuleCastNonAlloc(head, head, PROBE_RADIUS, wantDir, _hits, wantDist,
                ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                var c = _hits[i].collider;
                // A null collider or one under the player's own hierarchy is skipped, as is any
                // collider inside a `ForestEnemyBase`.
                if (c == null || c.transform.IsChildOf(_player)) continue;
                if (c.GetComponentInParent<PathwayToMiririx.Game.ForestEnemyBase>() != null) continue;
                // the camera stops a little short of whatever it hits
                allowed = Mathf.Min(allowed, Mathf.Max(0.2f, _hits[i].distance - 0.05f));
            }
            Vector3 target = head + wantDir * allowed;
            // On the first frame the smoothed point jumps straight to the target, so the camera
            // does not glide in from the origin.
            if (!_started)
            {
                _smoothed = target;
                _started = true;
            }
            // With no speed cap, the damping alone sets how fast it catches up, at roughly 0.18 s.
            _smoothed = Vector3.SmoothDamp(_smoothed, target, ref _vel, FOLLOW_SECONDS, float.PositiveInfinity);
            // The damped position may overshoot when cornered, so it is clamped to the
            // allowance again - the camera never ends up inside a wall.
            Vector3 back = _smoothed - head;
            if (back.magnitude > allowed) _smoothed = head + back.normalized * allowed;
            // Local coordinates relative to the whole followed chain, so the
            // player's rotation and scaling cannot multiply in again.
            transform.localPosition = _player.InverseTransformPoint(_smoothed);
            if (Shake > 0f)
                transform.localPosition += Random.insideUnitSphere * Shake;
            if (LogMotion)
                Debug.Log($"[CAMLOG] {UnityEngine.Time.time:0.000} {_smoothed.x:0.000} {_smoothed.z:0.000}");
        }
    }
}
