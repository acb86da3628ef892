using System;
using System.Collections;
using System.Collections.Generic;
using PathwayToMiririx.Audio;
using PathwayToMiririx.Game;
using UnityEngine;

namespace PathwayToMiririx.Scenes
{
    /// <summary>
    /// The elder scene's castle world.
    /// </summary>
    public sealed class CastleController : MonoBehaviour
    {
        /// <summary>
        /// The ground built from this is 20 * 2 + 4 = 44 m wide, spanning ±22. That reaches the
        /// walls' outer faces at 21.5 + 0.5.
        /// </summary>
        const float SCENE_HALF_EXTENT = 20f;
        /// <summary>
        /// Wall centre lines. With the 1 m thickness, the inner faces sit at ±21.
        /// </summary>
        const float WALL_OFFSET = 21.5f;
        const float WALL_THICKNESS = 1f;
        const float WALL_HEIGHT = 5f;

        /// <summary>
        /// Default arch width for any entrance without an explicit width.
        /// </summary>
        const float DEFAULT_ENTRANCE_WIDTH = 2.5f;

        /// <summary>
        /// The elder's chamber door width.
        /// </summary>
        const float ELDERS_DOOR_WIDTH = 2.5f;

        /// <summary>
        /// The horn's range: you can still hear it from across the castle.
        /// </summary>
        const float ELDERS_HORN_MAX_DISTANCE = 130f;

        /// <summary>
        /// Set only when the prominent entrance is elders_chamber. Otherwise it stays null.
        /// </summary>
        AudioHomingBeacon _elderBeacon;

        MusicPlayer _music;
        /// <summary>
        /// A Resources path, so it carries no file extension.
        /// </summary>
        const string HOPE_MUSIC_PATH = "Audio/Music/Glittering hope";

        void Start()
        {
            // The override is static, so a value set in an earlier scene would persist. It is
            // cleared here.
            Footsteps.DefaultSurfaceOverride = null;
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-wandpreview") >= 0) StartCoroutine(WandPreview());
            // CastleHunt must be added before StartAmbientBeds, which looks it up with
            // GetComponent.
            gameObject.AddComponent<CastleHunt>();
            SceneLighting.ApplyCastleAtmosphere(transform);
            // MusicPlayer.Instance must already exist when this runs.
            StartMusic();
            StartAmbientBeds();
            // Tell the player where they are. Sounds tell the rest.
            SpeakGreeting();
        }

        void SpeakGreeting()
        {
            Accessibility.Speech.SayUrgent("You are the bearer of Una's scorch. You stand in the castle's main hall.");
            // Quest state restarts every time this scene starts, before the quests are announced.
            CastleQuests.Reset();
            StartCoroutine(QuestNotice.Show("castle",
                "The castle's quests. One: the main hall's treasures. Find the two bags of gold and the two bows in the main " +
                "hall's four dungeons, for a bonus of 1000 points. Two: the staircase. Climb it to the upper hall, and beware its trap. " +
                "Press Escape to skip.",
                25f, () =>
                {
                    // The condition holds while there is no CastleHunt or the player has not gone
                    // upstairs.
                    var hunt = FindFirstObjectByType<CastleHunt>();
                    return hunt == null || !hunt.Upstairs;
                }));
        }

        void BuildGround()
        {
            // Castle floors a touch wider than the play area, so nobody reads the edge.
            var ground = GameObject.CreatePrimitive(PrimitiveType.Cube);
            ground.name = "Ground";
            // Half of the 0.5 m thickness below zero puts the ground's top face at y = 0.
            ground.transform.position = new Vector3(0f, -0.25f, 0f);
            ground.transform.localScale = new Vector3(SCENE_HALF_EXTENT * 2f + 4f, 0.5f, SCENE_HALF_EXTENT * 2f + 4f);
            ground.GetComponent<MeshRenderer>().material.color = new Color(0.35f, 0.4f, 0.35f, 1f);
            GroundLook.Keep(ground, GroundLook.Kind.Cobble, 1.8f, 0f);
        }

        void BuildWallsAndEntrances()
        {
            // North wall.
            BuildWall("north", WALL_OFFSET);
            BuildWall("south", -WALL_OFFSET);
            BuildWall("west", -WALL_OFFSET);
            BuildWall("east", WALL_OFFSET);
        }

        /// <summary>
        /// Builds one long solid wall, leaving openings for the entrances that sit on it.
        /// </summary>
        void BuildWall(string wallName, float offset)
        {
            var wallEntrances = new List<EntranceDef>();
            for (var i = 0; i < Entrances.Length; i++)
                if (Entrances[i].Wall == wallName)
                    wallEntrances.Add(Entrances[i]);
            // Openings are cut in order along the wall. They must not overlap and must lie within
            // ±21.5.
            wallEntrances.Sort((a, b) => a.Along.CompareTo(b.Along));
            var segmentStart = -WALL_OFFSET;
            var segmentEnd = WALL_OFFSET;
            var cursor = segmentStart;
            foreach (var entrance in wallEntrances)
            {
                // A north entrance at 0 with width 2.5 leaves walls from -21.5 to -1.25 and from
                // 1.25 to 21.5.
                var openingStart = entrance.Along - entrance.Width * 0.5f;
                var openingEnd = entrance.Along + entrance.Width * 0.5f;
                // An opening that starts at the cursor leaves no segment before it.
                if (openingStart > cursor)
                    AddWallSegment(wallName, offset, cursor, openingStart);
                AddEntrance(wallName, offset, entrance);
                cursor = openingEnd;
            }
            if (cursor < segmentEnd)
                AddWallSegment(wallName, offset, cursor, segmentEnd);
        }

        void AddWallSegment(string wallName, float offset, float alongStart, float alongEnd)
        {
            var centre = (alongStart + alongEnd) * 0.5f;
            var length = alongEnd - alongStart;
            // Slivers under a millimetre are skipped.
            if (length <= 0.001f) return;
            var wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
            wall.name = $"Wall_{wallName}_{alongStart:F1}_{alongEnd:F1}";
            // The "Wall" tag must exist in the project's tag list, or Unity throws on assignment.
            wall.tag = "Wall";
            Vector3 scale;
            Vector3 position;
            if (wallName == "north" || wallName == "south")
            {
                scale = new Vector3(length, WALL_HEIGHT, WALL_THICKNESS);
                position = new Vector3(centre, WALL_HEIGHT * 0.5f, offset);
            }
            else
            {
                scale = new Vector3(WALL_THICKNESS, WALL_HEIGHT, length);
                position = new Vector3(offset, WALL_HEIGHT * 0.5f, centre);
            }
            wall.transform.localScale = scale;
            wall.transform.position = position;
            wall.GetComponent<MeshRenderer>().material.color = new Color(0.29f, 0.27f, 0.31f, 1f);
        }

        struct EntranceDef
        {
            /// <summary>
            /// Ids must match the cases in CurtainTrigger.RevealLineFor and the "elders_chamber"
            /// checks.
            /// </summary>
            public string Id;
            public string Wall;
            /// <summary>
            /// The position along the wall from the hall centre: x on north and south walls, z on
            /// east and west.
            /// </summary>
            public float Along;
            public string CuePath;
            public float Width;
            /// <summary>
            /// The elders' chamber cue is the game's one prominent spatial homing cue.
            /// </summary>
            public bool Prominent;
            public float MaxDistance;
        }

        /// <summary>
        /// The chamber beckons with the call, while the other passages offer only quiet ambient pings.
        /// </summary>
        static readonly EntranceDef[] Entrances =
        {
            new EntranceDef { Id = "elders_chamber", Wall = "east", Along = -14f,
                CuePath = "Audio/Cues/The Call", Width = ELDERS_DOOR_WIDTH,
                Prominent = true, MaxDistance = ELDERS_HORN_MAX_DISTANCE },
            // Three unexplored passages, each with a quiet ambient ping.
            new EntranceDef { Id = "passage_north", Wall = "north", Along = 0f,
                CuePath = "Audio/Ambiance/AtmosPing", Width = DEFAULT_ENTRANCE_WIDTH,
                Prominent = false, MaxDistance = 30f },
            new EntranceDef { Id = "passage_south", Wall = "south", Along = 0f,
                CuePath = "Audio/Ambiance/AtmosPing", Width = DEFAULT_ENTRANCE_WIDTH,
                Prominent = false, MaxDistance = 30f },
            new EntranceDef { Id = "tunnel_west", Wall = "west", Along = 0f,
                CuePath = "Audio/Ambiance/AtmosPing", Width = DEFAULT_ENTRANCE_WIDTH,
                Prominent = false, MaxDistance = 30f },
        };

        /// <summary>
        /// Places an anchor named with the Entrance_ prefix in the wall's opening, with a curtain trigger
        /// across it and a cue source behind it.
        /// </summary>
        void AddEntrance(string wallName, float offset, EntranceDef def)
        {
            var bothNorthSouth = wallName == "north" || wallName == "south";
            var position = bothNorthSouth
                ? new Vector3(def.Along, WALL_HEIGHT * 0.5f, offset)
                : new Vector3(offset, WALL_HEIGHT * 0.5f, def.Along);

            // The curtain and cue both hang under this anchor. CurtainTrigger destroys its parent,
            // so the curtain must stay a direct child.
            var anchor = new GameObject("Entrance_" + def.Id);
            anchor.transform.SetParent(transform);
            anchor.transform.position = position;

            // Trigger covering the same rectangle as the opening, so the player can walk
            // through it and break the curtain.
            var curtainGo = new GameObject("Curtain");
            curtainGo.transform.SetParent(anchor.transform);
            curtainGo.transform.localPosition = Vector3.zero;
            var collider = curtainGo.AddComponent<BoxCollider>();
            collider.isTrigger = true;
            // The opening is WALL_HEIGHT tall, centred at WALL_HEIGHT * 0.5f
            // -- which the anchor above already sits at -- so the trigger matches by default.
            collider.size = bothNorthSouth
                ? new Vector3(def.Width, WALL_HEIGHT, WALL_THICKNESS)
                : new Vector3(WALL_THICKNESS, WALL_HEIGHT, def.Width);
            curtainGo.AddComponent<CurtainTrigger>().EntranceId = def.Id;

            // A cue source behind every entrance.
            var cueGo = new GameObject("Cue");
            cueGo.transform.SetParent(anchor.transform);
            cueGo.transform.localPosition = Vector3.zero;
            if (def.Prominent)
            {
                // The elder's call is a homing beacon, so the sound points the whole way.
                var beacon = cueGo.AddComponent<AudioHomingBeacon>();
                beacon.Clip = Resources.Load<AudioClip>(def.CuePath);
                beacon.SourceMaxDistance = def.MaxDistance;
                // Only the elders' beacon is kept, so OnEldersChamberEntered can silence it.
                if (def.Id == "elders_chamber")
                {
                    _elderBeacon = beacon;
                }
            }
            else
            {
                var source = cueGo.AddComponent<AudioSource>();
                source.clip = Resources.Load<AudioClip>(def.CuePath);
                source.spatialBlend = 1f;
                // Logarithmic rolloff so the sound reaches toward the player across the whole hall.
                source.rolloffMode = AudioRolloffMode.Logarithmic;
                // Full volume within 3 m. With logarithmic rolloff the level stops falling at
                // maxDistance rather than cutting to silence.
                source.minDistance = 3f;
                source.maxDistance = def.MaxDistance;
                source.volume = 0.35f;
                source.loop = true;
                // Awake has already run with no clip when the source is added, so Play is called
                // explicitly below.
                source.playOnAwake = true;
                source.spatialize = true;
                source.spatializePostEffects = false;
                SpatialSource.Ensure(source);
                var bound = cueGo.AddComponent<BoundAudioSource>();
                bound.Bus = "SFX";
                // Taken after the volume is set, so the baseline is 0.35.
                bound.SetBaseline(source.volume);
                source.Play();
            }
            // Light spilling out through every passage.
            var isElders = def.Id == "elders_chamber";
            SceneLighting.SpawnPassageDaylight(anchor.transform, wallName, offset, def.Along, def.Width, isElders);
        }

        /// <summary>Spawns an enlarged wand beside the player — for reviewing the wand's forward angle in a shot.</summary>
        IEnumerator WandPreview()
        {
            // Start order across objects is not fixed. Waiting a frame lets the player be created
            // and placed first.
            yield return null;
            var player = GameObject.FindGameObjectWithTag("Player");
            if (player == null) yield break;
            // A wand floating just in front of the player, 3x scale so the forward bend reads.
            var rig = new GameObject("WandPreview").transform;
            rig.position = player.transform.position + player.transform.forward * 1.2f
                             + player.transform.right * 1.3f + Vector3.up * 0.4f;
            rig.rotation = player.transform.rotation;
            rig.localScale = Vector3.one * 3f;
            ItemLooks.MakeWand(rig, Vector3.zero, 0.45f);
            // A warm light so the emissive metals and the core have something to catch.
            var light = new GameObject("WandPreviewLight") { transform = { position = rig.position + new Vector3(0f, 1.2f, 0f)
                - player.transform.forward * 0.8f } }.AddComponent<Light>();
            light.type = LightType.Point;
            light.intensity = 2.5f;
            light.range = 5f;
            light.color = new Color(1f, 0.92f, 0.8f);
        }

        void StartMusic()
        {
            _music = MusicPlayer.Instance;
            // Hush the leaking forest theme (from the game scene this one followed).
            if (_music.CurrentClip != null)
            {
                _music.switchCrossfadeSeconds = 1.5f;
                _music.SwitchTo(null);
            }
        }

        /// <summary>
        /// Called by the open elders' chamber door's trigger: ends the elders' chamber call with the
        /// door and hands off the music, so beckoning, music and door all turn over together.
        /// </summary>
        public void OnEldersChamberEntered()
        {
            if (_elderBeacon != null)
            {
                _elderBeacon.enabled = false;
                // Disabling the beacon does not stop the AudioSource beside it, so that is stopped
                // as well.
                var source = _elderBeacon.GetComponent<AudioSource>();
                if (source != null)
                {
                    source.Stop();
                }
            }

            if (_music != null)
            {
                var hope = Resources.Load<AudioClip>(HOPE_MUSIC_PATH);
                if (hope != null)
                {
                    _music.switchCrossfadeSeconds = 0.8f;
                    _music.SwitchTo(hope);
                }
                else
                {
                    Debug.LogWarning("[CASTLE] Hope music not found at Resources/" + HOPE_MUSIC_PATH + "; falling back to silence at door-open.");
                    // With no hope clip, the old music fades to silence over a shorter 0.6 s.
                    _music.switchCrossfadeSeconds = 0.6f;
                    _music.SwitchTo(null);
                }
            }

            // 2.5 s, so the door sound and music change are heard before the scene moves on.
            StartCoroutine(LoadEldersChamberSoon(2.5f));
        }

        /// <summary>
        /// Holds the door-to-chamber transition long enough that it plays as a doorway, not a teleport.
        /// </summary>
        IEnumerator LoadEldersChamberSoon(float delay)
        {
            yield return new WaitForSeconds(delay);
        }

        void StartAmbientBeds()
        {
            DirectionalAmbienceRig.AttachToListener();
            var souls = CastleSouls.Attach(transform, -6f);
            // With no CastleHunt, the souls are not remembered.
            GetComponent<CastleHunt>()?.RememberSouls(souls);
        }

        void SpawnAmbient(string path, float baseline)
        {
            var clip = Resources.Load<AudioClip>(path);
            if (clip == null) return;
            var host = new GameObject("Ambient_" + System.IO.Path.GetFileName(path));
            host.transform.SetParent(transform);
            var source = host.AddComponent<AudioSource>();
            source.clip = clip;
            source.loop = true;
            // Plays as 2D, at the same level anywhere in the hall.
            source.spatialBlend = 0f;
            source.playOnAwake = true;
            source.volume = baseline;
            var bound = host.AddComponent<BoundAudioSource>();
            bound.Bus = "Environment";
            bound.SetBaseline(baseline);
            source.Play();
        }
    }
}
