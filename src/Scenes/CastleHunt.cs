/*
 * Builds a two-level castle hunt in Unity and runs its sound and progress. In Awake it lays out a
 * main hall and an upper hall 400 m east from cube primitives, each with four compass dungeons and
 * a central tower. It adds a gated staircase in the lower tower and spawns the calling treasures,
 * whose rooms come from a save or a shuffle. Two LocaterConductors, one per level, own the
 * treasures' cues; Start begins the lower one unless a test or restored save sends play elsewhere.
 * Each frame Update quiets door finders and fades a room tone and a way-out sound from the
 * player's position relative to the active level. Takes go through OnStarterItemCollected, which
 * records labels, reports quest progress and grants the stair gate; ArriveUpstairs switches level,
 * music and ambience.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using PathwayToMiririx.Audio;
using PathwayToMiririx.Game;

namespace PathwayToMiririx.Scenes
{
    /// <summary>
    /// The castle: a main hall with four compass dungeons and a tower, and an upper
    /// hall built the same way at an offset, whose tower is its central dungeon.
    /// Each dungeon holds one treasure that moves about its room and calls out.
    /// Taking the main hall's four treasures opens the stairs; the upper hall holds
    /// the horse, the sword, the net and the medicine, and the elders' sword drifts
    /// free once those have all been found.
    /// </summary>
    public sealed class CastleHunt : MonoBehaviour, IGiftHost
    {
        //----------------------------------------------------------------
        // Geometry and labels.
        //----------------------------------------------------------------

        public const float HALL_HALF = 21.5f;
        /// <summary>
        /// Wall thickness and height; Wall() always builds at WALL_H tall, whatever y its size
        /// argument carries.
        /// </summary>
        public const float WALL_T = 1.0f;
        public const float WALL_H = 5.0f;
        /// <summary>
        /// Width of each gap in the hall wall and in each room's hall-side wall; the corridor's
        /// inner width and the dungeon door finders use the same figure.
        /// </summary>
        public const float OPENING = 5.0f;
        /// <summary>
        /// Corridor wall length: the corridor walls are centred 25.5 m out, so they run from 21.5 m
        /// (the hall edge, HALL_HALF) to 29.5 m, the outer face of the room's hall-side wall.
        /// </summary>
        public const float CORRIDOR = 8.0f;
        /// <summary>
        /// Half-width of each compass room; with the room centre 39.5 m out (RoomCentre), the
        /// interior spans 29.5 to 49.5 m along its direction.
        /// </summary>
        public const float ROOM_HALF = 10.0f;
        /// <summary>
        /// Outer half-width of the central tower; its south wall, and so its door, lies at z =
        /// −TOWER_HALF.
        /// </summary>
        public const float TOWER_HALF = 7.0f;
        public const float TOWER_WALL = 0.6f;
        public const float QUARRY_WALL_MARGIN = 3.0f;
        /// <summary>
        /// The main-hall tower door's width, also the staircase's width, the stair barrier's width
        /// and the stair-foot trigger's width.
        /// </summary>
        public const float TOWER_DOOR = 3.0f;

        /// <summary>Main hall: the gold and the bows.</summary>
        public const string Gold1 = "Gold 1", Gold2 = "Gold 2";
        /// <summary>
        /// These label strings are the keys of _collected, _roomOf, the item maps and the
        /// conductors' registrations, and are written as they stand into saves, so a renamed label
        /// no longer matches an earlier save's entries.
        /// </summary>
        public const string Bow1 = "Bow 1", Bow2 = "Bow 2";

        /// <summary>The upper hall's quest.</summary>
        public const string HorseLabel = "Horse";
        public const string SwordLabel = "Sword";
        public const string NetLabel = "Net";
        public const string MedicineLabel = "Medical Bag";

        /// <summary>Upstairs, woken once the upper hall's callers are exhausted.</summary>
        public const string EldersSwordLabel = "Elders' Sword";

        /// <summary>
        /// Roots of the two levels; every level-relative position (RoomCentre, OpeningOf, StairTop)
        /// is added to one of them, and _upper sits at UPPER_OFFSET.
        /// </summary>
        private Transform _lower, _upper;

        private LocaterConductor _lowerConductor, _upperConductor;
        /// <summary>
        /// Selects the active level everywhere in this class; it is set true only in ArriveUpstairs
        /// and never set back.
        /// </summary>
        private bool _upstairs;
        /// <summary>
        /// The elders' sword's cue and mover, kept here so the upper conductor's AllExhausted
        /// handler can wake them.
        /// </summary>
        private AudioSource _swordSrc;
        private DriftingSword _drifting;
        /// <summary>
        /// Null once OpenStairs destroys the barrier; several checks use that null to mean the
        /// stairs are already open.
        /// </summary>
        private GameObject _stairBarrier;
        /// <summary>
        /// Set by RememberSouls and nulled when FadeSouls destroys the object.
        /// </summary>
        private GameObject _souls;

        /// <summary>
        /// A save restored into the castle: staged before the scene loads and
        /// claimed on the next Awake/Start.
        /// </summary>
        public static string[] PendingTaken;
        /// <summary>
        /// Entries as label=room, the form RoomLayout writes; RoomsFor reads it for each level and
        /// Awake clears it once both levels are spawned.
        /// </summary>
        public static string[] PendingRooms;
        public static bool PendingUpstairs;

        //----------------------------------------------------------------
        // The souls.
        //----------------------------------------------------------------

        private const float DUNGEON_SOULS_DB = -10f;
        /// <summary>
        /// Each soul's volume captured on the first SoulsInDungeon call, or again when the number
        /// of souls changes, so repeated lowerings scale from those captured levels.
        /// </summary>
        private float[] _soulBase;
        /// <summary>
        /// The running glide, stopped before a new one starts so two glides never write the same
        /// baselines.
        /// </summary>
        private Coroutine _soulGlide;

        /// <summary>The dungeon last left with a treasure still in it: its passage keeps the finders quiet.</summary>
        private string _leftUntakenPassage;

        /// <summary>The finders follow the player, not the camera.</summary>
        private Transform _finderPlayer;

        //----------------------------------------------------------------
        // Dungeon ambience: a room tone that fades in inside a dungeon and
        // out again in the hall.
        //----------------------------------------------------------------

        private const float DUNGEON_AIR_VOLUME = 0.42f;
        /// <summary>
        /// Seconds for a full fade from 0 to 1; the level moves by unscaledDeltaTime divided by
        /// this each frame.
        /// </summary>
        private const float DUNGEON_AIR_FADE = 1.2f;
        private AudioSource _dungeonAir;
        private BoundAudioSource _dungeonAirBound;
        /// <summary>
        /// Runs from 0 to 1 and multiplies DUNGEON_AIR_VOLUME.
        /// </summary>
        private float _dungeonAirLevel;

        //----------------------------------------------------------------
        // The way out. Inside a dungeon, within 3 m of its opening, a sound
        // comes from the opening itself and fades to zero further away.
        //----------------------------------------------------------------

        private const float WAY_OUT_RANGE = 3f;
        private const float WAY_OUT_VOLUME = 0.5f;
        /// <summary>
        /// The smoothed level moves at most 1 / 0.5 = 2 units per second toward its target.
        /// </summary>
        private const float WAY_OUT_FADE = 0.5f;
        private AudioSource _wayOut;
        private BoundAudioSource _wayOutBound;
        private float _wayOutLevel;

        //----------------------------------------------------------------
        // The staircase.
        //----------------------------------------------------------------

        public const int STAIRS = 20;

        /// <summary>
        /// Each step climbs 0.5 m and runs 0.42 m north, so the top tread (k = 20) stands 10.05 m
        /// up.
        /// </summary>
        public const float STAIR_RISE = 0.5f;
        public const float STAIR_RUN = 0.42f;

        /// <summary>
        /// A Resources path; ArriveUpstairs falls back to a second track if this one fails to load.
        /// </summary>
        private const string UPPER_MUSIC = "Audio/Music/In_The_Medieval_Castle_Tower";

        //----------------------------------------------------------------
        // The rooms: chosen at random every time the castle is built, unless
        // a save names them.
        //----------------------------------------------------------------

        /// <summary>Which dungeon each item is in, as label=room pairs for the save.</summary>
        public string[] RoomLayout()
        {
            // Covers both levels, since both spawns write into the one _roomOf map; Gold 1 placed
            // in the east room becomes "Gold 1=east".
            List<string> l = new List<string>();
            foreach (KeyValuePair<string, string> kv in _roomOf)
                l.Add(kv.Key + "=" + kv.Value);
            return l.ToArray();
        }

        /// <summary>
        /// The saved rooms for these labels when every one of them is present, valid
        /// and distinct; otherwise a fresh shuffle.
        /// </summary>
        private List<string> RoomsFor(string[] labels, string[] rooms)
        {
            // Later entries for the same label overwrite earlier ones; entries with no '=' or with
            // '=' first are skipped.
            Dictionary<string, string> saved = new Dictionary<string, string>();
            foreach (string entry in PendingRooms ?? Array.Empty<string>())
            {
                int eq = entry.IndexOf('=');
                // Splits at the first '=', so "Gold 1=north" gives the key "Gold 1" and the value
                // "north".
                if (eq > 0) saved[entry.Substring(0, eq)] = entry.Substring(eq + 1);
            }
            List<string> placed = new List<string>();
            HashSet<string> used = new HashSet<string>();
            foreach (string label in labels)
            {
                // A missing label, a room not in the allowed list, or a room already given to an
                // earlier label abandons the whole saved layout, so a partly valid save is never
                // mixed with random placement.
                if (!saved.TryGetValue(label, out string room) || Array.IndexOf(rooms, room) < 0 || !used.Add(room))
                {
                    placed = null;
                    break;
                }
                placed.Add(room);
            }
            if (placed != null)
            {
                Debug.Log("[CASTLE] treasures back in their saved dungeons: " + string.Join(", ", labels));
                return placed;
            }
            // Callers pair the result with their specs by index; the lower call passes four labels
            // and four rooms, the upper five and five, so each label gets a distinct room on
            // either path.
            return Shuffled(rooms);
        }

        /// <summary>
        /// A copy, so a caller cannot change the collected set through it.
        /// </summary>
        public string[] TakenLabels() => new List<string>(_collected).ToArray();

        /// <summary>
        /// True only when all four main-hall labels are in _collected, however they got there (a
        /// live take, a restore or the stair test).
        /// </summary>
        public bool LowerDone => _collected.Contains(Gold1) && _collected.Contains(Gold2)
                              && _collected.Contains(Bow1) && _collected.Contains(Bow2);

        private bool UpperFourDone => _collected.Contains(HorseLabel) && _collected.Contains(SwordLabel)
                              && _collected.Contains(NetLabel) && _collected.Contains(MedicineLabel);

        /// <summary>
        /// The same test as UpperFourDone: all four upper-hall labels must be in _collected.
        /// </summary>
        public bool SwordUnlocked => UpperFourDone;

        public LocaterConductor ActiveConductor => _upstairs ? _upperConductor : _lowerConductor;

        public bool Upstairs => _upstairs;

        private void Awake()
        {
            // Both level roots, and later the conductors, are children of this object and move
            // with it.
            _lower = new GameObject("MainHall").transform;
            _lower.SetParent(transform, false);
            _upper = new GameObject("UpperHall").transform;
            _upper.SetParent(transform, false);
            // Must be set before the spawns below, which compute world positions from
            // _upper.position.
            _upper.position = UPPER_OFFSET;

            BuildLevel(_lower, false);
            BuildLevel(_upper, true);
            SceneLighting.SpawnCastleBraziers(_upper);
            BuildStairs();

            // The conductors must exist before the spawns, since each item registers its cue with
            // one.
            _lowerConductor = new GameObject("MainHallLocaters").AddComponent<LocaterConductor>();
            _lowerConductor.transform.SetParent(transform, false);
            _upperConductor = new GameObject("UpperHallLocaters").AddComponent<LocaterConductor>();
            _upperConductor.transform.SetParent(transform, false);
            _lowerConductor.PerRoom = _upperConductor.PerRoom = true;

            // The spawns read PendingRooms, which is why it is cleared only after both have run.
            SpawnLowerItems();
            SpawnUpperItems();

            PendingRooms = null;

            GameObject p = GameObject.FindGameObjectWithTag("Player");
            // LOWER_SPAWN is (0, 0.05, −14), south of the tower's door at z = −7, facing north
            // (yaw 0).
            if (p != null) Place(p.transform, LOWER_SPAWN, 0f);
        }

        /// <summary>Headless proof of the arrival upstairs: -arriveupstairs 40.</summary>
        private IEnumerator TestArrive(float seconds)
        {
            yield return new WaitForSeconds(seconds);
            Debug.Log("[TEST] arriving upstairs");
            ArriveUpstairs();
            // The position is logged relative to the upper hall so it can be compared with
            // RoomCentre's level-relative value.
            PlayerController pc = GameObject.FindGameObjectWithTag("Player")
                ?.GetComponent<PlayerController>();
            if (pc != null)
                Debug.Log($"[TEST] upstairs: facing {pc.CurrentFacingName()}, " +
                          $"at {pc.transform.position - UPPER_OFFSET}; " +
                          $"the north dungeon is at {RoomCentre("north")}");
        }

        private void Start()
        {
            // "-arriveupstairs N" schedules ArriveUpstairs N seconds in; the number is parsed with
            // the invariant culture, so "40.5" reads the same under any locale.
            string[] args = Environment.GetCommandLineArgs();
            int ai = Array.IndexOf(args, "-arriveupstairs");
            if (ai >= 0 && ai + 1 < args.Length &&
                float.TryParse(args[ai + 1], System.Globalization.NumberStyles.Float,
                               System.Globalization.CultureInfo.InvariantCulture, out float seconds))
                StartCoroutine(TestArrive(seconds));

            Debug.Log($"[CASTLE] pace {GamePace.Name(GamePace.Current)}: rat {CastlePace.Pick(4.3f, 4.9f, 5.6f)} m/s");

            // The audit runs only when it is asked for.
            if (CastleAudit.On)
                gameObject.AddComponent<CastleAudit>();

            // The stair test skips both the restore and the lower conductor's Begin, so
            // PendingTaken and PendingUpstairs stay staged.
            if (StairTest) { BeginStairTest(); return; }

            // A restore that lands upstairs has already begun the upper conductor, and the lower
            // one is never begun; one that stays downstairs returns false and falls through to
            // begin it.
            if (RestoreProgress()) return;

            _lowerConductor.Begin();
        }

        /// <summary>
        /// Puts a loaded save back: the treasures already taken are removed, the
        /// stair door is granted if the main hall was cleared, and a save made
        /// upstairs arrives upstairs again.
        /// </summary>
        private bool RestoreProgress()
        {
            // The static stage is read and cleared first, so a later scene load cannot replay the
            // same save.
            string[] taken = PendingTaken;
            bool upstairs = PendingUpstairs;
            PendingTaken = null;
            PendingUpstairs = false;
            // Nothing taken and not upstairs means nothing to restore; false lets Start begin the
            // lower conductor as usual.
            if ((taken == null || taken.Length == 0) && !upstairs) return false;

            foreach (string label in taken ?? Array.Empty<string>())
            {
                // Add returns false for a label already held, so a duplicate in the save is
                // handled once.
                if (!_collected.Add(label)) continue;
                // Each label is looked up in both levels' maps; a label in neither is still added
                // to _collected but removes nothing.
                if (_lowerItems.TryGetValue(label, out GameObject got) && got != null)
                { _lowerConductor.MarkTaken(label); Destroy(got); }
                if (_upperItems.TryGetValue(label, out GameObject go) && go != null)
                { _upperConductor.MarkTaken(label); Destroy(go); }
            }
            Debug.Log($"[CASTLE] save restored: {_collected.Count} treasure(s) already taken, " +
                      $"{(upstairs ? "in the upper hall" : "in the main hall")}");

            // A cleared main hall gets the gate granted and the tower finder started, as a live
            // fourth take does, but without the quest report.
            if (LowerDone && _stairBarrier != null)
            {
                _stairBarrier.GetComponent<StairGate>().Granted = true;
                StartTowerFinder();
            }

            if (upstairs) { ArriveUpstairs(); return true; }
            return false;
        }

        /// <summary>Dev world-switch, bound to T: cycles the dungeons of the current level.</summary>
        public void DevNextDungeon()
        {
            Transform lvl = _upstairs ? _upper : _lower;
            GameObject p = GameObject.FindGameObjectWithTag("Player");
            if (lvl == null || p == null) return;
            // DungeonIds yields four ids downstairs and five upstairs, so the modulo wraps at the
            // active level's own count.
            List<string> ids = new List<string>(DungeonIds());
            // From −1 the first jump lands on index 0, the north dungeon.
            _devDungeon = (_devDungeon + 1) % ids.Count;
            string id = ids[_devDungeon];
            // The player is set 4 m past the doorway, facing in; the central room has no compass
            // direction, so it uses north, which from the tower door at z = −7 puts the player at
            // z = −3.
            Vector3 dir = id == "central" ? Vector3.forward : DirOf(id);
            Place(p.transform, lvl.position + OpeningOf(id) + dir * 4f + Vector3.up * 0.05f,
                  Quaternion.LookRotation(dir).eulerAngles.y);
            Debug.Log($"[TEST] dev jump: the {id} dungeon");
        }

        /// <summary>Dev: go past the main-hall quest straight to the stairs.</summary>
        public void DevToStairs()
        {
            // Upstairs, 3 makes the next jump index 4, the last id DungeonIds yields, "central".
            if (_upstairs) { _devDungeon = 3; DevNextDungeon(); return; }   // the tower
            BeginStairTest();
        }

        /// <summary>Dev: jump to the upper hall.</summary>
        public void DevUpstairs()
        {
            if (_upstairs) return;
            _devDungeon = -1;   // DevNextDungeon starts at the north dungeon
            Debug.Log("[TEST] dev jump: the upper hall");
            ArriveUpstairs();
        }

        /// <summary>The soul bed ArriveUpstairs retires, handed over at build time.</summary>
        public void RememberSouls(GameObject souls) => _souls = souls;

        /// <summary>
        /// The door finders go quiet inside a dungeon, and stay quiet in the passage
        /// of a dungeon just left with a treasure still in it.
        /// </summary>
        private void UpdateFinders()
        {
            // The player is looked up once and cached; until a Player-tagged object exists the
            // method does nothing, and so do the two updates that read the cache.
            if (_finderPlayer == null)
            {
                GameObject p = GameObject.FindGameObjectWithTag("Player");
                if (p == null) return;
                _finderPlayer = p.transform;
            }
            Transform lvl = _upstairs ? _upper : _lower;
            if (lvl == null) return;
            LocaterConductor conductor = _upstairs ? _upperConductor : _lowerConductor;
            // Positions are taken relative to the active level's root, so the same room geometry
            // serves both halls.
            Vector3 rel = _finderPlayer.position - lvl.position;

            string inside = null;
            // Only upstairs does the tower count as a dungeon; its 6.4 m interior half is used
            // here.
            if (_upstairs && Mathf.Abs(rel.x) <= RoomHalf("central") && Mathf.Abs(rel.z) <= RoomHalf("central"))
                inside = "central";
            string passage = null;
            foreach ((string id, Vector3 dir) in Compass)
            {
                Vector3 c = RoomCentre(id);
                if (Mathf.Abs(rel.x - c.x) <= ROOM_HALF && Mathf.Abs(rel.z - c.z) <= ROOM_HALF)
                {
                    inside = id;
                    break;
                }
                // across is dir turned 90° in the horizontal plane (north gives east), so aside
                // measures the sideways offset from the corridor's centre line.
                Vector3 across = new Vector3(dir.z, 0f, -dir.x);
                float along = Vector3.Dot(rel, dir);
                float aside = Vector3.Dot(rel, across);
                // The window runs 21.2 to 29.8 m out and 3 m to either side: the corridor, whose
                // walls' inner faces are 2.5 m off the line, with a small margin.
                if (along > 21.2f && along < 29.8f && Mathf.Abs(aside) <= 3f)
                    passage = id;
            }

            // Inside a dungeon the finders are always quiet; the room is remembered only while the
            // conductor still has an untaken treasure at its centre.
            if (inside != null)
            {
                bool untaken = conductor != null && conductor.HasUntakenAt(lvl.position + RoomCentre(inside));
                _leftUntakenPassage = untaken ? inside : null;
                DungeonDoor.SetQuiet(true, null);
                return;
            }
            // Walking back out through that same corridor keeps them quiet; any other passage or
            // the open hall clears the memory below and lets them sound.
            if (passage != null && passage == _leftUntakenPassage)
            {
                DungeonDoor.SetQuiet(true, null);
                return;
            }
            _leftUntakenPassage = null;
            DungeonDoor.SetQuiet(false, null);
        }

        private void Update()
        {
            // UpdateFinders goes first because it fills _finderPlayer, which the two later updates
            // need before they do anything.
            UpdateFinders();
            UpdateWayOut();
            UpdateDungeonAmbience();
        }

        /// <summary>The room tone fades in inside any dungeon and out again in the hall.</summary>
        private void UpdateDungeonAmbience()
        {
            if (_finderPlayer == null) return;
            // Only the inside test of WayOutFrom is used, and upstairs that includes the tower.
            bool inside = WayOutFrom(_finderPlayer.position, out _);
            // At 60 fps the level moves about 1/60/1.2 ≈ 0.014 per frame; unscaled time keeps it
            // moving when Time.timeScale is changed.
            _dungeonAirLevel = Mathf.MoveTowards(_dungeonAirLevel, inside ? 1f : 0f, Time.unscaledDeltaTime / DUNGEON_AIR_FADE);
            // At zero the source is stopped but kept, so it is built once and reused.
            if (_dungeonAirLevel <= 0f)
            {
                if (_dungeonAir != null && _dungeonAir.isPlaying) _dungeonAir.Stop();
                return;
            }
            if (_dungeonAir == null)
            {
                AudioClip c = Resources.Load<AudioClip>("Audio/Ambiance/Dungeon_Ambience");
                // With the clip missing, nothing is created and the load is tried again next
                // frame.
                if (c == null) return;
                GameObject o = new GameObject("DungeonAmbience");
                o.transform.SetParent(transform, false);
                _dungeonAir = o.AddComponent<AudioSource>();
                _dungeonAir.clip = c;
                _dungeonAir.loop = true;
                _dungeonAir.spatialBlend = 0f;
                _dungeonAir.volume = DUNGEON_AIR_VOLUME;
                _dungeonAir.playOnAwake = false;
                _dungeonAirBound = o.AddComponent<BoundAudioSource>();
                _dungeonAirBound.Bus = "Environment";
            }
            // The level is applied through SetBaseline, from 0 up to 0.42.
            _dungeonAirBound.SetBaseline(DUNGEON_AIR_VOLUME * _dungeonAirLevel);
            if (!_dungeonAir.isPlaying)
            {
                _dungeonAir.Play();
                // The start point is picked at random within the first 80% of the clip, set right
                // after Play, so each entry starts somewhere different.
                _dungeonAir.time = UnityEngine.Random.Range(0f, _dungeonAir.clip.length * 0.8f);
                Debug.Log("[CASTLE] dungeon ambience on");
            }
        }

        /// <summary>Whether the position is inside a dungeon of the current level, and where its opening is.</summary>
        public bool WayOutFrom(Vector3 pos, out Vector3 opening)
        {
            opening = default;
            Transform lvl = _upstairs ? _upper : _lower;
            if (lvl == null) return false;
            Vector3 rel = pos - lvl.position;
            foreach (string id in DungeonIds())
            {
                Vector3 c = RoomCentre(id);
                float h = RoomHalf(id);
                // A square test in x and z only, so height does not count; a point exactly 10 m
                // off the centre on either axis still counts as inside.
                if (Mathf.Abs(rel.x - c.x) <= h && Mathf.Abs(rel.z - c.z) <= h)
                { opening = lvl.position + OpeningOf(id); return true; }
            }
            return false;
        }

        /// <summary>The sound comes from the opening and fades out with distance from it.</summary>
        private void UpdateWayOut()
        {
            Transform lvl = _upstairs ? _upper : _lower;
            if (lvl == null || _finderPlayer == null) return;
            // float.MaxValue outside every dungeon makes t clamp to 0, so the target is silence.
            float dist = float.MaxValue;
            Vector3 local = default;
            if (WayOutFrom(_finderPlayer.position, out Vector3 opening))
            {
                local = opening - lvl.position;
                Vector3 d = _finderPlayer.position - opening; d.y = 0f;
                dist = d.magnitude;
            }
            // t is 1 at the opening and 0 at 3 m; smoothstep eases it, so at 1.5 m (t = 0.5) the
            // target is 0.5 and at 2.25 m (t = 0.25) it is 0.15625.
            float t = Mathf.Clamp01(1f - dist / WAY_OUT_RANGE);
            float target = t * t * (3f - 2f * t);
            _wayOutLevel = Mathf.MoveTowards(_wayOutLevel, target, Time.unscaledDeltaTime / WAY_OUT_FADE);
            if (_wayOutLevel <= 0f)
            {
                if (_wayOut != null && _wayOut.isPlaying)
                {
                    _wayOut.Stop();
                    Debug.Log("[CASTLE] way-out sound off");
                }
                return;
            }
            // Built lazily the first time the level rises above zero; if no clip loads it stays
            // null and the method returns until one does.
            if (_wayOut == null) MakeWayOut();
            if (_wayOut == null) return;
            // The source moves only while the player is within range, so during the fade after
            // leaving it stays at the last opening.
            if (dist < WAY_OUT_RANGE)
                _wayOut.transform.position = lvl.position + local + Vector3.up * 1.6f;
            _wayOutBound.SetBaseline(WAY_OUT_VOLUME * _wayOutLevel);
            if (!_wayOut.isPlaying)
            {
                _wayOut.Play();
                Debug.Log($"[CASTLE] way-out sound on, {dist:0.0} m from the opening");
                if (_wayOut.clip != null)
                    _wayOut.time = UnityEngine.Random.Range(0f, _wayOut.clip.length * 0.8f);
            }
        }

        private void MakeWayOut()
        {
            AudioClip c = Resources.Load<AudioClip>("Audio/SFX/Castle/Dungeon_Way_Out")
                       ?? Resources.Load<AudioClip>("Audio/Ambiance/Wind/Wind_Front");
            if (c == null) return;
            GameObject o = new GameObject("DungeonWayOut");
            o.transform.SetParent(transform, false);
            _wayOut = o.AddComponent<AudioSource>();
            _wayOut.clip = c;
            _wayOut.loop = true;
            // Fully 3D with logarithmic rolloff from 1.5 m to 12 m, so the sound also points
            // toward the opening instead of only changing in loudness.
            _wayOut.spatialBlend = 1f;
            _wayOut.rolloffMode = AudioRolloffMode.Logarithmic;
            _wayOut.minDistance = 1.5f;
            _wayOut.maxDistance = 12f;
            _wayOut.volume = WAY_OUT_VOLUME;
            _wayOut.playOnAwake = false;
            _wayOut.spatialize = true;
            _wayOut.spatializePostEffects = false;
            SpatialSource.Ensure(_wayOut);
            _wayOutBound = o.AddComponent<BoundAudioSource>();
            _wayOutBound.Bus = "SFX";
            // Starts silent; UpdateWayOut sets the real baseline right after building it.
            _wayOutBound.SetBaseline(0f);
            Debug.Log($"[CASTLE] dungeon way-out sound: {c.name}");
        }

        /// <summary>Souls belong to the hall: lowered at a dungeon door and eased back on the way out.</summary>
        public void SoulsInDungeon(bool inside)
        {
            if (_souls == null) return;
            // Only active children are gathered (includeInactive is false).
            BoundAudioSource[] bs = _souls.GetComponentsInChildren<BoundAudioSource>(false);
            if (_soulBase == null || _soulBase.Length != bs.Length)
            {
                _soulBase = new float[bs.Length];
                for (int i = 0; i < bs.Length; i++)
                    _soulBase[i] = bs[i].GetComponent<AudioSource>().volume;
            }
            if (_soulGlide != null) StopCoroutine(_soulGlide);
            // Inside a dungeon each soul drops DUNGEON_SOULS_DB below its base, 10^-0.5 ≈ 0.32. On
            // the way out it returns to its base.
            _soulGlide = StartCoroutine(GlideSouls(bs, inside ? Mathf.Pow(10f, DUNGEON_SOULS_DB / 20f) : 1f));
        }

        private IEnumerator GlideSouls(BoundAudioSource[] bounds, float target)
        {
            // Each glide starts from the source's current AudioSource.volume, so an interrupted
            // glide carries on from where it stopped.
            float[] from = new float[bounds.Length];
            for (int i = 0; i < bounds.Length; i++)
                from[i] = bounds[i] != null ? bounds[i].GetComponent<AudioSource>().volume : 0f;
            const float over = 0.6f;
            float t = 0f;
            while (t < 1f)
            {
                // Over 0.6 s of unscaled time; t is capped at 1 so the last frame lands exactly on
                // the target.
                t = Mathf.Min(1f, t + Time.unscaledDeltaTime / over);
                // Smoothstep: at t = 0.25 the blend is 0.15625 and at 0.5 it is 0.5, so the change
                // starts and ends gently.
                float s = t * t * (3f - 2f * t);
                for (int i = 0; i < bounds.Length; i++)
                    if (bounds[i] != null)
                        bounds[i].SetBaseline(Mathf.Lerp(from[i], _soulBase[i] * target, s));
                yield return null;
            }
            _soulGlide = null;
        }

        public static void Place(Transform player, Vector3 pos, float yaw)
        {
            CharacterController cc = player.GetComponent<CharacterController>();
            // An enabled CharacterController can override a direct change to the transform, so it
            // is disabled for the move and enabled again after.
            if (cc != null) cc.enabled = false;
            player.SetPositionAndRotation(pos, Quaternion.Euler(0f, yaw, 0f));
            if (cc != null) cc.enabled = true;
        }

        /// <summary>Where a dungeon's room centre is, relative to its level.</summary>
        public static Vector3 RoomCentre(string id)
        {
            // 39.5 m out is the hall edge (21.5) plus 8 m of corridor plus the 10 m room half; an
            // unknown id gets a zero direction from DirOf and so the same result as "central".
            return id == "central" ? Vector3.zero : DirOf(id) * 39.5f;
        }

        /// <summary>
        /// Where a dungeon's doorway is: ROOM_HALF back towards the hall from its
        /// centre. For the central chamber it is the tower's door.
        /// </summary>
        public static Vector3 OpeningOf(string id)
        {
            // For north, (0, 0, 39.5) − (0, 0, 10) = (0, 0, 29.5), the inner face of the room's
            // hall-side wall; the central opening is the tower's south wall at z = −7.
            return id == "central" ? new Vector3(0f, 0f, -TOWER_HALF) : RoomCentre(id) - DirOf(id) * ROOM_HALF;
        }

        private IEnumerable<string> DungeonIds()
        {
            // Compass order gives north, south, east, west as indices 0 to 3, and "central" comes
            // last as index 4, upstairs only.
            foreach ((string id, _) in Compass) yield return id;
            if (_upstairs) yield return "central";
        }

        private static Vector3 DirOf(string id)
        {
            // An unrecognised id falls through to Vector3.zero.
            foreach ((string d, Vector3 v) in Compass) if (d == id) return v;
            return Vector3.zero;
        }

        /// <summary>The upper tower's opening is wider than the main hall's.</summary>
        public static float TowerDoor(bool upper) => upper ? 5f : TOWER_DOOR;

        /// <summary>
        /// The tower's inner half-width: the 7 m outer half minus the 0.6 m wall.
        /// </summary>
        public static float RoomHalf(string id) => id == "central" ? 6.4f : ROOM_HALF;

        private void BuildLevel(Transform root, bool upper)
        {
            // A 1 m slab centred 0.5 m down, so its top is at y = 0; 110 m square covers the
            // rooms, whose far walls reach 50.5 m out.
            GameObject floor = Box(root, "Floor", new Vector3(0f, -0.5f, 0f), new Vector3(110f, 1f, 110f), new Color(0.13f, 0.12f, 0.14f));
            GroundLook.Keep(floor, GroundLook.Kind.Cobble, 2.6f, 0f);
            floor.tag = "Untagged"; // it is ground, not a wall

            // Four compass dungeons off the hall, each reached through a gap in
            // the hall wall and a corridor.
            foreach ((string id, Vector3 dir) in Compass)
            {
                // Perpendicular to dir in the horizontal plane; the wall pieces below are laid out
                // along it.
                Vector3 across = new Vector3(dir.z, 0f, -dir.x);
                // Each side piece is 22 − 2.5 = 19.5 m; centred 2.5 + 9.75 = 12.25 m off the axis,
                // it spans 2.5 to 22 m, leaving the 5 m gap and reaching the corners.
                float centreLen = 22f - OPENING / 2f;

                // Hall wall with its gap.
                foreach (int side in new[] { -1, 1 })
                {
                    Vector3 c = dir * HALL_HALF + across * (side * (OPENING / 2f + centreLen / 2f));
                    Wall(root, "Wall_" + id, c, across * centreLen + dir * WALL_T);
                }

                // Corridor: from the hall edge to the room.
                foreach (int side in new[] { -1, 1 })
                {
                    // Centred 3 m to either side with 1 m thickness, the corridor walls leave a 5
                    // m passage, the same as OPENING.
                    Vector3 c = dir * 25.5f + across * (side * (OPENING / 2f + WALL_T / 2f));
                    Wall(root, "Corridor_" + id, c, dir * CORRIDOR + across * WALL_T);
                }

                Vector3 origin = RoomCentre(id);
                // Wall centres sit half a thickness beyond ROOM_HALF, so their inner faces lie
                // exactly on the room boundary used by the inside tests.
                float edge = ROOM_HALF + WALL_T / 2f;

                // Three solid walls; the fourth has the opening into the corridor.
                float roomLen = 2f * ROOM_HALF + 2f;
                // The far wall is 22 m long so it covers the ends of the 20 m side walls.
                Wall(root, "Room_" + id, origin + dir * edge, across * roomLen + dir * WALL_T);
                foreach (int side in new[] { -1, 1 })
                    Wall(root, "Room_" + id, origin + across * (side * edge), dir * (roomLen - 2f) + across * WALL_T);
                // Each piece beside the doorway is 10 − 2.5 = 7.5 m, centred 2.5 + 3.75 = 6.25 m
                // off the axis, spanning 2.5 to 10 m on each side and leaving the 5 m opening.
                float backLen = ROOM_HALF - 2.5f;
                foreach (int side in new[] { -1, 1 })
                {
                    Vector3 c = origin - dir * edge + across * (side * (OPENING / 2f + backLen / 2f));
                    Wall(root, "Room_" + id, c, across * backLen + dir * WALL_T);
                }

                // A 20 m trigger over the room's interior; its line ends in "dungeon.", which is
                // how AddPlaceTrigger marks it as a dungeon.
                AddPlaceTrigger(root, $"The {id} dungeon.", origin, new Vector3(20f, 4f, 20f));

                // The finder's name is the level prefix and the capitalised id, such as
                // "Upper_North"; it sits in the hall-wall gap and spans OPENING along across.
                DungeonDoor.Make(root, (upper ? "Upper_" : "Main_") + Cap(id),
                                 dir * HALL_HALF, across, OPENING);
            }

            // The hall trigger is 41 m square, inside the walls' inner faces at ±21 m.
            AddPlaceTrigger(root, upper ? "The upper hall." : "The main hall.", Vector3.zero, new Vector3(41f, 4f, 41f), true);

            // The tower in the middle of the hall, its door on the south side.
            float half = TOWER_HALF;
            // The north, east and west tower walls run the full 14 m, each inset half its
            // thickness so its outer face lies on ±TOWER_HALF.
            Wall(root, "Tower", new Vector3(0f, 0f, half - TOWER_WALL / 2f), new Vector3(half * 2f, 0f, TOWER_WALL));
            Wall(root, "Tower", new Vector3(half - TOWER_WALL / 2f, 0f, 0f), new Vector3(TOWER_WALL, 0f, half * 2f));
            Wall(root, "Tower", new Vector3(-half + TOWER_WALL / 2f, 0f, 0f), new Vector3(TOWER_WALL, 0f, half * 2f));
            // The south wall is two piers around the door: downstairs a 3 m door and piers of 7 −
            // 1.5 = 5.5 m, upstairs a 5 m door and piers of 4.5 m.
            float tDoor = TowerDoor(upper), tPier = half - tDoor / 2f;
            foreach (int side in new[] { -1, 1 })
                Wall(root, "Tower", new Vector3(side * (tDoor / 2f + tPier / 2f), 0f, -half + TOWER_WALL / 2f), new Vector3(tPier, 0f, TOWER_WALL));
            // Only the upper tower is a dungeon; it gets a trigger the size of its 12.8 m interior
            // and a door finder in its doorway.
            if (upper)
            {
                AddPlaceTrigger(root, "The central dungeon.", Vector3.zero, new Vector3((half - TOWER_WALL) * 2f, 4f, (half - TOWER_WALL) * 2f));       // the tower
                DungeonDoor.Make(root, "Upper_Central", new Vector3(0, 0, -half + TOWER_WALL / 2f), Vector3.right, tDoor);
            }

            CastleDressing.Dress(root, upper);
            CastleLife.Attach(root);
        }

        /// <summary>
        /// Needs a non-empty string; "north" becomes "North".
        /// </summary>
        private static string Cap(string s) => char.ToUpperInvariant(s[0]) + s.Substring(1);

        private static void Wall(Transform root, string name, Vector3 centre, Vector3 size)
        {
            // Only x and z of size are used, as absolute values, so callers can pass vectors built
            // from directions with negative parts; height is always WALL_H and the wall stands on
            // the floor.
            Vector3 s = new Vector3(Mathf.Abs(size.x), WALL_H, Mathf.Abs(size.z));
            GameObject w = Box(root, name, new Vector3(centre.x, WALL_H / 2f, centre.z), s, Stone);
            w.tag = "Wall";
        }

        private static GameObject Box(Transform root, string name, Vector3 localPos, Vector3 scale, Color col)
        {
            GameObject g = GameObject.CreatePrimitive(PrimitiveType.Cube);
            g.name = name;
            g.transform.SetParent(root, false);
            g.transform.localPosition = localPos;
            g.transform.localScale = scale;
            // Reading .material gives each box its own material instance, so colouring one does
            // not colour the others.
            g.GetComponent<MeshRenderer>().material.color = col;
            return g;
        }

        private static void AddPlaceTrigger(Transform root, string line, Vector3 centre, Vector3 size, bool ignoreTower = false)
        {
            GameObject t = new GameObject("Place_" + line);
            t.transform.SetParent(root, false);
            // Always centred 2 m up, so a 4 m tall box covers 0 to 4 m.
            t.transform.localPosition = new Vector3(centre.x, 2f, centre.z);
            BoxCollider box = t.AddComponent<BoxCollider>();
            box.isTrigger = true;
            box.size = size;
            CastlePlace place = t.AddComponent<CastlePlace>();
            place.Line = line;
            // "The north dungeon." and "The central dungeon." count as dungeons; "The main hall."
            // and "The upper hall." do not.
            place.Dungeon = line.EndsWith("dungeon.");
        }

        //----------------------------------------------------------------
        // The staircase: STAIRS solid steps climbing north from STAIR_BASE.
        //----------------------------------------------------------------

        /// <summary>The top surface of stair k; k = 0 is the hall floor.</summary>
        public static Vector3 StairTop(int k)
        {
            // Tread k sits 0.5k + 0.05 m up and 0.42(k − 0.5) + 0.3 m north of STAIR_BASE; k = 1
            // is 0.55 m up at z = −6 + 0.51 = −5.49.
            return k > 0
                ? STAIR_BASE + new Vector3(0f, STAIR_RISE * k + 0.05f, STAIR_RUN * (k - 0.5f) + 0.3f)
                : STAIR_BASE + new Vector3(0f, 0.05f, 0f);   // the hall floor
        }

        private void BuildStairs()
        {
            Transform root = new GameObject("Staircase").transform;
            // Parented to the main hall, so the stairs rise inside the lower tower, from z = −6 up
            // to about z = 2.5.
            root.SetParent(_lower, false);
            // Each step is a solid bar from the floor up to its own tread.
            for (int i = 1; i <= STAIRS; i++)
            {
                Vector3 t = StairTop(i);
                // Centred at half the tread height less 0.025 and t.y − 0.05 tall, each bar runs
                // from the floor to its tread surface; for k = 1 that is 0 to 0.5 m.
                Box(root, $"Stair_{i}", new Vector3(0f, t.y * 0.5f - 0.025f, t.z),
                    new Vector3(TOWER_DOOR, t.y - 0.05f, STAIR_RUN), new Color(0.33f, 0.31f, 0.33f));
            }

            // The barrier in the tower door.
            _stairBarrier = Box(_lower, "StairBarrier", new Vector3(0f, WALL_H / 2f, -TOWER_HALF + TOWER_WALL / 2f), new Vector3(TOWER_DOOR, WALL_H, TOWER_WALL), new Color(0.20f, 0.18f, 0.20f));
            _stairBarrier.AddComponent<StairGate>();

            // A trigger on the foot of the stair hands the climb over.
            GameObject foot = new GameObject("StairFoot");
            foot.transform.SetParent(_lower, false);
            // A trigger 3 m wide, 0.8 m deep and 0 to 2 m high at STAIR_BASE's z, the foot of the
            // first step.
            foot.transform.localPosition = new Vector3(0f, 1f, STAIR_BASE.z);
            BoxCollider c = foot.AddComponent<BoxCollider>();
            c.isTrigger = true;
            c.size = new Vector3(TOWER_DOOR, 2f, 0.8f);
            // CastleStairs is handed this hunt so it can call back into it.
            foot.AddComponent<CastleStairs>().Hunt = this;
        }

        //----------------------------------------------------------------
        // The upper hall.
        //----------------------------------------------------------------

        public void ArriveUpstairs()
        {
            AudioMap.Stop();
            // Set before anything else reads it, so from the next frame every per-frame update
            // works on the upper level.
            _upstairs = true;
            GameObject pObj = GameObject.FindGameObjectWithTag("Player");
            // UPPER_ARRIVAL (0, 0.05, 8) puts the player just north of the upper tower's north
            // wall at z = 7, facing north.
            if (pObj != null) Place(pObj.transform, UPPER_OFFSET + UPPER_ARRIVAL, 0f);

            // The main hall's room tone goes; a fresh rig attaches next frame.
            GameObject rig = GameObject.Find("DirectionalAmbienceRig");
            if (rig != null) UnityEngine.Object.Destroy(rig);
            // Destroy takes effect at the end of the frame, so the new rig is attached a frame
            // later.
            StartCoroutine(AttachRigNextFrame());

            // Its own music.
            AudioClip music = Resources.Load<AudioClip>(UPPER_MUSIC)
                           ?? Resources.Load<AudioClip>("Audio/Music/Glittering hope");
            if (music != null && MusicPlayer.Instance != null)
            {
                MusicPlayer.Instance.switchCrossfadeSeconds = 2f;
                MusicPlayer.Instance.SwitchTo(music);
                Debug.Log($"[CASTLE] upper hall music: {music.name}");
            }

            // The upper conductor starts here, whether arrival comes from the stairs, a restore, a
            // dev jump or the test switch.
            _upperConductor.Begin();
            StartCoroutine(QuestNotice.Show("castle upstairs",
                "The castle's quests. " +
                "Three: the upper hall's treasures. Find the lame horse, the sword, the net and the bag of medicine, for a bonus of 1000 points. " +
                "Then the elders' sword waits for you. Press Escape to skip.",
                8f, null));

            // The souls fade over 2.5 s and are then destroyed, after which SoulsInDungeon finds
            // _souls null and returns.
            if (_souls != null) StartCoroutine(FadeSouls(2.5f));
        }

        /// <summary>Fades the hall's souls out over the given time, then removes them.</summary>
        private IEnumerator FadeSouls(float duration)
        {
            BoundAudioSource[] bounds = _souls.GetComponentsInChildren<BoundAudioSource>(false);
            float[] start = new float[bounds.Length];
            for (int i = 0; i < bounds.Length; i++)
                start[i] = bounds[i].GetComponent<AudioSource>().volume;
            float e = 0f;
            // Stops early if _souls is destroyed elsewhere, as FadeCastle also does; unlike the
            // dungeon fades it uses scaled time.
            while (e < duration && _souls != null)
            {
                e += Time.deltaTime;
                // A linear fall from 1 to 0, so 1.25 s into the 2.5 s fade each soul is at half
                // its starting volume.
                float u = 1f - Mathf.Clamp01(e / duration);
                for (int i = 0; i < bounds.Length; i++)
                    if (bounds[i] != null) bounds[i].SetBaseline(start[i] * u);
                yield return null;
            }
            if (_souls != null)
            {
                Destroy(_souls);
                _souls = null;
            }
        }

        private IEnumerator AttachRigNextFrame()
        {
            yield return null;
            DirectionalAmbienceRig.AttachToListener();
            Debug.Log("[CASTLE] upper hall room tone: " +
                      (GameObject.Find("DirectionalAmbienceRig") != null ? "on" : "missing"));
        }

        //----------------------------------------------------------------
        // The treasures.
        //----------------------------------------------------------------

        private static List<T> Shuffled<T>(IEnumerable<T> items)
        {
            // Fisher–Yates on a copy: each i from the end swaps with a random j in 0..i
            // (Random.Range's integer maximum is exclusive, hence i + 1), so every order is
            // equally likely.
            List<T> list = new List<T>(items);
            for (int i = list.Count - 1; i > 0; i--)
            {
                int j = UnityEngine.Random.Range(0, i + 1);
                (list[i], list[j]) = (list[j], list[i]);
            }
            return list;
        }

        private void SpawnLowerItems()
        {
            List<string> rooms = RoomsFor(new[] { Gold1, Gold2, Bow1, Bow2 },
                                          new[] { "north", "south", "east", "west" });
            Color gold = new Color(0.95f, 0.78f, 0.22f);
            Color wood = new Color(0.55f, 0.35f, 0.2f);
            Spec[] specs =
            {
                new Spec { Label = Gold1, Locater = "Audio/Cues/Gold_Locater", Taken = "Audio/Cues/Gold_Taken", Color = gold },
                new Spec { Label = Gold2, Locater = "Audio/Cues/Gold_Locater", Taken = "Audio/Cues/Gold_Taken", Color = gold },
                new Spec { Label = Bow1, Locater = "Audio/Cues/Bow_Arrow_Locater", Taken = "Audio/Cues/Bow_Arrow_Taken", Color = wood },
                new Spec { Label = Bow2, Locater = "Audio/Cues/Bow_Arrow_Locater", Taken = "Audio/Cues/Bow_Arrow_Taken", Color = wood },
            };
            // rooms[i] pairs with specs[i], so the label order passed to RoomsFor must match the
            // spec order.
            for (int i = 0; i < specs.Length; i++)
            {
                Spec spec = specs[i];
                string room = rooms[i];
                _roomOf[spec.Label] = room;
                GameObject item = SpawnItem(_lower, room, spec, out AudioSource locater);
                _lowerItems[spec.Label] = item;
                // The movers and the conductor get world-space centres, so _lower.position is
                // added.
                Vector3 centre = _lower.position + RoomCentre(room);
                if (spec.Label == Gold1 || spec.Label == Gold2)
                    item.AddComponent<RatThief>().Configure(ROOM_HALF, 3f, centre, _lowerConductor, spec.Label);
                else if (spec.Label == Bow1 || spec.Label == Bow2)
                    item.AddComponent<BowHound>().Configure(ROOM_HALF, 3f, centre, _lowerConductor, spec.Label);
                // Only items whose cue loaded are registered, each with its source, room centre,
                // room half and world opening.
                if (locater != null)
                    _lowerConductor.Register(spec.Label, locater, centre, RoomHalf(room), _lower.position + OpeningOf(room));
            }
            // An empty handler; the lower level's completion is handled in OnStarterItemCollected
            // instead.
            _lowerConductor.AllExhausted += () => { };
        }

        private void SpawnUpperItems()
        {
            // Five labels into five rooms including the tower, so any upper item may sit in the
            // tower and the tower always holds one.
            List<string> rooms = RoomsFor(new[] { HorseLabel, SwordLabel, NetLabel, MedicineLabel, EldersSwordLabel },
                                          new[] { "north", "south", "east", "west", "central" });
            // The horse's empty locater gives it no cue in SpawnItem, so its trot source is
            // registered instead; the "synth:" locaters are generated in code.
            Spec[] specs =
            {
                new Spec { Label = HorseLabel, Locater = "", Taken = "Audio/Cues/Horse_Neigh_Taken", Color = new Color(0.35f, 0.25f, 0.18f) },
                new Spec { Label = SwordLabel, Locater = "synth:sword", Taken = null, Color = new Color(0.6f, 0.6f, 0.65f) },
                new Spec { Label = NetLabel, Locater = "Audio/Music/Net_Frog_Taunt", Taken = null, Color = new Color(0.4f, 0.45f, 0.36f) },
                new Spec { Label = MedicineLabel, Locater = "synth:vials", Taken = null, Color = new Color(0.85f, 0.85f, 0.75f) },
                new Spec { Label = EldersSwordLabel, Locater = "Audio/Cues/Sword_Drawn_locater", Taken = null, Color = new Color(0.75f, 0.75f, 0.85f), IsSword = true },
            };
            for (int i = 0; i < specs.Length; i++)
            {
                Spec spec = specs[i];
                string room = rooms[i];
                _roomOf[spec.Label] = room;
                GameObject item = SpawnItem(_upper, room, spec, out AudioSource locater);
                _upperItems[spec.Label] = item;
                Vector3 centre = _upper.position + RoomCentre(room);
                if (spec.Label == HorseLabel)
                {
                    HorseWanderer horse = item.AddComponent<HorseWanderer>();
                    horse.Configure(RoomHalf(room), 3f, "Audio/Cues/Horse_Trot", centre);
                    // Registered only if the wanderer produced a trot source.
                    if (horse.TrotSource != null)
                        _upperConductor.Register(spec.Label, horse.TrotSource, centre, RoomHalf(room), _upper.position + OpeningOf(room));
                }
                else if (spec.IsSword)
                {
                    // The elders' sword's cue is kept aside and never registered with the
                    // conductor; the drift starts now, and the AllExhausted handler plays the cue
                    // and calls BeginDrift again.
                    _swordSrc = locater;
                    _drifting = item.AddComponent<DriftingSword>();
                    _drifting.Configure(RoomHalf(room), 3f, centre);
                    _drifting.BeginDrift();
                }
                else
                {
                    // A bell cricket for the plain sword, a tree frog for the net and a pond frog
                    // for the medicine bag.
                    Hopper.Kind kind = spec.Label == SwordLabel ? Hopper.Kind.BellCricket
                                     : spec.Label == NetLabel ? Hopper.Kind.TreeFrog
                                     : Hopper.Kind.PondFrog;
                    item.AddComponent<Hopper>().Configure(kind, RoomHalf(room), 3f, centre, _upperConductor, spec.Label);
                    if (locater != null)
                        _upperConductor.Register(spec.Label, locater, centre, RoomHalf(room), _upper.position + OpeningOf(room));
                }
            }
            // Runs when the upper conductor reports its callers exhausted: the sword's cue loops
            // and the drift restarts, and the log says SILENT if the cue failed to load.
            _upperConductor.AllExhausted += () =>
            {
                if (_swordSrc != null)
                {
                    _swordSrc.loop = true;
                    _swordSrc.Play();
                }
                if (_drifting != null) _drifting.BeginDrift();
                Debug.Log("[CASTLE] the elders' sword wakes: " +
                          (_swordSrc != null && _swordSrc.isPlaying ? "sounding" : "SILENT") + ", drifting");
            };
        }

        /// <summary>An item at a random spot in its room, with its look, its pickup trigger and its calling cue.</summary>
        private GameObject SpawnItem(Transform level, string room, Spec s, out AudioSource locater)
        {
            locater = null;
            // Kept 2.5 m inside the room half: within ±7.5 m in a compass room and ±3.9 m in the
            // tower, 1 m above the floor.
            float spread = RoomHalf(room) - 2.5f;
            Vector3 pos = level.position + RoomCentre(room)
                        + new Vector3(UnityEngine.Random.Range(-spread, spread), 1f, UnityEngine.Random.Range(-spread, spread));
            GameObject item = new GameObject("Item_" + s.Label);
            // Parented keeping world position, then placed in world space.
            item.transform.SetParent(level, true);
            item.transform.position = pos;

            bool dressed = false;
            if (s.Label == HorseLabel)
            {
                GameObject naggy = new GameObject("Naggy");
                naggy.transform.SetParent(item.transform, false);
                // −1 m puts the model on the floor, since the item itself sits 1 m up.
                naggy.transform.localPosition = new Vector3(0f, -1f, 0f);
                dressed = MiririxCast.Naggy(naggy) != null;
                // A failed dressing removes the empty child so the fallbacks below run.
                if (!dressed) Destroy(naggy);
            }
            // Fallbacks in order: ItemLooks, then three potion models for the medicine bag if
            // Potion2 has a size, otherwise a 0.6 m cube in the spec's colour.
            if (!dressed && !ItemLooks.Dress(item.transform, s.Label, -1f))
            {
                if (s.Label == MedicineLabel && Models.Size("Potion2") != Vector3.zero)
                {
                    Models.Spawn("Potion2", item.transform, new Vector3(-0.18f, -1f, 0f), 0f, 0.45f, null, null);
                    Models.Spawn("Potion4", item.transform, new Vector3(0.16f, -1f, 0.1f), 30f, 0.5f, null, null);
                    Models.Spawn("Potion5", item.transform, new Vector3(0f, -1f, -0.2f), 70f, 0.45f, null, null);
                }
                else
                {
                    GameObject visual = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    visual.name = "Visual";
                    visual.transform.SetParent(item.transform, false);
                    visual.transform.localScale = Vector3.one * 0.6f;
                    visual.GetComponent<MeshRenderer>().material.color = s.Color;
                    // The cube's own collider is removed so only the 2 m pickup sphere reacts.
                    Destroy(visual.GetComponent<Collider>());
                }
            }
            SceneLighting.AttachItemGlint(item.transform, s.Color, 0.35f, 1.8f);

            // The pickup trigger sits on the item's root, so it follows the item as its mover
            // carries it.
            SphereCollider reach = item.AddComponent<SphereCollider>();
            reach.isTrigger = true;
            reach.radius = 2f;
            StarterItemTrigger trigger = item.AddComponent<StarterItemTrigger>();
            trigger.Label = s.Label;
            trigger.IsSword = s.IsSword;
            trigger.TakenClipPath = s.Taken;
            Debug.Log($"[CASTLE] {s.Label} in the {(level == _upper ? "upper" : "main")} hall's {room} dungeon");

            // A null or empty locater ends here with no cue, as for the horse.
            if (string.IsNullOrEmpty(s.Locater)) return item;
            AudioClip clip = s.Locater == "synth:sword" ? MakeRingClip()
                           : s.Locater == "synth:vials" ? MakeVialsClip()
                           : Resources.Load<AudioClip>(s.Locater);
            if (clip == null) return item;

            GameObject cue = new GameObject("Cue");
            cue.transform.SetParent(item.transform, false);
            AudioSource src = cue.AddComponent<AudioSource>();
            src.clip = clip;
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Logarithmic;
            src.minDistance = 2f;
            // 45 m covers the distance from the hall centre to a room centre, 39.5 m.
            src.maxDistance = 45f;
            src.volume = 0.7f;
            src.playOnAwake = false;
            src.spatialize = true;
            src.spatializePostEffects = false;
            // Main-hall cues are given 12 and upper-hall cues 6 through SourceGain.
            float gain = level == _upper ? 6f : 12f;
            if (s.Locater == "Audio/SFX/Net/Net_Swing_Front") gain -= 3.5f;
            SourceGain.Add(src, gain);
            SpatialSource.Ensure(src);
            BoundAudioSource bound = cue.AddComponent<BoundAudioSource>();
            bound.Bus = "SFX";
            // The bound baseline matches the source's own volume of 0.7.
            bound.SetBaseline(0.7f);
            locater = src;
            AttentionFocus.AddCallingItem(cue.transform, src);
            return item;
        }

        /// <summary>A struck blade: three partials under a fast attack and an exponential decay.</summary>
        private static AudioClip MakeRingClip()
        {
            const int rate = 44100;
            // 1.4 s of mono at 44100 Hz is 61740 samples.
            int length = Mathf.CeilToInt(rate * 1.4f);
            float[] data = new float[length];
            for (int i = 0; i < length; i++)
            {
                float t = i / (float)rate;
                // A linear rise over the first 3 ms, then e^(−4t): about 0.14 at 0.5 s and 0.0037
                // by the end at 1.4 s.
                float env = Mathf.Exp(-t * 4f) * (t < 0.003f ? t / 0.003f : 1f);
                // The weights 0.5, 0.3 and 0.2 sum to 1, so with the final 0.186 the sample never
                // exceeds 0.186 in magnitude.
                data[i] = env * (0.5f * Mathf.Sin(8293.805f * t)
                               + 0.3f * Mathf.Sin(13885.84f * t)
                               + 0.2f * Mathf.Sin(22179.645f * t)) * 0.186f;
            }
            AudioClip clip = AudioClip.Create("SwordRing_Synth", length, 1, rate, false);
            clip.SetData(data, 0);
            return clip;
        }

        /// <summary>Three small glass clinks.</summary>
        private static AudioClip MakeVialsClip()
        {
            const int rate = 44100;
            // 1.2 s of mono at 44100 Hz is 52920 samples.
            int length = Mathf.CeilToInt(rate * 1.2f);
            float[] data = new float[length];
            // Three clinks starting at 0, 0.18 and 0.31 s, each a sine at its own pitch that
            // begins at its onset.
            float[] onsets = { 0f, 0.18f, 0.31f };
            float[] freqs = { 2600f, 3100f, 2850f };
            for (int i = 0; i < length; i++)
            {
                float t = i / (float)rate;
                float sum = 0f;
                for (int k = 0; k < onsets.Length; k++)
                {
                    if (t >= onsets[k])
                    {
                        float since = t - onsets[k];
                        // Each decays as e^(−18·since), about 0.17 after 0.1 s; three at 0.108
                        // keep the sum at or below 0.324.
                        sum += Mathf.Sin(2f * Mathf.PI * freqs[k] * since) * Mathf.Exp(-since * 18f) * 0.108f;
                    }
                }
                data[i] = sum;
            }
            AudioClip clip = AudioClip.Create("Vials_Synth", length, 1, rate, false);
            clip.SetData(data, 0);
            return clip;
        }

        /// <summary>Take one item and report it once; a second contact with the same item is silent.</summary>
        public void OnStarterItemCollected(string label)
        {
            if (!_collected.Add(label)) return;   // already taken: silent
            PlayerStats.OnCastleItemCollected(label);
            string[] lower = new[] { Gold1, Gold2, Bow1, Bow2 };
            string[] upper = new[] { HorseLabel, SwordLabel, NetLabel, MedicineLabel };
            // Counts how many of that level's four are now held and reports it, so the third of
            // them gives 3 of 4; the elders' sword is in neither list, so taking it reports no
            // progress here.
            if (Array.IndexOf(lower, label) >= 0)
            {
                int done = 0;
                foreach (string l in lower) if (_collected.Contains(l)) done++;
                CastleQuests.Progress("the main hall's treasures", done, 4, 1000, this);
            }
            else if (Array.IndexOf(upper, label) >= 0)
            {
                int done = 0;
                foreach (string l in upper) if (_collected.Contains(l)) done++;
                CastleQuests.Progress("the upper hall's treasures", done, 4, 1000, this);
            }
            // Runs only downstairs while the barrier stands; StartTowerFinder returns at once if
            // the finder already exists, so repeat passes add no second finder.
            if (!_upstairs && LowerDone && _stairBarrier != null)
            {
                _stairBarrier.GetComponent<StairGate>().Granted = true;
                StartTowerFinder();
                Debug.Log("[CASTLE] main hall cleared: the tower door's finder begins; bump the wall to open the stairs");
            }
        }

        /// <summary>
        /// Made at most once; its existence is the guard in StartTowerFinder.
        /// </summary>
        private DungeonDoor _towerFinder;

        private void StartTowerFinder()
        {
            if (_towerFinder != null || _lower == null) return;
            _towerFinder = DungeonDoor.Make(_lower, "Main_Tower",
                new Vector3(0f, 0f, -TOWER_HALF + TOWER_WALL / 2f), Vector3.right, TowerDoor(false));
            Debug.Log("[CASTLE] the tower door's finder sounds");
        }

        /// <summary>Open the stairs, once.</summary>
        public void OpenStairs()
        {
            // The null barrier makes this once-only: a second call returns here.
            if (_stairBarrier == null) return;
            Destroy(_stairBarrier);
            _stairBarrier = null;
            Debug.Log("[CASTLE] the stairs are open");
            // StartTowerFinder returns early if a finder already exists.
            StartTowerFinder();
            AudioClip line = Resources.Load<AudioClip>("Audio/Voice/Castle/Stair_Ironic_Access");
            if (line == null) return;
            GameObject v = new GameObject("MonsterIronicLaugh");
            v.transform.SetParent(transform, false);
            AudioSource src = v.AddComponent<AudioSource>();
            src.clip = line;
            src.spatialBlend = 0f;
            src.volume = 1f;
            src.playOnAwake = false;
            BoundAudioSource bound = v.AddComponent<BoundAudioSource>();
            bound.Bus = "Voice";
            bound.SetBaseline(1.0f);
            src.Play();
            // The voice object is removed half a second after its line ends.
            Destroy(v, line.length + 0.5f);
            Debug.Log("[CASTLE] the monster laughs: the stairs are yours, but really?");
        }

        /// <summary>The climb is reported once, when it ends.</summary>
        public void OnStaircaseCleared()
        {
            PlayerStats.OnCastleItemCollected("Staircase");
            CastleQuests.Progress("the staircase", 1, 1, 0, this);
        }

        public string TakenLine(string label)
        {
            // Any other label, including "Staircase", gets null.
            switch (label)
            {
                case Gold1: case Gold2: return "You take up a bag of gold coins. Spend them wisely.";
                case Bow1: case Bow2: return "You take up a bow and a quiver of ten arrows. Aim wisely.";
                case HorseLabel: return "Naggy, a lame horse, steps forward and lowers his head to you. He is faithful. He will fight with you as valiantly as his limp and aging body would allow.";
                case SwordLabel: return "You take up a plain sword. No magic, but it will ward off what comes for you.";
                case NetLabel: return "You take up a net. It will catch the small creatures whose bites and stings add up.";
                case MedicineLabel: return "You take up a small bag of medicine. Enough for the short haul. It will not mend the wounds of bears, monsters or wolves.";
                case EldersSwordLabel: return "You take up the elders' sword. It fits your hand. Its magic carries you to the forest, and will answer you in three skirmishes, no more. The hunt begins.";
                default: return null;
            }
        }

        /// <summary>How long the flyby takes at its slowed pitch.</summary>
        public float TeleportDurationSeconds
        {
            get
            {
                AudioClip clip = Resources.Load<AudioClip>("Audio/Cues/Flyby");
                // At pitch 0.75 a clip plays 1/0.75 times as long, so a 4.5 s clip takes 6 s; 6 s
                // is also the fallback when the clip does not load.
                return clip != null ? clip.length / 0.75f : 6f;
            }
        }

        /// <summary>
        /// The sword's teleport: the locaters go silent, a flyby passes the listener
        /// from front to back, the castle fades, and the landing is scheduled for
        /// when the flyby ends.
        /// </summary>
        public void PlayTeleportFlyby()
        {
            // Both conductors are silenced before the clip check, so they go quiet even when no
            // flyby plays.
            _lowerConductor.SilenceAll();
            _upperConductor.SilenceAll();
            AudioClip clip = Resources.Load<AudioClip>("Audio/Cues/Flyby");
            if (clip == null) return;

            // OpenAlOutput.Ears is preferred, else the first AudioListener in the scene.
            Transform ears = OpenAlOutput.Ears != null
                ? OpenAlOutput.Ears : FindFirstObjectByType<AudioListener>()?.transform;
            if (ears == null) return;

            Vector3 f = ears.forward; f.y = 0f;
            // If the listener faces straight up or down the flattened forward is near zero and
            // world north is used instead.
            if (f.sqrMagnitude < 1e-4f) f = Vector3.forward;
            f.Normalize();
            // Cross(up, f) is the listener's right in the horizontal plane.
            Vector3 right = Vector3.Cross(Vector3.up, f);

            // The apex sits 0.8 m off the centre line and 0.3 m up, so the
            // passage has a closest point.
            Vector3 apex = ears.position + right * 0.8f + Vector3.up * 0.3f;
            // The path starts 18 m ahead and ends 18 m behind, 36 m in all, passing the apex
            // halfway through the eased glide.
            Vector3 from = apex + f * 18f;
            Vector3 to = apex - f * 18f;

            GameObject host = new GameObject("TeleportFlyby");
            host.transform.position = from;

            const float rate = 0.75f;
            AudioSource src = host.AddComponent<AudioSource>();
            src.clip = clip;
            src.spatialBlend = 1f;
            // Linear rolloff to 40 m, so at about 18 m the source plays near 56% of its volume,
            // rising toward the apex.
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = 1f;
            src.maxDistance = 40f;
            src.volume = 0.708f;
            src.pitch = rate;
            src.playOnAwake = false;
            // An exaggerated Doppler shift: the pitch is raised while the source approaches and
            // drops as it recedes.
            src.dopplerLevel = 3f;
            src.spatialize = true;
            src.spatializePostEffects = false;
            BoundAudioSource bound = host.AddComponent<BoundAudioSource>();
            bound.Bus = "SFX";
            bound.SetBaseline(src.volume);
            SpatialSource.Ensure(src);
            src.Play();

            // The real playing time at the slowed pitch, the same value TeleportDurationSeconds
            // gives when the clip loads; the glide, the landing and the host's lifetime all use
            // it.
            float covered = clip.length / rate;
            StartCoroutine(Rush(host.transform, from, to, covered));
            StartCoroutine(FadeCastle(1.5f));

            AudioClip land = Resources.Load<AudioClip>("Audio/SFX/Impacts/TeleportLanding");
            if (land != null)
            {
                GameObject l = new GameObject("TeleportLandingScheduled");
                // DontDestroyOnLoad keeps the landing alive if a scene load happens before it
                // plays.
                UnityEngine.Object.DontDestroyOnLoad(l);
                AudioSource ls = l.AddComponent<AudioSource>();
                ls.clip = land;
                ls.spatialBlend = 0f;
                ls.playOnAwake = false;
                BoundAudioSource lb = l.AddComponent<BoundAudioSource>();
                lb.Bus = "SFX";
                lb.SetBaseline(1.0f);
                // PlayScheduled on the DSP clock starts the landing exactly when the flyby ends,
                // apart from frame timing.
                ls.PlayScheduled(AudioSettings.dspTime + covered);
                UnityEngine.Object.Destroy(l, covered + land.length + 0.5f);
            }
            Destroy(host, covered + 0.5f);
        }

        /// <summary>An eased glide from one end to the other.</summary>
        private IEnumerator Rush(Transform t, Vector3 from, Vector3 to, float duration)
        {
            float e = 0f;
            // Stops if the host is destroyed; smoothstep easing makes the glide slow at both ends
            // and fastest at the apex.
            while (t != null && e < duration)
            {
                e += Time.deltaTime;
                float u = Mathf.Clamp01(e / duration);
                t.position = Vector3.LerpUnclamped(from, to, u * u * (3f - 2f * u));
                yield return null;
            }
        }

        /// <summary>The castle's music, room tone and souls fade out together.</summary>
        private IEnumerator FadeCastle(float duration)
        {
            if (MusicPlayer.Instance != null)
            {
                // The music crossfades to nothing over the same duration as the ambience.
                MusicPlayer.Instance.switchCrossfadeSeconds = duration;
                MusicPlayer.Instance.SwitchTo(null);
            }
            GameObject rig = GameObject.Find("DirectionalAmbienceRig");
            var bounds = new List<BoundAudioSource>();
            if (rig != null) bounds.AddRange(rig.GetComponentsInChildren<BoundAudioSource>(false));
            if (_souls != null) bounds.AddRange(_souls.GetComponentsInChildren<BoundAudioSource>(false));
            var start = new List<float>();
            foreach (BoundAudioSource b in bounds)
                start.Add(b != null ? b.GetComponent<AudioSource>().volume : 0f);
            float e = 0f;
            while (e < duration)
            {
                e += Time.deltaTime;
                float u = 1f - Mathf.Clamp01(e / duration);
                for (int i = 0; i < bounds.Count; i++)
                    if (bounds[i] != null) bounds[i].SetBaseline(start[i] * u);
                yield return null;
            }
            // Whatever was faded is then destroyed.
            if (rig != null) Destroy(rig);
            if (_souls != null) Destroy(_souls);
        }

        //----------------------------------------------------------------
        // Progression.
        //----------------------------------------------------------------

        private readonly HashSet<string> _collected = new HashSet<string>();
        /// <summary>
        /// Label to spawned item per level; restores and the stair test destroy these objects,
        /// which is why lookups test for null.
        /// </summary>
        private readonly Dictionary<string, GameObject> _lowerItems = new Dictionary<string, GameObject>();
        private readonly Dictionary<string, GameObject> _upperItems = new Dictionary<string, GameObject>();
        /// <summary>
        /// Label to room for both levels, written at spawn and read by RoomLayout.
        /// </summary>
        private readonly Dictionary<string, string> _roomOf = new Dictionary<string, string>();

        /// <summary>Index into DungeonIds for the dev jump; -1 before the first jump.</summary>
        private int _devDungeon = -1;

        /// <summary>
        /// The upper hall sits 400 m east, so its 110 m floor never meets the main hall's.
        /// </summary>
        public static readonly Vector3 UPPER_OFFSET = new Vector3(400f, 0f, 0f);
        public static readonly Vector3 LOWER_SPAWN = new Vector3(0f, 0.05f, -14f);
        public static readonly Vector3 UPPER_ARRIVAL = new Vector3(0f, 0.05f, 8f);
        private static readonly Color Stone = new Color(0.29f, 0.27f, 0.31f, 1f);

        /// <summary>
        /// Read once, when the class is initialised.
        /// </summary>
        private static readonly bool StairTest = Array.IndexOf(Environment.GetCommandLineArgs(), "-stairtest") >= 0;

        /// <summary>
        /// The order north, south, east, west sets the dev-jump order and the indices DungeonIds
        /// yields.
        /// </summary>
        private static readonly (string, Vector3)[] Compass =
        {
            ("north", Vector3.forward),
            ("south", Vector3.back),
            ("east", Vector3.right),
            ("west", Vector3.left),
        };

        /// <summary>
        /// One metre inside the lower tower's south wall at z = −7.
        /// </summary>
        public static readonly Vector3 STAIR_BASE = new Vector3(0f, 0f, -6f);

        private void BeginStairTest()
        {
            // The whole lower quest gathered at once, so what is exercised is
            // the door being granted and the climb.
            foreach (KeyValuePair<string, GameObject> kv in _lowerItems)
            {
                // Every lower treasure is counted taken and removed, with no quest reports.
                _collected.Add(kv.Key);
                if (kv.Value != null) Destroy(kv.Value);
            }
            if (_stairBarrier != null) _stairBarrier.GetComponent<StairGate>().Granted = true;
            StartTowerFinder();

            GameObject p = GameObject.FindGameObjectWithTag("Player");
            // z = −11.7 is 5.7 m south of STAIR_BASE, outside the tower door at z = −7, facing
            // north.
            if (p != null) Place(p.transform, new Vector3(0f, 0.05f, -11.7f), 0f);
            Debug.Log("[CASTLE] stair test: main hall gathered, seven steps from the staircase");
        }

        /// <summary>
        /// Per-item settings for SpawnItem: an empty Locater gives no cue, "synth:" values are
        /// generated in code and any other value is a Resources path; a null Taken gives the
        /// trigger no taken clip path.
        /// </summary>
        private sealed class Spec
        {
            public string Label;
            public string Locater;
            public string Taken;
            public Color Color;
            public bool IsSword;
        }
    }
}
