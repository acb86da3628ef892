/*
 * Builds the normal forest scene once, when the component starts. It lays a ground slab and a grid
 * of trees, rings them with clumped perimeter trees and an invisible collider wall, and scatters
 * brush, boulders and remains. It then builds a surface-type floor map with matching tiles, stream
 * and ambient audio, gatherables, enemies, weather and arrival speech. Start runs these steps in a
 * fixed order because later ones read what earlier ones left: ground detail reads tree positions,
 * the floor map probes the rock patches, and enemies hook into the gatherer. Each frame Update
 * moves the player back to a saved position when they leave the forest disc or drop below the
 * floor. Stream sources and surfaces sit in static lists so FreezeStreams can silence and ice them
 * later, and OnDestroy clears the static ground map and keep-out areas.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using PathwayToMiririx.Game;
using PathwayToMiririx.Audio;
using PathwayToMiririx.Accessibility;

namespace PathwayToMiririx.Scenes
{
    /// <summary>
    /// Start builds all scene content in one pass and Update keeps the player inside; almost all
    /// geometry is cube or cylinder primitives whose colours are set per renderer.
    /// </summary>
    public sealed class NormalForestController : MonoBehaviour
    {
        /// <summary>
        /// Thirteen emitters in the unscaled 110-unit layout: eleven ground-level ones alternating
        /// two clips, one high mountain spring and one underground stream. SpawnStreams multiplies
        /// x and z by Spread but never y, so heights stay as written here. Only the underground
        /// entry has a cutoff above zero.
        /// </summary>
        private static readonly StreamSpec[] StreamSpecs = new[]
        {
            new StreamSpec { ClipPath = "Audio/Ambiance/Stream_Left",  Pos = new Vector3(-40f, 0.5f, 24f), MaxDistance = 30f, LowPassCutoff = 0f },
            new StreamSpec { ClipPath = "Audio/Ambiance/Stream_Right", Pos = new Vector3(-20f, 0.5f, 28f), MaxDistance = 30f, LowPassCutoff = 0f },
            new StreamSpec { ClipPath = "Audio/Ambiance/Stream_Left",  Pos = new Vector3(0f,   0.5f, 22f), MaxDistance = 30f, LowPassCutoff = 0f },
            new StreamSpec { ClipPath = "Audio/Ambiance/Stream_Right", Pos = new Vector3(20f,  0.5f, 27f), MaxDistance = 30f, LowPassCutoff = 0f },
            new StreamSpec { ClipPath = "Audio/Ambiance/Stream_Left",  Pos = new Vector3(38f,  0.5f, 20f), MaxDistance = 30f, LowPassCutoff = 0f },
            new StreamSpec { ClipPath = "Audio/Ambiance/Stream_Right", Pos = new Vector3(22f,  0.5f, -22f), MaxDistance = 20f, LowPassCutoff = 0f },
            new StreamSpec { ClipPath = "Audio/Ambiance/Stream_Left",  Pos = new Vector3(32f,  0.5f, -33f), MaxDistance = 20f, LowPassCutoff = 0f },
            new StreamSpec { ClipPath = "Audio/Ambiance/Stream_Right", Pos = new Vector3(18f,  0.5f, -42f), MaxDistance = 20f, LowPassCutoff = 0f },
            new StreamSpec { ClipPath = "Audio/Ambiance/Stream_Left",  Pos = new Vector3(-38f, 0.5f, -2f),  MaxDistance = 20f, LowPassCutoff = 0f },
            new StreamSpec { ClipPath = "Audio/Ambiance/Stream_Right", Pos = new Vector3(-44f, 0.5f, -18f), MaxDistance = 20f, LowPassCutoff = 0f },
            new StreamSpec { ClipPath = "Audio/Ambiance/Stream_Left",  Pos = new Vector3(-33f, 0.5f, -32f), MaxDistance = 20f, LowPassCutoff = 0f },

            // The mountain spring, high up.
            new StreamSpec { ClipPath = "Audio/Ambiance/Stream_Mountain_Left", Pos = new Vector3(55f, 101.6f, 43f), MaxDistance = 160f, MinDistance = 34.7f, RefDistance = 122f, LowPassCutoff = 0f },
            // Underground Stream
            new StreamSpec { ClipPath = "Audio/Ambiance/Stream_Underground_Right", Pos = new Vector3(-10f, -8f, -10f), MaxDistance = 27f, MinDistance = 6f, RefDistance = 17f, LowPassCutoff = 900f },
        };

        /// <summary>
        /// Every stream AudioSource started by the latest SpawnStreams, which empties the list
        /// first. It is static so FreezeStreams can reach it without a controller instance. Its
        /// indices do not match StreamSurfaces, because the mountain and underground streams get no
        /// surface.
        /// </summary>
        public static List<AudioSource> StreamAudios { get; } = new();
        /// <summary>
        /// Visible water discs, one per ground-level stream whose clip loaded; FreezeStreams
        /// re-tints them.
        /// </summary>
        public static List<GameObject> StreamSurfaces { get; } = new();
        /// <summary>
        /// World positions of the discs in StreamSurfaces, added in the same step, so both lists
        /// share indices; as Vector3 values they remain after a surface is destroyed.
        /// </summary>
        public static List<Vector3> StreamSurfacePositions { get; } = new();

        /// <summary>
        /// Colour given to each new stream surface; FreezeStreams replaces it with the frozen tint
        /// below.
        /// </summary>
        private static readonly Color StreamWaterTint = new Color(0.28f, 0.44f, 0.60f, 1f);
        private static readonly Color StreamFrozenTint = new Color(0.82f, 0.90f, 0.98f, 1f);

        /// <summary>
        /// Stops every stream source that is playing and paints every surviving surface the frozen
        /// tint. Null entries are skipped, so objects destroyed with an earlier scene are passed
        /// over. Writing through material gives each renderer its own material instance, so the
        /// tint stays on that surface. Nothing here restarts the audio or restores the water
        /// colour.
        /// </summary>
        public static void FreezeStreams()
        {
            foreach (AudioSource src in StreamAudios)
            {
                if (src != null && src.isPlaying) src.Stop();
            }

            foreach (GameObject surface in StreamSurfaces)
            {
                if (surface == null) continue;
                MeshRenderer r = surface.GetComponent<MeshRenderer>();
                if (r != null) r.material.color = StreamFrozenTint;
            }

            // The count covers all listed sources, including null ones and ones that were already
            // stopped.
            Debug.Log($"[FOREST] winter: {StreamAudios.Count} streams frozen over, water visuals re-tinted to ice");
        }

        /// <summary>
        /// Half-width of the square forest in world units. Trees, walls, ground and the bounds
        /// checks use it directly. Only stream and frog positions are stretched by Spread, and
        /// scatter counts by Scaled.
        /// </summary>
        private const float SCENE_HALF_EXTENT = 110f;
        const float EDGE_CLIFF_RING = 9f;   // the rim flank stands 9 units off the trees
        const float EDGE_CLIFF_HEIGHT = 30f;

        /// <summary>
        /// Ambience level in decibels; AmbienceGain turns it into a linear factor.
        /// </summary>
        public const float AMBIENCE_TRIM_DB = 0f;

        // Keep a small safe zone near spawn.
        private const float SPAWN_SAFE_RADIUS = 4f;
        /// <summary>
        /// Grid spacing for BuildTrees, which places at most one tree per 8-unit cell.
        /// </summary>
        private const int TREE_GRID_STEP = 8;
        /// <summary>
        /// Stream volume: the 0.8 baseline is scaled down by minDistance over the reference
        /// distance, which is 6 unless a spec gives its own. The extra 20 dB is handed to
        /// SourceGain for each source.
        /// </summary>
        private const float STREAM_BASELINE = 0.8f;
        private const float STREAM_EXTRA_DB = 20f;
        private const float STREAM_REACH = 1.5f;
        private const float STREAM_REF_DISTANCE = 6f;
        /// <summary>
        /// Perimeter clumps: eight trees each, within 2.5 units of a centre on a ring 3.5 units
        /// inside the edge.
        /// </summary>
        private const int TREES_PER_CLUMP = 8;
        private const float CLUMP_RADIUS = 2.5f;
        private const float CLUMP_RING_OFFSET = 3.5f;
        /// <summary>
        /// Player transform, looked up by tag in Update until a player exists and then cached.
        /// </summary>
        private Transform _playerT;
        /// <summary>
        /// Last player position that was well inside the forest and above the floor; only
        /// meaningful once _haveSafe is true.
        /// </summary>
        private Vector3 _lastSafe;
        private bool _haveSafe;
        /// <summary>
        /// Half-width of the village lanes that trees are pushed out of.
        /// </summary>
        private const float VILLAGE_LANE_HALF = 2.2f;
        /// <summary>
        /// Size of one floor-map cell; it is also the radius of the all-leaves centre in
        /// BuildFloorMap.
        /// </summary>
        private const float GROUND_CELL_SIZE = 8f;
        /// <summary>
        /// Unscaled scatter counts, multiplied up through Scaled for a bigger forest.
        /// </summary>
        private const int BRUSH_PATCH_COUNT = 34;
        private const int BOULDER_COUNT = 14;
        private const int BOULDER_CLUSTER_COUNT = 4;
        /// <summary>
        /// Canopies stop drawing at 36 units and trunks at 60, so distant trees show bare trunks.
        /// </summary>
        private const float CANOPY_DRAW = 36f;
        private const float TRUNK_DRAW = 60f;
        /// <summary>
        /// Height and depth of each wall segment's box collider.
        /// </summary>
        private const float WALL_HEIGHT = 6f;
        private const float WALL_THICKNESS = 1.2f;

        // The whole set is laid out on coordinates authored for a 110-unit
        // forest. A bigger forest grows new ground, it doesn't repeat the old
        // ground further out. So positions are multiplied by this, and counts
        // by its area.
        private static float Spread => Game.ForestScale.Linear(SCENE_HALF_EXTENT);
        private static int Scaled(int tuned) => Game.ForestScale.Count(tuned, SCENE_HALF_EXTENT);

        /// <summary>
        /// Converts the decibel trim to a linear factor, 10^(dB/20): 0 dB gives 1 and -6 dB about
        /// 0.5. It is multiplied into the ambient and stream baselines set here and handed to the
        /// attached ambience layers.
        /// </summary>
        public static float AmbienceGain => global::UnityEngine.Mathf.Pow(10f, AMBIENCE_TRIM_DB / 20f);

        /// <summary>
        /// Tile colours by surface type; leaves is the fallback for any surface other than rocks or
        /// mud.
        /// </summary>
        private static readonly Color LeafColor = new Color(0.32f, 0.22f, 0.13f);
        private static readonly Color BrushColor = new Color(0.20f, 0.16f, 0.11f);
        private static readonly Color RockPatchCol = new Color(0.34f, 0.32f, 0.30f);
        private static readonly Color BoulderCol = new Color(0.36f, 0.34f, 0.32f);
        private static readonly Color MudColor = new Color(0.18f, 0.13f, 0.09f);
        /// <summary>
        /// Bone tint passed to every remains piece.
        /// </summary>
        private static readonly Color RemainsTint = new Color(0.78f, 0.75f, 0.70f);

        // What collects on a forest floor: leaves, rock and mud.
        private static readonly SurfaceType[] GroundShares =
        {
            SurfaceType.DeadLeaves, SurfaceType.Rocks, SurfaceType.Mud,
        };

        /// <summary>
        /// Order matters here. ForestKeepOut is emptied and the village sites are registered before
        /// any tree or scatter is placed, because those placements consult ForestKeepOut. Ground
        /// detail needs the tree positions. The floor map comes after the rock patches it probes.
        /// Enemies are created after the gatherer they subscribe to.
        /// </summary>
        private void Start()
        {
            Footsteps.DefaultSurfaceOverride = SurfaceType.DeadLeaves;
            // Enemy encounters get a random grace of 10 to 15 seconds; the canopy grace is started
            // with no argument.
            ForestEnemyBase.BeginEncounterGrace(Random.Range(10f, 15f));
            CanopyDweller.BeginNuisanceGrace();

            BuildGround();

            ForestKeepOut.Clear();
            List<Vector3> villageSites = ForestVillages.RegisterSites();

            // Grid and perimeter tree positions feed the ground detail, the gatherables and the
            // enemy spawner.
            var treePositions = BuildTrees();
            BuildGroundDetail(treePositions);
            ForestVillages.Build(transform, villageSites);

            SceneLighting.ApplyForestBaselineAtmosphere(transform, SCENE_HALF_EXTENT);

            Landscape.Build(transform, Landscape.Style.RollingHills, 150f, 20261022, true);
            BuildEdgeCliffs();

            Volcano.Build(transform);
            StopHopeMusic();
            StartAmbientBeds();
            // The wind layer gets the ambience gain times a fixed factor; the layers below get the
            // gain itself.
            WindField.Attach(transform, null, null, -1f, SCENE_HALF_EXTENT, AmbienceGain * 0.708f);
            ForestPresences.Attach(transform, AmbienceGain);
            BirdFlocks.Attach(transform, AmbienceGain);
            ForestInsects.Attach(transform, AmbienceGain);

            StartDistantCorvidCalls();
            SpawnStreams();
            var gather = SpawnGatherables(treePositions);
            SpawnEnemies(treePositions, gather);
            BuildFloorMap();

            ForestWeather.Begin(transform);

            gameObject.AddComponent<HuntClock>();

            FloatingVillages.Attach(transform);

            SpeakArrival();
        }

        // ---------- streams ----------

        private void SpawnStreams()
        {
            // Rebuilds the static lists from scratch so a reloaded forest does not keep sources
            // from the previous one.
            StreamAudios.Clear();
            StreamSurfaces.Clear();
            StreamSurfacePositions.Clear();

            // Streams, their surfaces and the frogs all hang under one Streams object below the
            // controller.
            GameObject streamsRoot = new GameObject("Streams");
            streamsRoot.transform.SetParent(transform);
            streamsRoot.transform.localPosition = Vector3.zero;

            foreach (StreamSpec spec in StreamSpecs)
            {
                AudioClip clip = Resources.Load<AudioClip>(spec.ClipPath);
                // A missing clip skips the whole slot: no source, no surface and no list entries.
                if (clip == null)
                {
                    Debug.LogWarning($"[FOREST] Stream clip missing at Resources/{spec.ClipPath} — slot silent until file lands.");
                    continue;
                }

                GameObject go = new GameObject("Stream_" + Path.GetFileName(spec.ClipPath));
                go.transform.SetParent(streamsRoot.transform);
                // Only x and z are scaled. With a Spread of 1.5, for example, the spec at (-40,
                // 0.5, 24) lands at (-60, 0.5, 36) at the same height.
                go.transform.position = new Vector3(spec.Pos.x * Spread, spec.Pos.y, spec.Pos.z * Spread);

                AudioSource src = go.AddComponent<AudioSource>();
                src.clip = clip;
                src.loop = true;
                src.spatialBlend = 1f;
                src.rolloffMode = AudioRolloffMode.Logarithmic;
                // minDistance defaults to 3. maxDistance is stretched 1.5 times, so a 30-unit spec
                // reaches 45 and a 20-unit one reaches 30.
                src.minDistance = spec.MinDistance > 0f ? spec.MinDistance : 3f;
                src.maxDistance = spec.MaxDistance * 1.5f;
                float refDistance = spec.RefDistance > 0f ? spec.RefDistance : STREAM_REF_DISTANCE;
                // The baseline shrinks when minDistance is below the reference distance. A default
                // stream gets 0.8 × min(1, 3/6) = 0.4, the mountain spring 0.8 × 34.7/122 ≈ 0.23,
                // and the underground stream 0.8 × 6/17 ≈ 0.28. A minDistance past the reference
                // caps at the full 0.8.
                float spawnBaseline = STREAM_BASELINE * Mathf.Min(1f, src.minDistance / refDistance);
                src.volume = spawnBaseline;
                src.playOnAwake = false;
                src.spatialize = true;
                src.spatializePostEffects = false;
                src.dopplerLevel = 0f;
                // Each loop starts at a random point in its clip, so the repeated Left and Right
                // clips at different spots are not in step.
                src.time = Random.Range(0f, clip.length);
                var binding = go.AddComponent<BoundAudioSource>();
                binding.Bus = "Environment";
                // The binding's baseline includes AmbienceGain, while the source volume above is
                // set without it.
                binding.SetBaseline(spawnBaseline * AmbienceGain);

                // Only specs with a positive cutoff get a filter; here that is the underground
                // stream at 900 Hz.
                if (spec.LowPassCutoff > 0f)
                {
                    var lp = go.AddComponent<AudioLowPassFilter>();
                    lp.cutoffFrequency = spec.LowPassCutoff;
                    lp.lowpassResonanceQ = 1f;
                }

                // Extra gain and spatial setup are added before Play, and the source is listed
                // only once it has started.
                SourceGain.Add(src, STREAM_EXTRA_DB);
                SpatialSource.Ensure(src);
                src.Play();
                StreamAudios.Add(src);

                // A visible water surface for streams at ground level, inside
                // the tree line.
                if (spec.Pos.y >= 0f && spec.Pos.y < 2f
                    && Mathf.Abs(spec.Pos.x) < 60f && Mathf.Abs(spec.Pos.z) < 60f)
                {
                    // The test reads the unscaled spec coordinates. The mountain spring (y 101.6)
                    // and the underground stream (y -8) therefore get no surface, while all eleven
                    // ground-level streams with loaded clips do.
                    GameObject surface = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                    // Named from the running count, so surfaces are numbered from 1 in the order
                    // they are added.
                    surface.name = $"StreamSurface_{StreamSurfaces.Count + 1}";
                    surface.transform.SetParent(streamsRoot.transform, false);
                    // Placed at y 0.04, just above the ground slab's top at 0, directly under its
                    // source.
                    surface.transform.position = new Vector3(go.transform.position.x, 0.04f, go.transform.position.z);
                    // Streams with maxDistance over 25 (the first five specs) get a 7-unit disc,
                    // and the rest get 4.5 units.
                    surface.transform.localScale = new Vector3(spec.MaxDistance > 25f ? 7.0f : 4.5f, 0.03f, spec.MaxDistance > 25f ? 7.0f : 4.5f);
                    // The collider is removed so the water disc does not block movement.
                    Object.Destroy(surface.GetComponent<Collider>());
                    surface.GetComponent<MeshRenderer>().material.color = StreamWaterTint;
                    StreamSurfaces.Add(surface);
                    StreamSurfacePositions.Add(surface.transform.position);
                }
            }

            // Frogs are added after the streams, under the same root.
            SpawnForestFrogs(streamsRoot.transform);
        }

        // Three frogs placed by hand near the minor streams.
        private void SpawnForestFrogs(Transform parent)
        {
            // Clips and spots are paired by index. A frog whose clip fails to load is skipped, and
            // the logged count covers only frogs actually placed.
            var clips = new[]
            {
                Resources.Load<AudioClip>("Audio/Creatures/Frog/Frog_1"),
                Resources.Load<AudioClip>("Audio/Creatures/Frog/Frog_2"),
                Resources.Load<AudioClip>("Audio/Creatures/Frog/Frog_3"),
            };

            // Just off the minor streams, in scaled space so they stay by
            // their water.
            var spots = new[]
            {
                new Vector3(-5f, 0.3f, 23f) * Spread,
                new Vector3(26f, 0.3f, -32f) * Spread,
                new Vector3(-40f, 0.3f, -17f) * Spread,
            };

            int placed = 0;
            for (int i = 0; i < spots.Length; i++)
            {
                if (clips[i] == null) continue;
                var go = new GameObject($"ForestFrog_{i + 1}");
                go.transform.SetParent(parent, false);
                // The whole spot vector was multiplied by Spread, so the 0.3 height grows with it
                // too, unlike stream heights.
                go.transform.position = spots[i];
                var frog = go.AddComponent<ForestFrog>();
                frog.Clip = clips[i];
                placed++;
            }

            Debug.Log($"[FOREST] {placed} rain-weather frogs placed near streams");
        }

        // ---------- parallax diagnostic ----------

        private const string PARALLAX_TEST_CLIP = "Audio/Ambiance/Volcanic_Explosionm";

        // ---------- teleport landing ----------

        private const string TELEPORT_LANDING_PATH = "Audio/SFX/Impacts/TeleportLanding";
        /// <summary>
        /// Creates a looping 3D source starting at (4, 1.5, 0) and orbiting the player at radius 4,
        /// once every 8 seconds. It uses linear rolloff from 1 to 20 units on the SFX bus and then
        /// logs the audio setup. A missing clip gives a warning and nothing else.
        /// </summary>
        private void SpawnParallaxDiagnostic()
        {
            AudioClip clip = Resources.Load<AudioClip>(PARALLAX_TEST_CLIP);
            if (clip == null)
            {
                Debug.LogWarning("[FOREST] Parallax diagnostic clip missing at Resources/Audio/Ambiance/Volcanic_Explosionm.");
                return;
            }

            GameObject go = new GameObject("ParallaxDiagnostic");
            go.transform.SetParent(transform);
            go.transform.position = new Vector3(4f, 1.5f, 0f);

            AudioSource src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.loop = true;
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = 1f;
            src.maxDistance = 20f;
            src.volume = 1f;
            src.playOnAwake = false;
            src.spatialize = true;
            src.spatializePostEffects = false;
            src.dopplerLevel = 0f;
            var binding = go.AddComponent<BoundAudioSource>();
            binding.Bus = "SFX";
            binding.SetBaseline(1f);
            SpatialSource.Ensure(src);
            src.Play();

            OrbitAroundPlayer orbit = go.AddComponent<OrbitAroundPlayer>();
            orbit.Radius = 4f;
            orbit.SecondsPerRevolution = 8f;

            // Logged after Play, so the dump shows the source while it runs.
            DumpAudioDiagnostics(go, src);
        }

        /// <summary>
        /// Writes the output settings, the spatializer plugin name, the listener and source
        /// transforms, and the source's settings to the log. A missing listener is guarded against;
        /// src.clip is read without a check, so the caller passes a source with a clip assigned.
        /// </summary>
        private static void DumpAudioDiagnostics(GameObject go, AudioSource src)
        {
            AudioListener listener = Object.FindObjectOfType<AudioListener>();
            Debug.Log("========== HRTF DIAGNOSTIC ==========");
            Debug.Log($"[HRTF] AudioSettings.speakerMode={AudioSettings.speakerMode}, sampleRate={AudioSettings.outputSampleRate}");
            Debug.Log($"[HRTF] AudioListener present: {listener != null}; spatializer={AudioSettings.GetSpatializerPluginName()}");
            if (listener != null)
            {
                Debug.Log($"[HRTF] Listener world pos={listener.transform.position}, forward={listener.transform.forward}");
            }
            Debug.Log($"[HRTF] Source world pos={go.transform.position}");
            Debug.Log($"[HRTF] Source spatialize={src.spatialize}, spatialBlend={src.spatialBlend}, spatializePostEffects={src.spatializePostEffects}, dopplerLevel={src.dopplerLevel}");
            Debug.Log($"[HRTF] Source rolloff={src.rolloffMode}, min={src.minDistance}, max={src.maxDistance}, vol={src.volume}");
            Debug.Log($"[HRTF] Source clip: name={src.clip.name}, channels={src.clip.channels}, sampleRate={src.clip.frequency}, length={src.clip.length}s");
            Debug.Log("=====================================");
        }

        /// <summary>
        /// One-shot landing sound at the tagged player's position, or at the origin when no Player
        /// exists. A spatial blend of 0.7 keeps it partly 2D. The object is destroyed half a second
        /// after the clip ends; a missing clip plays nothing.
        /// </summary>
        private void PlayTeleportLanding()
        {
            AudioClip clip = Resources.Load<AudioClip>(TELEPORT_LANDING_PATH);
            if (clip == null)
            {
                return;
            }

            GameObject go = new GameObject("TeleportLanding");
            var player = GameObject.FindGameObjectWithTag("Player");
            go.transform.position = player != null ? player.transform.position : Vector3.zero;

            AudioSource src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.spatialBlend = 0.7f;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = 1f;
            src.maxDistance = 20f;
            src.volume = 1f;
            src.playOnAwake = false;
            src.spatialize = true;
            src.spatializePostEffects = false;
            var binding = go.AddComponent<BoundAudioSource>();
            binding.Bus = "SFX";
            binding.SetBaseline(1f);
            SpatialSource.Ensure(src);
            src.Play();
            Object.Destroy(go, clip.length + 0.5f);
        }

        private const string FOREST_HUNT_MUSIC_PATH = "Audio/Music/hunt forest";

        /// <summary>
        /// Switches the music player to the forest hunt track, and does nothing when there is no
        /// MusicPlayer instance. The crossfade length is written before SwitchTo so this switch
        /// uses it.
        /// </summary>
        private void StopHopeMusic()
        {
            if (MusicPlayer.Instance == null) return;

            AudioClip clip = Resources.Load<AudioClip>(FOREST_HUNT_MUSIC_PATH);
            // The crossfade runs for 1.2 seconds.
            MusicPlayer.Instance.switchCrossfadeSeconds = 1.2f;
            MusicPlayer.Instance.SwitchTo(clip);
        }

        // ---------- arrival speech ----------

        private void SpeakArrival()
        {
            Speech.SayUrgent("The forest closes around you. It is quiet. Something is dying here. Listen carefully. Danger will come from above and below. Somewhere, water still runs. Life has not gone entirely.");
        }

        private System.Collections.IEnumerator SpeakToughieFirstMessageDelayed()
        {
            yield return new WaitForSeconds(14f);
            DramaticVoice.Toughie(
                "toughie_first",
                "I'm with you now. The forest is dying, and it's dangerous — but you're not alone. Trust what you hear, trust what you know, and do what's right for Miririx."
            );

            yield return new WaitForSeconds(4.5f + 7f);
            DramaticVoice.Satinacus(
                "satinacus_first",
                "Don't always listen to him! I'm here as well, you know? Weigh your options — I might be right, sometimes. It's up to you, right?"
            );
        }

        // ---------- gatherables ----------

        private ForestGather SpawnGatherables(List<Vector3> treePositions)
        {
            // The gatherer gets the tree positions and the unscaled half-extent, and is returned
            // so SpawnEnemies can listen to it.
            var go = new GameObject("ForestGather");
            go.transform.SetParent(transform);
            var gather = go.AddComponent<ForestGather>();
            gather.Initialize(treePositions, SCENE_HALF_EXTENT);
            return gather;
        }

        // ---------- enemies ----------

        private void SpawnEnemies(List<Vector3> treePositions, ForestGather gather)
        {
            var go = new GameObject("ForestEnemies");
            go.transform.SetParent(transform);
            var spawner = go.AddComponent<ForestEnemySpawner>();
            // Subscribing first and then replaying SpawnedItems covers both items placed during
            // gather.Initialize and any placed afterwards.
            gather.OnItemSpawned += spawner.OnItemSpawned;
            spawner.Initialize(treePositions, SCENE_HALF_EXTENT);

            // Catch up with anything the gatherer placed before the spawner hooked in.
            foreach ((Vector3 pos, string label, bool isMagical) in gather.SpawnedItems)
                spawner.OnItemSpawned(pos, label, isMagical);
        }

        /// <summary>
        /// Places the rim at radius 110 + 9 = 119, 30 units high.
        /// </summary>
        private void BuildEdgeCliffs()
        {
            // The rim rises 9 units outside the forest edge.
            Landscape.CliffRing(transform, Landscape.Style.RollingHills, 150f, 20261202,
                SCENE_HALF_EXTENT + EDGE_CLIFF_RING, EDGE_CLIFF_HEIGHT);
        }

        // ---------- ground ----------
        private void BuildGround()
        {
            // A 224-unit square slab (twice 110 plus 4), 0.5 thick and centred at y -0.25, so its
            // top is the y 0 floor everything else stands on. The cube's collider is kept.
            var ground = GameObject.CreatePrimitive(PrimitiveType.Cube);
            ground.name = "Ground";
            ground.transform.SetParent(transform);
            ground.transform.position = new Vector3(0f, -0.25f, 0f);
            float gs = SCENE_HALF_EXTENT * 2f + 4f;
            ground.transform.localScale = new Vector3(gs, 0.5f, gs);
            ground.GetComponent<MeshRenderer>().material.color = new Color(0.20f, 0.19f, 0.15f, 1f);

            GroundLook.Keep(ground, GroundLook.Kind.ForestFloor);
        }

        // ---------- boundary ----------

        private static int PerimeterClumps => Mathf.RoundToInt(Mathf.PI * 2f * 106.5f / 7.44f);

        /// <summary>
        /// Rings the forest with tree clumps whose centres lie on a circle of radius 106.5.
        /// PerimeterClumps is that circle's length over 7.44: 2π·106.5 ≈ 669.2, divided by 7.44 ≈
        /// 89.9, rounding to 90 clumps, or 720 trees. These trees skip the lane, spawn-circle and
        /// keep-out checks that grid trees go through and are only clamped to ±109.4.
        /// </summary>
        private void BuildBoundaryClumps(Transform parent, List<Vector3> positions)
        {
            float R = SCENE_HALF_EXTENT - CLUMP_RING_OFFSET;
            int n = PerimeterClumps;

            for (int c = 0; c < n; c++)
            {
                // Even spacing, with up to 1.5 degrees of jitter per clump.
                float baseAngle = ((float)c / n) * 360f + Random.Range(-1.5f, 1.5f);
                float rad = baseAngle * Mathf.Deg2Rad;
                Vector3 center = new Vector3(Mathf.Cos(rad) * R, 0f, Mathf.Sin(rad) * R);

                for (int i = 0; i < TREES_PER_CLUMP; i++)
                {
                    // The square root spreads points evenly over the clump's disc instead of
                    // bunching them at its centre.
                    float r = CLUMP_RADIUS * Mathf.Sqrt(Random.value);
                    float ang = Random.Range(0f, Mathf.PI * 2f);
                    Vector3 offset = new Vector3(Mathf.Cos(ang) * r, 0f, Mathf.Sin(ang) * r);
                    var pos = center + offset;
                    pos.x = Mathf.Clamp(pos.x, -(SCENE_HALF_EXTENT - 0.6f), SCENE_HALF_EXTENT - 0.6f);
                    pos.z = Mathf.Clamp(pos.z, -(SCENE_HALF_EXTENT - 0.6f), SCENE_HALF_EXTENT - 0.6f);

                    SpawnPerimeterTree(parent, pos);
                    positions.Add(pos);
                }
            }
        }

        /// <summary>
        /// 2π·36 ≈ 226.2, rounded to 226 segments.
        /// </summary>
        private static int WallSegments => Mathf.RoundToInt(Mathf.PI * 2f * 36f);

        /// <summary>
        /// An invisible ring of box colliders with no renderers, at radius 106.5, the same circle
        /// as the clump centres. Each chord is 669.2/226 ≈ 2.96 units, stretched by 1.15 to about
        /// 3.40, so neighbouring boxes overlap at the joints.
        /// </summary>
        private void BuildBoundaryWall(Transform parent)
        {
            float R = SCENE_HALF_EXTENT - 3.5f;
            float chord = Mathf.PI * 2f * R / WallSegments;
            float length = chord * 1.15f; // overlap slightly

            var wallContainer = new GameObject("BoundaryWall");
            wallContainer.transform.SetParent(parent, false);

            for (int i = 0; i < WallSegments; i++)
            {
                float angle = (i * 2f * Mathf.PI) / WallSegments;
                var go = new GameObject("Segment");
                go.transform.SetParent(wallContainer.transform, false);
                // Centred at half the wall height, so each box spans y 0 to 6.
                go.transform.position = new Vector3(Mathf.Cos(angle) * R, WALL_HEIGHT * 0.5f, Mathf.Sin(angle) * R);

                // The segment faces the centre, so its X axis (the wall
                // length) runs along the ring.
                go.transform.rotation = Quaternion.LookRotation(new Vector3(-Mathf.Cos(angle), 0f, -Mathf.Sin(angle)));

                var box = go.AddComponent<BoxCollider>();
                box.size = new Vector3(length, WALL_HEIGHT, WALL_THICKNESS);

                // Segments carry the same PerimeterTree component as the perimeter trunks.
                go.AddComponent<PerimeterTree>();
            }
        }

        /// <summary>
        /// limit is 105.5. The player is moved back only past radius 107 or below y -2, and a
        /// position is saved only inside 105.5 and above y -0.5, so the band between does neither.
        /// For example, a player at radius 106 keeps the old saved spot, and at 107.2 is put back
        /// there.
        /// </summary>
        private void Update()
        {
            if (_playerT == null)
            {
                var p = GameObject.FindGameObjectWithTag("Player");
                if (p == null) return;
                _playerT = p.transform;
            }

            Vector3 p2 = _playerT.position;
            float dist = new Vector2(p2.x, p2.z).magnitude;
            float limit = SCENE_HALF_EXTENT - 4.5f;

            if (dist > limit + 1.5f || p2.y < -2f)
            {
                // With nothing saved yet the fallback is the centre: at y 0.1 after a fall,
                // otherwise at the player's current height.
                Vector3 safe = _haveSafe ? _lastSafe : new Vector3(0f, (p2.y < -2f ? 0.1f : p2.y), 0f);
                var cc = _playerT.GetComponent<CharacterController>();
                // The CharacterController is disabled around the move because an enabled one can
                // override a direct transform write.
                if (cc != null) cc.enabled = false;
                _playerT.position = safe;
                if (cc != null) cc.enabled = true;
                Debug.Log($"[FOREST] player was outside the forest at {p2}; returned to {safe}");
                // Returning here keeps the out-of-bounds position from being saved.
                return;
            }

            if (dist < limit && p2.y > -0.5f)
            {
                _lastSafe = p2;
                _haveSafe = true;
            }
        }

        /// <summary>
        /// Builds a normal tree, then fetches it as the parent's last child; this relies on
        /// SpawnTree's SetParent appending it at the end. The marker goes on the trunk, the part of
        /// the tree that keeps a collider.
        /// </summary>
        private GameObject SpawnPerimeterTree(Transform parent, Vector3 pos)
        {
            SpawnTree(parent, pos);
            var go = parent.GetChild(parent.childCount - 1).gameObject;

            var trunk = go.transform.Find("Trunk");
            if (trunk != null)
            {
                trunk.gameObject.AddComponent<PerimeterTree>();
            }

            return go;
        }

        // ---------- trees ----------

        private List<Vector3> BuildTrees()
        {
            // Places one jittered tree per grid cell, then the perimeter clumps and wall, and
            // dresses the trunks. cells = round(220/8) = round(27.5) = 28, so cell centres run
            // from -106 to 110. The outermost column and row therefore survive only when their
            // jitter pulls them inside 109.4.
            var treesGo = new GameObject("Trees");
            treesGo.transform.SetParent(transform);
            treesGo.transform.localPosition = Vector3.zero;

            var positions = new List<Vector3>();

            int cells = Mathf.RoundToInt(SCENE_HALF_EXTENT * 2f / TREE_GRID_STEP);
            float half = SCENE_HALF_EXTENT;
            for (int cx = 0; cx < cells; cx++)
            {
                for (int cz = 0; cz < cells; cz++)
                {
                    float cellX = -half + (cx + 0.5f) * TREE_GRID_STEP;
                    float cellZ = -half + (cz + 0.5f) * TREE_GRID_STEP;
                    // Jitter of up to 2.2 units per axis from the cell centre, before the lane
                    // push.
                    float offX = Random.Range(-2.2f, 2.2f);
                    float offZ = Random.Range(-2.2f, 2.2f);
                    var pos = new Vector3(cellX + offX, 0f, cellZ + offZ);
                    // Uniform spawn, but nothing grows in a lane: whatever
                    // landed inside one slides out of it.
                    pos = ForestKeepOut.OutOfLanes(pos, VILLAGE_LANE_HALF);
                    // The spawn circle and the village areas are tested after the lane push, on
                    // the final position.
                    if (new Vector2(pos.x, pos.z).magnitude < SPAWN_SAFE_RADIUS) continue;
                    if (ForestKeepOut.Contains(pos, 3.5f)) continue;
                    if (Mathf.Abs(pos.x) > half - 0.6f || Mathf.Abs(pos.z) > half - 0.6f) continue;
                    SpawnTree(treesGo.transform, pos);
                    positions.Add(pos);
                }
            }

            BuildBoundaryClumps(treesGo.transform, positions);
            BuildBoundaryWall(treesGo.transform);

            // Bark varies per tree rather than one brown trunk everywhere.
            ForestLooks.DressTrees(treesGo.transform, TRUNK_DRAW);

            // A look test for the animal models, only with -looktest on the
            // command line.
            const string lookTestFlag = "-looktest";
            if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), lookTestFlag) >= 0)
            {
                global::UnityEngine.Models.Spawn("Animals/Bear", treesGo.transform,
                    new Vector3(-2.5f, 0f, 6f), 150f, 1.1398964f);
                global::UnityEngine.Models.Spawn("Animals/Crow", treesGo.transform,
                    new Vector3(0.5f, 1.2f, 5f), 180f, 1.10f);
                global::UnityEngine.Models.Spawn("Animals/Owl", treesGo.transform,
                    new Vector3(1.5f, 1.2f, 5f), 180f);
                global::UnityEngine.Models.Spawn("Animals/Bat", treesGo.transform,
                    new Vector3(2.5f, 1.6f, 5f), 180f, 1.2f);
                global::UnityEngine.Models.Spawn("Nature/SM_Wafu_MossRock_M_01",
                    treesGo.transform, new Vector3(3.5f, 0f, 6f), 0f);
            }

            // Holds grid and perimeter tree positions together; wall segments are not included.
            return positions;
        }

        /// <summary>
        /// Builds a tree from two cubes under a randomly turned parent. The trunk keeps its
        /// collider and the Tree tag, and the canopy loses its collider. The canopy centre sits at
        /// trunkHeight + 0.4·canopyH, so its bottom is 0.1·canopyH below the trunk top and the two
        /// always meet: a trunk of 7 and a canopy of 3 put the canopy from 6.7 to 9.7.
        /// </summary>
        private void SpawnTree(Transform parent, Vector3 pos)
        {
            var go = new GameObject("Tree");
            go.transform.SetParent(parent);
            go.transform.position = pos;
            go.transform.rotation = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);

            float trunkHeight = Random.Range(5.5f, 8.5f);
            float trunkRadius = Random.Range(0.35f, 0.6f);

            var trunk = GameObject.CreatePrimitive(PrimitiveType.Cube);
            trunk.name = "Trunk";
            trunk.transform.SetParent(go.transform);
            trunk.transform.localPosition = new Vector3(0f, trunkHeight * 0.5f, 0f);
            trunk.transform.localScale = new Vector3(trunkRadius * 2f, trunkHeight, trunkRadius * 2f);
            trunk.GetComponent<MeshRenderer>().drawDistance = TRUNK_DRAW;
            // Each colour channel is jittered by up to ±0.03.
            trunk.GetComponent<MeshRenderer>().material.color = new Color(0.24f + Random.Range(-0.03f, 0.03f), 0.20f + Random.Range(-0.03f, 0.03f), 0.16f + Random.Range(-0.03f, 0.03f));
            trunk.tag = "Tree";

            float cw = Random.Range(2.2f, 3.4f);
            float canopyH = Random.Range(2.2f, 3.2f);

            var canopy = GameObject.CreatePrimitive(PrimitiveType.Cube);
            canopy.name = "Canopy";
            canopy.transform.SetParent(go.transform);
            canopy.transform.localPosition = new Vector3(0f, trunkHeight + canopyH * 0.4f, 0f);
            canopy.transform.localScale = new Vector3(cw * 2f, canopyH, cw * 2f);
            canopy.GetComponent<MeshRenderer>().material.color = new Color(0.16f + Random.Range(-0.03f, 0.03f), 0.20f + Random.Range(-0.03f, 0.04f), 0.14f + Random.Range(-0.03f, 0.03f));
            canopy.GetComponent<MeshRenderer>().drawDistance = CANOPY_DRAW;
            Object.Destroy(canopy.GetComponent<Collider>());
        }

        // ---------- ground detail ----------

        private void BuildGroundDetail(List<Vector3> treePositions)
        {
            // Scatters remains, brush patches, single boulders and boulder clusters, in that
            // order. Counts go through Scaled, and a point that fails IsPointInArena is dropped
            // rather than retried, so final counts can fall short.
            var go = new GameObject("GroundDetail");
            go.transform.SetParent(transform);
            go.transform.localPosition = Vector3.zero;

            // Dropped bodies and single bones first, under the ordinary
            // scatter.
            ScatterRemains(go.transform);

            for (int i = 0; i < Scaled(BRUSH_PATCH_COUNT); i++)
            {
                Vector3 pos;
                // When any trees exist, about 60% of brush patches land within 3.5 units of a
                // random tree; the rest go anywhere on the floor.
                if (Random.value < 0.6f && treePositions.Count > 0)
                    pos = treePositions[Random.Range(0, treePositions.Count)] +
                          new Vector3(Random.Range(-3.5f, 3.5f), 0f, Random.Range(-3.5f, 3.5f));
                else
                    pos = RandomFloorPoint();

                if (!IsPointInArena(pos, 1.5f)) continue;
                float r = Random.Range(0.9f, 1.6f);
                SpawnPatch(go.transform, "BrushPatch", pos, r, BrushColor, SurfaceType.DeadBrush);
            }

            for (int i = 0; i < Scaled(BOULDER_COUNT); i++)
            {
                var pos = RandomFloorPoint();
                if (!IsPointInArena(pos, 2.5f)) continue;
                float size = Random.Range(0.5f, 1.1f);
                SpawnBoulder(go.transform, pos, size);
            }

            for (int i = 0; i < Scaled(BOULDER_CLUSTER_COUNT); i++)
            {
                var center = RandomFloorPoint();
                if (!IsPointInArena(center, 3.5f)) continue;

                // Random.Range with int bounds excludes the top, so each cluster gets 2 or 3
                // boulders.
                int count = Random.Range(2, 4);
                SpawnPatch(go.transform, "RockPatch_Cluster", center, Random.Range(3.2f, 4.5f), RockPatchCol, SurfaceType.Rocks);

                for (int k = 0; k < count; k++)
                {
                    var offset = new Vector3(Random.Range(-1.6f, 1.6f), 0f, Random.Range(-1.6f, 1.6f));
                    // Cluster boulders are not rechecked against the arena, though SpawnBoulder
                    // still skips keep-out areas.
                    SpawnBoulder(go.transform, center + offset, Random.Range(0.6f, 1.3f));
                }
            }
        }

        // ---------- floor map ----------

        // Cells at the centre are leaves, cells mostly covered by rock
        // patches are rock, and the rest are left to the map's shares.
        private void BuildFloorMap()
        {
            // The dressing is this instant's colliders.
            Physics.SyncTransforms();
            // "Centre" means within 8 units, and "mostly" means a RockCover of at least 0.5. The
            // second predicate accepts cells whose centre lies within 110.5, which is
            // WalkableRadius plus 4.
            GroundMap.Build(SCENE_HALF_EXTENT, GROUND_CELL_SIZE, GroundShares,
                centre => centre.magnitude < GROUND_CELL_SIZE ? SurfaceType.DeadLeaves
                        : RockCover(centre) >= 0.5f           ? SurfaceType.Rocks
                        : null,
                centre => centre.magnitude < WalkableRadius + 4f);
            // Tiles are laid from the finished map.
            BuildGroundTiles(transform);
        }

        /// <summary>
        /// 106.5: the radius of the wall and clump ring, also used for the map predicate and the
        /// share sampling.
        /// </summary>
        private static float WalkableRadius
        {
            get { return SCENE_HALF_EXTENT - 3.5f; }
        }

        /// <summary>
        /// Fraction of a cell that reads as rocks, from a 4×4 grid of probes at 2-unit spacing and
        /// y 0.15. For a cell centred on (16, 0), the probes sit at x 13, 15, 17, 19 and z -3, -1,
        /// 1, 3. Eight rock hits out of 16 give 0.5, enough for the rocks rule.
        /// </summary>
        private static float RockCover(Vector2 centre)
        {
            int rocks = 0;
            const float CellSize = GROUND_CELL_SIZE;
            const int Sub = 4;
            for (int ix = 0; ix < Sub; ix++)
                for (int iz = 0; iz < Sub; iz++)
                {
                    Vector3 p = new Vector3(
                        centre.x - CellSize / 2f + (ix + 0.5f) * (CellSize / Sub),
                        0.15f,
                        centre.y - CellSize / 2f + (iz + 0.5f) * (CellSize / Sub));
                    if (GroundSurface.ProbePatches(p) == SurfaceType.Rocks) rocks++;
                }
            return rocks / (float)(Sub * Sub);
        }

        /// <summary>
        /// Lays one 0.04-thick tile per map cell at y 0.02 with its collider removed, coloured and
        /// dressed by its surface; anything but rocks or mud is drawn as leaves. It then starts the
        /// share log.
        /// </summary>
        private void BuildGroundTiles(Transform parent)
        {
            var tilesGo = new GameObject("GroundTiles");
            tilesGo.transform.SetParent(parent);

            int size = GroundMap.Size;
            float cell = GroundMap.CellSize;
            for (int ix = 0; ix < size; ix++)
                for (int iz = 0; iz < size; iz++)
                {
                    SurfaceType surface = GroundMap.Cell(ix, iz);
                    Vector2 centre = GroundMap.CellCentre(ix, iz);

                    var tile = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    tile.name = "Tile_" + surface;
                    tile.transform.SetParent(tilesGo.transform);
                    tile.transform.position = new Vector3(centre.x, 0.02f, centre.y);
                    tile.transform.localScale = new Vector3(cell, 0.04f, cell);
                    Object.Destroy(tile.GetComponent<Collider>());
                    Color col = surface == SurfaceType.Rocks ? RockPatchCol
                              : surface == SurfaceType.Mud   ? MudColor : LeafColor;
                    tile.GetComponent<MeshRenderer>().material.color = col;

                    GroundLook.Keep(tile,
                        surface == SurfaceType.Rocks ? GroundLook.Kind.Rocky
                        : surface == SurfaceType.Mud ? GroundLook.Kind.Mud
                        : GroundLook.Kind.Leaves);
                }

            StartCoroutine(LogGroundShares());
        }

        // The whole floor, the way a footstep will sample it, so the share
        // line cannot flatter the map — it is measured off the tiles that
        // were actually laid.
        private System.Collections.IEnumerator LogGroundShares()
        {
            yield return null; // tiles are in the scene by now
            Physics.SyncTransforms();
            // Probes a 1-unit grid from -109.5 to 109.5 on both axes, 220 × 220 points, keeps
            // those inside the 106.5 circle, and logs each surface's share of those samples as a
            // percentage.
            var totals = new Dictionary<SurfaceType, int>();
            int samples = 0;
            for (float x = -SCENE_HALF_EXTENT + 0.5f; x < SCENE_HALF_EXTENT; x++)
                for (float z = -SCENE_HALF_EXTENT + 0.5f; z < SCENE_HALF_EXTENT; z++)
                {
                    if (new Vector2(x, z).magnitude > WalkableRadius) continue;
                    SurfaceType s = GroundSurface.Probe(new Vector3(x, 0.15f, z));
                    totals.TryGetValue(s, out int n);
                    totals[s] = n + 1;
                    samples++;
                }

            var line = new System.Text.StringBuilder("[GROUND] Floor shares:");
            foreach (var kv in totals)
                line.Append($" {kv.Key} {100f * kv.Value / samples:F1}%");
            Debug.Log(line.ToString());
        }

        /// <summary>
        /// Clears the static map and keep-out areas so the next scene does not inherit this
        /// forest's data.
        /// </summary>
        private void OnDestroy()
        {
            GroundMap.Clear();
            ForestKeepOut.Clear();
        }

        // ---------- dropped bodies ----------

        // A few whole bodies, and the rest single bones on open ground.
        private void ScatterRemains(Transform parent)
        {
            // Sixteen attempts: the first three indices are bodies and the rest are lone bones. A
            // point that fails the 4-unit arena check skips its attempt, so fewer may appear.
            // Piece totals are summed from what Remains returns.
            Transform holder = new GameObject("Remains").transform;
            holder.SetParent(parent, false);

            int bodies = 0, pieces = 0;
            for (int i = 0; i < 16; i++)
            {
                var pos = RandomFloorPoint();
                if (!IsPointInArena(pos, 4f)) continue;
                if (i < 3)
                {
                    pieces += Remains.Body(holder, pos,
                        Random.Range(0f, 360f), RemainsTint);
                    bodies++;
                }
                else
                {
                    pieces += Remains.Lone(holder, pos, RemainsTint);
                }
            }
            Debug.Log($"[FOREST] remains: {bodies} fallen bodies, {pieces} bone pieces");
        }

        // ---------- helpers ----------

        private Vector3 RandomFloorPoint()
        {
            // Uniform over the square ±108, 2 units in from the edge; callers filter further with
            // IsPointInArena.
            float x = Random.Range(-(SCENE_HALF_EXTENT - 2f), SCENE_HALF_EXTENT - 2f);
            float z = Random.Range(-(SCENE_HALF_EXTENT - 2f), SCENE_HALF_EXTENT - 2f);
            return new Vector3(x, 0f, z);
        }

        /// <summary>
        /// Tests a square, not the walkable circle, so with the default margin any point with |x|
        /// and |z| up to 108.5 passes, corners included. It also rejects the 4-unit spawn circle
        /// and points within 2 of a keep-out area, and ignores y.
        /// </summary>
        private bool IsPointInArena(Vector3 p, float marginFromEdge = 1.5f)
        {
            if (Mathf.Abs(p.x) > SCENE_HALF_EXTENT - marginFromEdge) return false;
            if (Mathf.Abs(p.z) > SCENE_HALF_EXTENT - marginFromEdge) return false;
            if (new Vector2(p.x, p.z).magnitude < SPAWN_SAFE_RADIUS) return false;

            // And not where a village will be.
            if (ForestKeepOut.Contains(p, 2f)) return false;

            return true;
        }

        private void SpawnPatch(Transform parent, string kind, Vector3 pos, float radius, Color colour, SurfaceType surface)
        {
            // Don't lay a patch over a village site.
            if (ForestKeepOut.Contains(pos, radius)) return;
            GroundSurface.CreatePatch(parent, kind, pos, radius, colour, surface);
        }

        private void SpawnBoulder(Transform parent, Vector3 pos, float size)
        {
            // Skipped outright if its footprint touches a keep-out area, in which case its base
            // patch is not laid either.
            if (ForestKeepOut.Contains(pos, size)) return;
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = "Boulder";
            go.transform.SetParent(parent);
            // Centred at half its height so an upright boulder rests on y 0; the tilt of up to 8
            // degrees can sink or lift a corner.
            go.transform.position = new Vector3(pos.x, size * 0.5f, pos.z);
            go.transform.localScale = new Vector3(size * 1.1f, size, size * 0.95f);
            go.transform.rotation = Quaternion.Euler(Random.Range(-8f, 8f), Random.Range(0f, 360f), Random.Range(-8f, 8f));

            var r = go.GetComponent<MeshRenderer>();
            float tint = Random.Range(-0.05f, 0.05f);
            r.material.color = new Color(BoulderCol.r + tint, BoulderCol.g + tint, BoulderCol.b + tint, 1f);

            // Boulders are tagged Wall, while trunks are tagged Tree.
            go.tag = "Wall";
            ForestLooks.DressBoulder(go, size);

            // A rock patch under each boulder with a radius of half its size plus 1: a size 0.8
            // boulder gets a 1.4 patch.
            SpawnPatch(parent, "RockPatch_BoulderBase", pos, size * 0.5f + 1.0f, RockPatchCol, SurfaceType.Rocks);
        }
        // ---------- bed of the valley ----------

        private void StartAmbientBeds()
        {
            // Two looping stereo beds, the second started a moment later.
            SpawnAmbient("Audio/Ambiance/ForestStereoBeds/Forest_Stereo_Bed_A", 1.0f);
            SpawnAmbient("Audio/Ambiance/ForestStereoBeds/Forest_Stereo_Bed_B", 1.0f, 0.25f);
        }

        /// <summary>
        /// Non-spatial looping bed on the Environment bus; the volume and the binding baseline both
        /// include AmbienceGain. A positive delay starts it through PlayDelayed, and a missing clip
        /// logs a warning and adds nothing.
        /// </summary>
        private void SpawnAmbient(string path, float baseline, float startDelay = 0f)
        {
            AudioClip clip = Resources.Load<AudioClip>(path);
            if (clip == null)
            {
                Debug.LogWarning("[AMBIENT] missing clip at Resources/" + path);
                return;
            }
            Debug.Log($"[AMBIENT] loaded {path} ({clip.length:0.0}s, {clip.channels}ch), baseline {baseline:0.00}, delay {startDelay:0.00}s");

            var go = new GameObject("Ambient_" + Path.GetFileName(path));
            go.transform.SetParent(transform);
            AudioSource src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.loop = true;
            // 2D: the bed surrounds the listener wherever they stand.
            src.spatialBlend = 0f;
            src.playOnAwake = false;
            src.volume = baseline * AmbienceGain;
            var binding = go.AddComponent<BoundAudioSource>();
            binding.Bus = "Environment";
            binding.SetBaseline(baseline * AmbienceGain);
            if (startDelay > 0f) src.PlayDelayed(startDelay);
            else src.Play();
        }

        // Distant bird calls from whatever clips are in the folder. Silent
        // while the folder is empty.
        private const string BIRD_CLIPS_PATH = "Audio/SFX/Birds";

        /// <summary>
        /// Loads every clip in the birds folder and hands them all to one ForestBirds component on
        /// this object; with no clips, no component is added.
        /// </summary>
        private void StartDistantCorvidCalls()
        {
            var clips = Resources.LoadAll<AudioClip>(BIRD_CLIPS_PATH);
            if (clips == null || clips.Length == 0)
            {
                Debug.Log($"[FOREST] No bird clips at Resources/{BIRD_CLIPS_PATH}/ — the forest birds are silent.");
                return;
            }
            gameObject.AddComponent<ForestBirds>().Species = clips;
        }

        /// <summary>
        /// Per-stream settings. Zero MinDistance and RefDistance mean SpawnStreams' defaults (3 and
        /// STREAM_REF_DISTANCE), and a zero LowPassCutoff means no filter.
        /// </summary>
        private struct StreamSpec
        {
            public string ClipPath;
            public Vector3 Pos;
            public float MaxDistance;
            public float LowPassCutoff;
            public float MinDistance;
            public float RefDistance;
        }
    }
}
