using UnityEngine;
using PathwayToMiririx.Accessibility;
using PathwayToMiririx.Audio;

namespace PathwayToMiririx.Scenes
{
    /// <summary>
    /// A door in the castle hall. Three things:
    ///  1. a looping finder sound (Audio/SFX/Castle/Door_Finder_&lt;id&gt;, falling back to
    ///     Main East's) at the doorway, pitched by the door's side, with a muffled far copy
    ///     of the same recording heard out past REACH;
    ///  2. a point light that breathes and brightens as the player comes in close: off at
    ///     the reach edge, full at the jamb;
    ///  3. an open sound as the player steps into the doorway, and for the Main Hall's
    ///     doors a close sound once the player has passed through.
    /// </summary>
    public sealed class DungeonDoor : MonoBehaviour
    {
        /// <summary>
        /// The near finder's linear rolloff ends here, where the far copy's rolloff begins.
        /// </summary>
        public const float REACH = 8.6f;          // the finder's audible distance and the glow's reach
        public string Id;        // Main_East, Lower_Central, ... - the finder file stem
        AudioSource _finder, _far;
        public static bool Silenced => _quiet;
        static bool _quiet;
        static string _except;
        // Every finder falls silent except the one named.
        public static void SetQuiet(bool quiet, string except = null)
        {
            // An unquiet call always clears the exception, so a stale name can't survive into the
            // next quiet.
            if (!quiet) except = null;  // except only goes with quiet
            if (_quiet == quiet && _except == except) return;
            _quiet = quiet;
            _except = except;
            Debug.Log("[DOORS] finders " + (quiet ? "quiet" + (except != null ? ", except " + except : "") : "back"));
            foreach (var d in _all)
            {
                if (d == null) continue;
                bool play = d.ShouldPlay;
                // The near finder and its far copy are both started and stopped together.
                foreach (var src in new[] { d._finder, d._far })
                {
                    if (src == null) continue;
                    if (!play) src.Stop();
                    else if (!src.isPlaying)
                    {
                        // Restarts at a random point in the first 90% of the clip, so doors don't
                        // come back in phase.
                        src.time = Random.Range(0f, src.clip.length * 0.9f);
                        src.Play();
                    }
                }
            }
        }
        bool ShouldPlay => !_quiet || Id == _except;
        /// <summary>
        /// Read once when the class loads; launching with -nofarhint turns the far copy off for
        /// every door.
        /// </summary>
        static readonly bool FAR_HINT = System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-nofarhint") < 0;
        const float FINDER_BOOST_DB = 2f;
        const float FAR_REACH = 51.6f;
        const float FAR_GAIN_DB = -17f;
        const float FAR_LOWPASS = 1600f;
        const string FOLDER = "Audio/SFX/Castle/";
        const string FALLBACK_FINDER = "Door_Finder_Main_East";
        const float FINDER_LEVEL_CUT = 0.6f;
        const float FINDER_VOLUME = 0.48f;
        /// <summary>
        /// An Upper_ door's finder plays at 0.48 × 0.5 = 0.24.
        /// </summary>
        float FinderVolume => (Id != null && Id.StartsWith("Upper_"))
            ? FINDER_VOLUME * UPPER_FINDER_CUT : FINDER_VOLUME;
        const float UPPER_FINDER_CUT = 0.5f;   // upper floor: half the core
        const float OPEN_VOLUME = 0.8f;
        const float OPEN_COOLDOWN = 2.5f;
        const float GLOW_MAX = 0.9f;
        static readonly Color GlowColour = new Color(1f, 0.82f, 0.55f, 1f);

        Light _glow;
        Transform _player;
        float _phase;
        float _lastOpen = -10f;

        // Every live door, for SetQuiet.
        static readonly System.Collections.Generic.List<DungeonDoor> _all = new();
        void OnEnable() { _all.Add(this); }
        void OnDisable() { _all.Remove(this); }
        void OnDestroy()
        {
            _all.Remove(this);
            // When the last door is gone, the quiet state is reset so a freshly built hall doesn't
            // start silenced.
            if (_all.Count == 0) { _quiet = false; _except = null; }
        }

        // Each door's finder is pitched by the side of the hall it stands on.
        float PitchForId()
        {
            if (Id == null) return 1f;
            // Steps of three semitones: West ×0.707, South ×0.841, North ×1.189, East ×1.414. Ids
            // ending otherwise, such as Central or Tower, play at the recorded pitch.
            if (Id.EndsWith("West")) return Mathf.Pow(2f, -1f / 2f);
            if (Id.EndsWith("South")) return Mathf.Pow(2f, -1f / 4f);
            if (Id.EndsWith("North")) return Mathf.Pow(2f, 1f / 4f);
            if (Id.EndsWith("East")) return Mathf.Pow(2f, 1f / 2f);
            return 1f;
        }

        /// <summary>Centre at localPos; the trigger is `width` wide across `along` (a unit
        /// axis).</summary>
        public static DungeonDoor Make(Transform hall, string id, Vector3 localPos, Vector3 along, float width)
        {
            var go = new GameObject("DungeonDoor_" + id);
            go.transform.SetParent(hall, false);
            // Lifted 1.8 m, with the box centre 0.3 m lower and 3 m tall, so the trigger spans the
            // floor to 3 m.
            go.transform.localPosition = localPos + Vector3.up * 1.8f;
            var box = go.AddComponent<BoxCollider>();
            box.isTrigger = true;
            // along must be close to the X or the Z axis; any other direction is treated as Z.
            bool acrossX = Mathf.Abs(along.x) > 0.5f;
            box.size = acrossX
                ? new Vector3(width, 3f, 1.4f)
                : new Vector3(1.4f, 3f, width);
            box.center = new Vector3(0f, -0.3f, 0f);
            var d = go.AddComponent<DungeonDoor>();
            d.Id = id;
            return d;
        }

        void Start()
        {
            var pg = GameObject.FindGameObjectWithTag("Player");
            if (pg != null) _player = pg.transform;
            _phase = Random.Range(0f, 10f);

            var clip = Resources.Load<AudioClip>("Audio/SFX/Castle/Door_Finder_" + Id)
                    ?? Resources.Load<AudioClip>("Audio/SFX/Castle/Door_Finder_Main_East");
            if (clip != null)
            {
                _finder = Make3D(gameObject, clip, FinderVolume, true, FINDER_BOOST_DB);
                _finder.pitch = PitchForId();
                _finder.time = Random.Range(0f, clip.length * 0.9f);
                if (ShouldPlay) _finder.Play();
                // The far copy starts at the same offset and pitch as the near finder so the two
                // stay in step.
                if (FAR_HINT) StartFarHint(clip, _finder.time);
            }
            else Debug.LogWarning("[DOORS] no finder sound for " + Id);

            var g = new GameObject("Glow");
            g.transform.SetParent(transform, false);
            _glow = g.AddComponent<Light>();
            _glow.type = LightType.Point;
            _glow.color = GlowColour;
            _glow.range = 4f;
            _glow.intensity = 0f;
        }

        /// <summary>
        /// The finder's second reach: the same recording, heard out past REACH up to
        /// FAR_REACH, quieter and low-passed, in step with the near finder.
        /// </summary>
        void StartFarHint(AudioClip clip, float startAt)
        {
            var host = new GameObject("FinderFar");
            host.transform.SetParent(transform, false);
            var src = host.AddComponent<AudioSource>();
            src.clip = clip;
            src.loop = true;
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Logarithmic;
            // The far copy holds its level inside REACH and then fades logarithmically out to
            // FAR_REACH, lowered by FAR_GAIN_DB.
            src.minDistance = REACH;
            src.maxDistance = FAR_REACH;
            src.volume = FinderVolume;
            src.dopplerLevel = 0f;
            src.playOnAwake = false;
            src.spatialize = true;
            src.spatializePostEffects = false;
            // The far-end hint is low-passed: a distant finder is heard muffled.
            var lowPass = host.AddComponent<AudioLowPassFilter>();
            lowPass.cutoffFrequency = FAR_LOWPASS;
            lowPass.lowpassResonanceQ = 1f;
            SourceGain.Add(src, FAR_GAIN_DB);
            SpatialSource.Ensure(src);
            var bound = host.AddComponent<BoundAudioSource>();
            bound.Bus = "SFX"; bound.SetBaseline(FinderVolume);
            src.time = startAt;
            src.pitch = PitchForId();
            _far = src;
            if (ShouldPlay) src.Play();
        }

        static AudioSource Make3D(GameObject go, AudioClip clip, float volume, bool loop,
                                  float boostDb = 0f)
        {
            var src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.loop = loop;
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = 1f;
            src.maxDistance = REACH;
            src.volume = volume;
            src.dopplerLevel = 0f;
            src.playOnAwake = false;
            // Explicitly HRTF-spatialized.
            src.spatialize = true;
            src.spatializePostEffects = false;
            if (boostDb != 0f) SourceGain.Add(src, boostDb);
            SpatialSource.Ensure(src);
            var bound = go.AddComponent<BoundAudioSource>();
            bound.Bus = "SFX"; bound.SetBaseline(volume);
            return src;
        }

        void Update()
        {
            if (_player == null || _glow == null) return;
            float far = Vector3.Distance(_player.position, transform.position);
            // 1 within 1 m, 0 at REACH or beyond; at 4.8 m, (8.6 − 4.8) / 7.6 = 0.5.
            float vis = Mathf.Clamp01((REACH - far) / (REACH - 1f));
            // Swings between 0.5 and 1 with a period of about 2.9 s; _phase keeps doors from
            // breathing together.
            float breath = 0.75f + 0.25f * Mathf.Sin((Time.time + _phase) * 2.2f);
            _glow.intensity = GLOW_MAX * vis * breath;  // zero at the reach edge, full at the jamb
        }

        void OnTriggerEnter(Collider other)
        {
            if (other.GetComponent<PlayerController>() == null) return;  // a non-player thing passing a door shouldn't click it
            // Jitter at the trigger edge would otherwise replay the sound on every re-entry.
            if (Time.time - _lastOpen < OPEN_COOLDOWN) return;
            _lastOpen = Time.time;
            bool towerDoor = Id == "Main_Tower" || Id == "Upper_Central";
            // Main hall doors try the hall clip first. Main_Tower and Upper_Central skip the plain
            // open clip; anything not found ends at the impact clip.
            var clip = (IsMainHallDungeon ? Resources.Load<AudioClip>("Audio/SFX/Castle/Door_Open_Hall")
                        : null)
                    ?? (towerDoor ? null : Resources.Load<AudioClip>("Audio/SFX/Castle/Door_Open"))
                    ?? Resources.Load<AudioClip>("Audio/SFX/Impacts/ElderDoorOpen");  // legacy fallback
            PlayDoor(clip, "opens");
        }

        // The Main Hall's doors also close behind the player once passed through.
        bool IsMainHallDungeon => Id != null && Id.StartsWith("Main_") && Id != "Main_Tower";
        void OnTriggerExit(Collider other)
        {
            if (!IsMainHallDungeon || other.GetComponent<PlayerController>() == null) return;
            // Has its own timer, so an open doesn't block the close that follows it.
            if (Time.time - _lastClose < OPEN_COOLDOWN) return;
            // Did we actually go THROUGH it? (outwards, away from the hall's centre)
            var hall = transform.parent;
            if (hall == null) return;
            var hallPos = hall.position;
            var p = transform.position;
            var ip = other.transform.position;
            // Outward points from the hall's centre to the door. A door at the centre gives a zero
            // vector, so no close ever plays there.
            var fwd = new Vector3(p.x - hallPos.x, 0f, p.z - hallPos.z).normalized;
            // Leaving on the hall side means the player backed out, not through.
            if (Vector3.Dot(new Vector3(ip.x - p.x, 0f, ip.z - p.z), fwd) <= 0f) return;
            _lastClose = Time.time;
            PlayDoor(Resources.Load<AudioClip>("Audio/SFX/Castle/Door_Close_Hall"), "closes behind you");
        }

        void PlayDoor(AudioClip clip, string what)
        {
            if (clip == null) return;
            var go = new GameObject("Door_" + Id);
            go.transform.SetParent(transform, false);
            AudioSource src;
            // Stereo clips play at volume 1; mono clips play at OPEN_VOLUME through the 3D chain.
            if (clip.channels == 2)
            {
                // Stereo clips can't take HRTF spatialization, so they play as 2D.
                src = go.AddComponent<AudioSource>();
                src.clip = clip;
                src.spatialBlend = 0f;
                src.playOnAwake = false;
                var bound = go.AddComponent<BoundAudioSource>();
                bound.Bus = "SFX"; bound.SetBaseline(1f);
            }
            else
            {
                src = Make3D(go, clip, OPEN_VOLUME, false);
                // Heard much farther than the finder's REACH.
                src.maxDistance = 30f;
            }
            src.Play();
            // Half a second of slack past the clip before its host is removed.
            Destroy(go, clip.length + 0.5f);
            Debug.Log($"[DOORS] {Id} door {what} ({clip.name})");
        }

        /// <summary>
        /// Starts far in the past, like _lastOpen, so the first close isn't held back by the
        /// cooldown.
        /// </summary>
        float _lastClose = -10f;
    }
}
