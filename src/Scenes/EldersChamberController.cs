using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using PathwayToMiririx.Game;
using PathwayToMiririx.Accessibility;
using PathwayToMiririx.Audio;

namespace PathwayToMiririx.Scenes
{
    /// <summary>
    /// The elders' chamber: a closed room holding the four starter items,
    /// each found by its locater sound. The chamber brightens as items are
    /// collected, and the teleport rush plays on the way out.
    /// </summary>
    public sealed class EldersChamberController : MonoBehaviour, IGiftHost
    {
        public const bool HIDDEN = true;

        // Routes pointing at "EldersChamber" resolve to the scene that
        // actually exists.
        public static string Reachable(string scene)
            => scene == "EldersChamber" ? "Castle" : scene;

        /// <summary>
        /// The walls' inner faces sit at ±16 (16.5 minus half of the 1-unit thickness), leaving 1
        /// unit of clearance beyond the ±15 extent used for item placement and wandering.
        /// </summary>
        private const float CHAMBER_HALF_EXTENT = 15f;
        private const float WALL_OFFSET = 16.5f;
        private const float WALL_THICKNESS = 1f;
        private const float WALL_HEIGHT = 5f;
        private const float ITEM_WALL_MARGIN = 2f;
        private const float ITEM_GRID_STEP = 3f;

        // Starter-item audio clips. Locaters loop while their object sits
        // in the chamber; Taken plays one-shot in 2D.
        private const string BOW_LOCATER_PATH = "Audio/Cues/Bow_Arrow_Locater";
        private const string GOLD_LOCATER_PATH = "Audio/Cues/Gold_Locater";
        private const string HORSE_LOCATER_PATH = "Audio/Cues/Horse_Snort_Locater";
        private const string SWORD_LOCATER_PATH = "Audio/Cues/Sword_Drawn_locater";
        private const string HORSE_TROT_PATH = "Audio/Cues/Horse_Trot";
        private const string BOW_TAKEN_PATH = "Audio/Cues/Bow_Arrow_Taken";
        private const string GOLD_TAKEN_PATH = "Audio/Cues/Gold_Taken";
        private const string HORSE_TAKEN_PATH = "Audio/Cues/Horse_Neigh_Taken";

        // The holy-place theme (Hope). It starts the instant you arrive.
        private const string HOPE_MUSIC_PATH = "Audio/Music/Glittering hope";

        /// <summary>The four discoverable objects.</summary>
        public const int TotalStarterItems = 4;
        public const string SwordLabel = "Sword";
        public const string BowLabel = "Bow";
        public const string HorseLabel = "Horse";
        public const string GoldLabel = "Gold";

        /// <summary>
        /// A HashSet, so a label reported twice counts once for every count and unlock check below.
        /// </summary>
        private readonly HashSet<string> _collected = new HashSet<string>();
        // Tracks current brightness t threaded between lerps.
        private float _currentBrightnessT = 0f;
        // Dev key T: force the sword take and the teleport sequence once.
        private bool _debugSwordTaken;

        public int ItemsCollected => _collected.Count;
        /// <summary>
        /// Uses &gt;= rather than ==, so the check still holds if labels other than the four are
        /// ever added.
        /// </summary>
        public bool AllItemsCollected => _collected.Count >= TotalStarterItems;
        public bool HasCollected(string label) => _collected.Contains(label);

        /// <summary>True once the three trio objects are all in hand and the sword is free.</summary>
        public bool SwordUnlocked => _collected.Contains(BowLabel)
                                     && _collected.Contains(HorseLabel)
                                     && _collected.Contains(GoldLabel);

        // Playback pitch of the teleport flyby.
        public const float TELEPORT_PITCH = 0.75f;

        // The soul crowd attached to the chamber.
        private UnityEngine.GameObject _souls;

        // The teleport rush: the flyby passes the listener on a path
        // offset to one side, from far ahead to far behind.
        private const float RUSH_AHEAD = 18f;     // per side, along travel
        private const float RUSH_SIDE_OFFSET = 0.8f;  // perpendicular to travel
        private const float RUSH_DOPPLER = 3f;    // unnatural inhuman swoosh

        // Set by SpawnItems; the teleport orchestration owns muting it.
        private LocaterConductor _conductor;
        void Start()
        {
            // Fresh room: the previous chapter's cue may still be announcing;
            // stop it so this scene's narrative starts clean.
            MessageBoard.SilenceCue();

            // A ground override from the last room must not steer footsteps here.
            Footsteps.DefaultSurfaceOverride = null;

            // SpawnItems must run before anything that touches _conductor. PlayTeleportFlyby and
            // ActiveConductor both read the conductor it creates.
            BuildGround();
            BuildWalls();
            SceneLighting.ApplyElderChamberAtmosphere(transform);
            SpawnItems();

            // 1. Hope must start the instant the player arrives. If it is
            //    already rolling, adopt it instead of restarting.
            EnsureHopeMusic();

            // 2. Ambience surrounds the listener.
            DirectionalAmbienceRig.AttachToListener();

            // The soul crowd, faint (-6 dB).
            _souls = CastleSouls.Attach(transform, -6f);

            // 3. Greet the player and post the chamber's message.
            SpeakGreeting();

            // 4. Start the chamber at darkness t=0. Items collected will
            //    lerp the brightness up via the SceneLighting helper.
            _currentBrightnessT = 0f;
            // Shown brightness and _currentBrightnessT both start at 0, so the first item's lerp
            // starts from what is actually on screen.
            SceneLighting.ApplyElderChamberBrightness(transform, 0f);
        }

        /// <summary>
        /// Dev key T: spawns the sword take and triggers the travel-point
        /// cutscene all at once, so the teleport sequence can be heard
        /// without gathering the whole trio.
        /// </summary>
        void Update()
        {
            if (PlayerController.DevKeys && UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.T)
                && !_debugSwordTaken)
            {
                // Latched, so the dev key fires at most once per chamber instance.
                _debugSwordTaken = true;
                DebugForceSwordTake();
            }
        }

        private void DebugForceSwordTake()
        {
            Speech.SayUrgent("Debug: forcing sword take sequence.");
            // The trio is added straight to the set, with no stats, lerp or conductor call. The
            // sword call then brings the count to 4, so brightness goes 0 to 1 in one 1.2 s lerp
            // and the sparkle fires.
            _collected.Add(BowLabel);
            _collected.Add(HorseLabel);
            _collected.Add(GoldLabel);
            OnStarterItemCollected(SwordLabel);
            PlayTeleportFlyby();
            // Loads 0.3 s after the flyby ends. The landing thud is scheduled for the flyby's end
            // and survives the load because its object is DontDestroyOnLoad.
            StartCoroutine(DebugLoadForestSoon(TeleportDurationSeconds + 0.3f));
        }

        private IEnumerator DebugLoadForestSoon(float delay)
        {
            yield return new WaitForSeconds(delay);
            UnityEngine.SceneManagement.SceneManager.LoadScene("NormalForest");
        }

        // ---------------- starter-items locater audio ----------------

        public LocaterConductor ActiveConductor => _conductor;

        /// <summary>
        /// The line spoken when an item is taken; the chamber speaks none.
        /// </summary>
        public string TakenLine(string label)
        {
            return null;
        }

        /// <summary>
        /// Fired by StarterItemTrigger. Chamber starts pitch-black (t=0);
        /// each item lerps brightness up over ~1s. At 4 items a "Sparkle
        /// of hope" effect and line fire once.
        /// </summary>
        public void OnStarterItemCollected(string label)
        {
            // A duplicate label returns here, before stats, lerp or sparkle run.
            if (!_collected.Add(label)) return;
            // Accumulated stats for the final activity report.
            PlayerStats.OnStarterItemCollected(label);

            // Starts from the last shown value, which may be partway through an earlier lerp, so
            // there is no jump back.
            float previous = _currentBrightnessT;
            // Each item adds a quarter: 1 item gives 0.25, 3 items give 0.75, all 4 give 1.
            float target = _collected.Count / (float)TotalStarterItems;
            StartCoroutine(LerpBrightness(previous, target, 1.2f));

            // Checked with == right after a successful Add, so the sparkle fires only once, on the
            // fourth distinct label.
            if (_collected.Count == TotalStarterItems)
            {
                StartCoroutine(SparkleAfterDelay(1.1f));
            }
        }

        private IEnumerator LerpBrightness(float fromT, float toT, float duration)
        {
            float elapsed = 0f;
            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                float linearT = Mathf.Clamp01(elapsed / duration);
                // Smoothstep so it eases in and out of each grab.
                float easedT = linearT * linearT * (3f - 2f * linearT);
                float displayed = Mathf.Lerp(fromT, toT, easedT);
                SceneLighting.ApplyElderChamberBrightness(transform, displayed);
                _currentBrightnessT = displayed;
                yield return null;
            }
            // Lands exactly on toT. This also covers a duration of 0 or less, where the loop never
            // runs.
            _currentBrightnessT = toT;
            SceneLighting.ApplyElderChamberBrightness(transform, toT);
        }

        private IEnumerator SparkleAfterDelay(float delay)
        {
            yield return new WaitForSeconds(delay);
            SceneLighting.SparkleOfHope(transform);
            Speech.SayUrgent(
                "A faint sparkle of hope. Everything you need is in your hands.");
        }

        // ---------------- teleport ----------------

        /// <summary>
        /// Length of the flyby at 0.75 pitch; 6s when the clip is missing.
        /// </summary>
        public float TeleportDurationSeconds
        {
            // Pitch 0.75 plays the clip slower, so it lasts longer: a 3 s clip runs 4 s. The clip
            // is loaded on every read.
            get
            {
                var clip = Resources.Load<AudioClip>("Audio/Cues/Flyby");
                return clip != null ? clip.length / TELEPORT_PITCH : 6.0f;
            }
        }

        /// <summary>
        /// Spawns a one-shot, short-lived AudioSource that rushes past the
        /// listener from far ahead to far behind, offset to one side, with
        /// a strong doppler. The chamber fades out over 1.5s and a landing
        /// thud is scheduled for the end of the rush.
        /// </summary>
        public void PlayTeleportFlyby()
        {
            var clip = Resources.Load<AudioClip>("Audio/Cues/Flyby");
            if (clip == null) return;       // nothing wired yet; stay silent

            // Silence the locaters so the rush reads as the voice of the
            // teleport.
            if (_conductor != null) _conductor.SilenceAll();

            // With no listener in the scene, the path is centred on the chamber object instead.
            var listener = UnityEngine.Object.FindFirstObjectByType<AudioListener>();
            Transform listenerT = listener != null ? listener.transform : transform;

            // Forward projected to XZ; fall back if the listener's facing is degenerate.
            Vector3 fwd = listenerT.forward;
            fwd.y = 0f;
            // If the listener faces almost straight up or down, the projected forward nearly
            // vanishes and world forward is used.
            if (fwd.sqrMagnitude < 0.0001f) fwd = Vector3.forward;
            fwd.Normalize();

            // Path offset to one side of where the listener stands now.
            Vector3 sideOffset = Vector3.Cross(Vector3.up, fwd) * RUSH_SIDE_OFFSET;
            Vector3 basePosition = listenerT.position + sideOffset + Vector3.up * 0.3f;

            // The path spans 36 units, from 18 ahead to 18 behind. With linear rolloff between 1
            // and 40, the start point plays at about (40 - 18) / 39 ≈ 0.56 of full gain.
            Vector3 start = basePosition + fwd * RUSH_AHEAD;
            Vector3 end = basePosition - fwd * RUSH_AHEAD;

            var go = new GameObject("TeleportFlyby");
            go.transform.position = start;

            var src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Linear;   // audible the full pass, not just at closest point
            src.minDistance = 1f;
            src.maxDistance = 40f;
            src.volume = 0.708f;
            src.pitch = TELEPORT_PITCH;
            src.playOnAwake = false;

            // Doppler comes from the source's movement, which RushPast drives. Its eased path is
            // fastest mid-way, as it passes the listener.
            src.dopplerLevel = RUSH_DOPPLER;
            src.spatialize = true;
            src.spatializePostEffects = false;

            // Per-source gain: the rush belongs to the SFX bus.
            var bound = go.AddComponent<BoundAudioSource>();
            bound.Bus = "SFX";
            bound.SetBaseline(src.volume);

            SpatialSource.Ensure(src);

            src.Play();

            // Move the rush along its path, fade the chamber out, and land
            // when the rush ends.
            float rushDuration = clip.length / TELEPORT_PITCH;
            StartCoroutine(RushPast(go.transform, start, end, rushDuration));
            StartCoroutine(FadeChamberActivity(1.5f));

            // The thud is timed to the rush's end, not the chamber fade, which finishes after 1.5
            // s.
            ScheduleTeleportLanding(rushDuration);

            // Half a second of slack after the rush. RushPast stops by itself once the object is
            // gone.
            Destroy(go, rushDuration + 0.5f);
        }

        // ---------------- teleport-state orchestration ----------------

        /// <summary>
        /// Schedules a one-shot TeleportLanding thud. With delaySeconds = 0
        /// it plays immediately; otherwise it's queued on the audio clock.
        /// </summary>
        private void ScheduleTeleportLanding(float delaySeconds)
        {
            var landingClip = Resources.Load<AudioClip>("Audio/SFX/Impacts/TeleportLanding");
            if (landingClip == null) return;

            var landing = new GameObject("TeleportLandingScheduled");
            // Kept across scene loads so a load right after the rush does not cut off the thud.
            GameObject.DontDestroyOnLoad(landing);
            var src = landing.AddComponent<AudioSource>();
            src.clip = landingClip;
            src.spatialBlend = 0f;       // 2D, always on top of the rush
            src.volume = 1f;
            src.playOnAwake = false;

            var bound = landing.AddComponent<BoundAudioSource>();
            bound.Bus = "SFX";
            bound.SetBaseline(1f);

            // Scheduled on the audio DSP clock, so the thud keeps in time with the rush even when
            // frame times vary. A delay of 0 plays it now.
            double playAt = AudioSettings.dspTime + delaySeconds;
            src.PlayScheduled(playAt);

            // Lives for the wait plus the clip, plus 0.5 s.
            UnityEngine.Object.Destroy(landing, delaySeconds + landingClip.length + 0.5f);
        }

        /// <summary>
        /// Fully silences the chamber over duration: music bus stops,
        /// ambience sources fade to nothing, the soul crowd fades out,
        /// and the ambience rig and soul crowd are destroyed at the end.
        /// </summary>
        private IEnumerator FadeChamberActivity(float duration)
        {
            if (MusicPlayer.Instance != null)
            {
                // The music crossfade is set to the same length as the ambience and soul fade, so
                // all three reach silence together.
                MusicPlayer.Instance.switchCrossfadeSeconds = duration;
                MusicPlayer.Instance.SwitchTo(null);
            }

            // Fade the ambience instead of hard-stopping it; the rig is torn
            // down at the end so its loops cannot restart.
            var listener = UnityEngine.Object.FindObjectOfType<AudioListener>();
            Transform rig = null;
            var ambBounds = new List<BoundAudioSource>();
            if (listener != null)
            {
                var rigGo = GameObject.Find("DirectionalAmbienceRig");
                Transform r = rigGo != null ? rigGo.transform : null;
                if (r != null)
                {
                    rig = r;
                    foreach (var src in r.GetComponentsInChildren<BoundAudioSource>(false))
                        ambBounds.Add(src);
                }
            }

            // The ambience fade always starts from 0.1, whatever baseline the rig had. Halfway
            // through a 1.5 s fade it is at 0.05.
            const float startBaseline = 0.1f;
            BoundAudioSource[] soulBounds = _souls != null
                ? _souls.GetComponentsInChildren<BoundAudioSource>(false)
                : new BoundAudioSource[0];
            // The same -6 dB level the crowd was attached with in Start, so the fade starts from
            // its current level.
            float soulVol = CastleSouls.VolumeFor(-6f);

            float elapsed = 0f;
            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                float linear = Mathf.Clamp01(elapsed / duration);
                // A linear ramp from 1 to 0.
                float remaining = 1f - linear;

                float ambMult = startBaseline * remaining;
                for (int i = 0; i < ambBounds.Count; i++)
                    if (ambBounds[i] != null) ambBounds[i].SetBaseline(ambMult);
                foreach (var src in soulBounds)
                    // SetBaseline, not a raw property write, so the distance
                    // scaling rides through the fade.
                    if (src != null) src.SetBaseline(soulVol * remaining);

                yield return null;
            }

            // Forces zero before teardown, even when the loop never ran because duration was 0 or
            // less.
            for (int i = 0; i < ambBounds.Count; i++)
                if (ambBounds[i] != null) ambBounds[i].SetBaseline(0f);
            if (rig != null) UnityEngine.Object.Destroy(rig.gameObject);
            if (_souls != null) UnityEngine.Object.Destroy(_souls);
        }

        private IEnumerator RushPast(Transform t, Vector3 startPos, Vector3 endPos, float duration)
        {
            // Ease-in-out from "far ahead of the path" to "behind it".
            float elapsed = 0f;
            // t turns null once the flyby object is destroyed, so the coroutine ends on its own.
            while (t != null && elapsed < duration)
            {
                elapsed += Time.deltaTime;
                float linearT = Mathf.Clamp01(elapsed / duration);
                float smoothT = linearT * linearT * (3f - 2f * linearT);
                t.position = Vector3.LerpUnclamped(startPos, endPos, smoothT);
                yield return null;
            }
        }

        private void SpeakGreeting()
        {
            Speech.SayUrgent(
                "You stand in the elders' chamber. Hope reaches you here. Press M for a vital message. Listen for what awaits.");
            MessageBoard.Push(
                "help is here at hand. Use your initiative. look for those things that will at least increase your chance to help Miririx in it's hour of need and help you survive.  May not be much, but it's something. Use your intelligence and instinct to survive. Good luck",
                0.2f);
            MessageBoard.OrphanCue();
        }

        private void EnsureHopeMusic()
        {
            if (MusicPlayer.Instance == null)
            {
                Debug.LogWarning("[ELDERS] MusicPlayer.Instance null; chamber will be silent.");
                return;
            }

            var clip = Resources.Load<AudioClip>(HOPE_MUSIC_PATH);
            if (clip == null)
            {
                Debug.LogWarning("[ELDERS] hope music not found at Resources/Audio/Music/Glittering hope");
                return;
            }

            // Already rolling: adopt it at full volume instead of restarting.
            if (MusicPlayer.Instance.IsPlayingClip(clip))
            {
                MusicPlayer.Instance.RestorePrimaryVolume();
                return;
            }

            var current = MusicPlayer.Instance.CurrentClip;
            Debug.Log("[ELDERS] Hope not carrying from castle transition; starting fresh. (current clip was: "
                      + (current != null ? current.name : "<null>") + ")");
            MusicPlayer.Instance.Play(clip);
        }

        private void BuildGround()
        {
            var ground = GameObject.CreatePrimitive(PrimitiveType.Cube);
            ground.name = "Ground";
            // Centre -0.25 with height 0.5 puts the floor's top at y = 0. A width of 34 covers
            // ±17, out to the walls' outer faces.
            ground.transform.position = new Vector3(0f, -0.25f, 0f);
            ground.transform.localScale = new Vector3(34f, 0.5f, 34f);
            ground.GetComponent<MeshRenderer>().material.color = new Color(0.3f, 0.28f, 0.32f, 1f);
            GroundLook.Keep(ground, GroundLook.Kind.Cobble, 2f, 0f);
        }

        private void BuildWalls()
        {
            float y = WALL_HEIGHT * 0.5f;
            // Length 33 spans ±16.5, so each wall runs to the centre line of the walls at right
            // angles to it.
            float length = WALL_OFFSET * 2f;
            AddWall(new Vector3(0f, y, WALL_OFFSET), new Vector3(length, WALL_HEIGHT, WALL_THICKNESS));
            AddWall(new Vector3(0f, y, -WALL_OFFSET), new Vector3(length, WALL_HEIGHT, WALL_THICKNESS));
            AddWall(new Vector3(WALL_OFFSET, y, 0f), new Vector3(WALL_THICKNESS, WALL_HEIGHT, length));
            AddWall(new Vector3(-WALL_OFFSET, y, 0f), new Vector3(WALL_THICKNESS, WALL_HEIGHT, length));
        }

        private void AddWall(Vector3 pos, Vector3 scale)
        {
            var wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
            wall.name = "Wall";
            wall.transform.position = pos;
            wall.transform.localScale = scale;
            wall.GetComponent<MeshRenderer>().material.color = new Color(0.34f, 0.3f, 0.28f, 1f);
        }

        /// <summary>
        /// Spawns the four starter items and wires their locaters into the
        /// conductor: the trio take turns, the sword plays once all are taken.
        /// </summary>
        private void SpawnItems()
        {
            // PickObscure is called once per item, in table order.
            var grid = new ItemGrid(CHAMBER_HALF_EXTENT, ITEM_WALL_MARGIN, ITEM_GRID_STEP, 1f);

            var items = new (string label, bool isSword, string locaterPath, string takenPath, Color color)[]
            {
                (SwordLabel, true, SWORD_LOCATER_PATH, null, new Color(0.75f, 0.75f, 0.85f)),
                (BowLabel,   false, BOW_LOCATER_PATH,   BOW_TAKEN_PATH, new Color(0.55f, 0.35f, 0.20f)),
                (HorseLabel, false, "", HORSE_TAKEN_PATH, new Color(0.35f, 0.25f, 0.18f)),
                (GoldLabel,  false, GOLD_LOCATER_PATH,  GOLD_TAKEN_PATH, new Color(0.95f, 0.78f, 0.22f)),
            };

            // One locater at a time: the conductor activates them in a
            // shuffled order and advances on take; the sword follows last.
            _conductor = gameObject.AddComponent<LocaterConductor>();
            // The sword's source is kept out of the conductor. It sounds only when AllExhausted
            // fires.
            AudioSource swordSrc = null;
            DriftingSword drifting = null;
            foreach (var def in items)
            {
                AudioSource src;
                var go = SpawnStarterItem(def.label, grid.PickObscure(), def.isSword,
                                         def.color, def.locaterPath, def.takenPath, out src);
                if (def.label == HorseLabel)
                {
                    // The horse is a running source: its trot is its locater.
                    var wander = go.AddComponent<HorseWanderer>();
                    wander.Configure(CHAMBER_HALF_EXTENT, ITEM_WALL_MARGIN,
                                     HORSE_TROT_PATH);
                    if (wander.TrotSource != null)
                        _conductor.Register(def.label, wander.TrotSource);
                }
                else
                {
                    if (def.label == GoldLabel)
                    {
                        // A rat thief runs off with the gold.
                        go.AddComponent<RatThief>()
                          .Configure(CHAMBER_HALF_EXTENT, ITEM_WALL_MARGIN);
                    }
                    else if (def.label == BowLabel)
                    {
                        // A hound runs off with the bow.
                        go.AddComponent<BowHound>()
                          .Configure(CHAMBER_HALF_EXTENT, ITEM_WALL_MARGIN);
                    }
                    else if (def.isSword)
                    {
                        drifting = go.AddComponent<DriftingSword>();
                        drifting.Configure(CHAMBER_HALF_EXTENT, ITEM_WALL_MARGIN);
                    }
                    // An item whose clip is missing is never registered, so its turn is never
                    // waited on. A sword without a clip never sounds.
                    if (src == null) continue;
                    if (def.isSword) swordSrc = src;
                    else _conductor.Register(def.label, src);
                }
            }
            // Must be attached before Begin. A conductor with nothing registered fires
            // AllExhausted inside Begin.
            _conductor.AllExhausted += () =>
            {
                if (swordSrc != null) { swordSrc.loop = true; swordSrc.Play(); }
                if (drifting != null) drifting.BeginDrift();
            };
            _conductor.Begin();
        }

        /// <summary>
        /// Spawns a starter item at the given position: a bare Cube visual,
        /// a trigger SphereCollider, and a StarterItemTrigger MonoBehaviour.
        /// The locater audio (if non-empty and loadable) plays on a child
        /// Cue GameObject. The Taken clip (if non-empty) plays one-shot in
        /// 2D on collection.
        /// </summary>
        private GameObject SpawnStarterItem(
            string label, Vector3 pos, bool isSword, Color color,
            string locaterPath, string takenPath, out AudioSource locaterSource)
        {
            locaterSource = null;

            var go = new GameObject("Item_" + label);
            go.transform.SetParent(transform);
            go.transform.position = pos;

            var visual = GameObject.CreatePrimitive(PrimitiveType.Cube);
            visual.name = "Visual";
            visual.transform.SetParent(go.transform);
            visual.transform.localPosition = Vector3.zero;
            visual.transform.localScale = Vector3.one * 0.6f;
            visual.GetComponent<MeshRenderer>().material.color = color;
            // Only the box collider is removed, so the trigger sphere is the item's only collider.
            // Destroy takes effect at the end of the frame.
            UnityEngine.Object.Destroy(visual.GetComponent<Collider>());

            // Quiet per-item glint so each find reads distinctly in the
            // dim chamber.
            SceneLighting.AttachItemGlint(go.transform, color, 0.35f, 1.8f);

            var colRoot = go.AddComponent<SphereCollider>();
            colRoot.isTrigger = true;
            // Radius 2 reaches well past the 0.6-unit visual, so the player collects by coming
            // near, not by touching.
            colRoot.radius = 2.0f;

            var trigger = go.AddComponent<StarterItemTrigger>();
            trigger.Label = label;
            trigger.IsSword = isSword;
            trigger.TakenClipPath = takenPath;

            // Locater audio is OPTIONAL — pass "" (or null) to spawn an
            // item that is silent but still collectable. If the clip fails
            // to load, keep the item but leave it silent.
            if (string.IsNullOrEmpty(locaterPath)) return go;

            var clip = Resources.Load<AudioClip>(locaterPath);
            if (clip == null)
            {
                Debug.LogWarning($"[ELDERS] Locater clip missing at Resources/{locaterPath} "
                               + $"for {label}; item will be silent.");
                return go;
            }

            // A long clip at a locater path is a mis-wired asset, not a
            // short stinger — substitute the synthesized fallback.
            if (clip.length > MAX_LOCATER_CLIP_SECONDS)
            {
                Debug.LogWarning($"[ELDERS] Locater clip at Resources/{locaterPath} "
                               + $"for {label} is {clip.length:F1}s — far too long for "
                               + $"a continuous loop (expected a short stinger under "
                               + $"{MAX_LOCATER_CLIP_SECONDS:F0}s, like Bow_Arrow_Locater's "
                               + $"0.6s). This is almost certainly the wrong audio file. "
                               + $"Using a synthesized placeholder until the real short "
                               + $"clip is supplied.");
                // A fallback replaces only an over-long clip. A missing clip still leaves the item
                // silent.
                clip = GetLocaterFallbackClip(label);
            }

            var cue = new GameObject("Cue");
            cue.transform.SetParent(go.transform);
            cue.transform.localPosition = Vector3.zero;

            var src = cue.AddComponent<AudioSource>();
            src.clip = clip;
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Logarithmic;
            src.minDistance = 4f;
            src.maxDistance = 25f;
            src.volume = 0.7f;
            // Not looped here. The conductor switches looping on when the item's turn comes.
            src.loop = false;
            src.playOnAwake = false;
            src.spatialize = true;
            src.spatializePostEffects = false;

            // +6 dB source gain, spatial separation, routed to the SFX bus.
            SourceGain.Add(src, 6f);
            SpatialSource.Ensure(src);
            var bound = cue.AddComponent<BoundAudioSource>();
            bound.Bus = "SFX";
            // The baseline matches the 0.7 source volume set above.
            bound.SetBaseline(0.7f);

            locaterSource = src;
            return go;
        }

        /// <summary>
        /// Clips longer than this are mis-wired assets in a locater slot.
        /// </summary>
        private const float MAX_LOCATER_CLIP_SECONDS = 3.0f;

        /// <summary>
        /// Synthesized placeholder when a real locater asset is far too long
        /// for a continuous loop. Cached per label.
        /// </summary>
        private static AudioClip GetLocaterFallbackClip(string label)
        {
            // The null test also rejects a cached clip that has since been destroyed, and builds a
            // new one.
            if (_locaterFallbackCache.TryGetValue(label, out var cached) && cached != null)
                return cached;

            bool isGold = label == GoldLabel;
            float seconds = isGold ? 0.35f : 0.22f;
            // 44100 is the sample rate passed to AudioClip.Create. Gold needs about 15,435 samples
            // (0.35 s) and the others about 9,702 (0.22 s).
            int n = Mathf.CeilToInt(seconds * 44100f);
            var samples = new float[n];
            AudioClip result;
            if (isGold)
            {
                // Two struck coin chimes, the second at 0.16s, each a
                // decaying pair of metallic partials.
                for (int i = 0; i < n; i++)
                {
                    float t = i / 44100f;
                    // Time restarts at 0.16 s, so the envelope starts again. By then the first
                    // chime has decayed to e^(-3.52), about 3%.
                    float strikeT = t >= 0.16f ? t - 0.16f : t;
                    float env = Mathf.Exp(-22f * strikeT);
                    float p = Mathf.Sin(16336.282f * strikeT);
                    float q = Mathf.Sin(24504.424f * strikeT) * 0.5f;
                    // The two partials peak at 1.5 together. Halving that keeps the peak at 0.75,
                    // inside [-1, 1].
                    samples[i] = (p + q) * env * 0.5f;
                }
            }
            else
            {
                for (int i = 0; i < n; i++)
                {
                    float t = i / 44100f;
                    float u = t / seconds;                        // 0..1 over the clip
                    // Reaches e^(-10), about 0.00005, at the end of the clip, so the clip ends
                    // near silence.
                    float envelope = Mathf.Exp(-10f * u);
                    float p = Mathf.Sin(8796.46f * t);
                    samples[i] = p * envelope * 0.5f;
                }
            }
            // Mono, 44100 Hz, fully in memory (not streamed).
            result = AudioClip.Create(
                "LocaterFallback_" + label, n, 1, 44100, false);
            result.SetData(samples, 0);
            _locaterFallbackCache[label] = result;
            return result;
        }

        private static readonly Dictionary<string, AudioClip> _locaterFallbackCache = new Dictionary<string, AudioClip>();
    }
}
