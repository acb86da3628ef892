/*
 * Builds and runs the cave level at runtime. Start draws the mouth position first, since the cliff
 * walls, the approach hazards and the mouth guards all read it. It then builds walls, fork,
 * hazard-strewn approach, lights, monsters, dragons, pickups and sound sources as children of this
 * object, and installs static hooks on ForestEnemyBase, TerrainTactics and Dragon, which OnDestroy
 * clears. The approach hazard lists are filled before the guards and formations are placed,
 * because both read them. Each frame Update runs the safety net, the hazard tick and the quest
 * count, removes the mouth barrier once every guard is down, and opens or re-bars the tunnel as
 * the dragons sleep or wake. A checkpoint retry skips the mouth guards and guardians and starts
 * the player at the tunnel.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using PathwayToMiririx.Audio;
using PathwayToMiririx.Game;
using UnityEngine;
using Random = UnityEngine.Random;

namespace PathwayToMiririx.Scenes
{
    /// <summary>
    /// The Cave.
    ///
    /// The player starts on an approach below a cliff, strewn with pits, boulders
    /// and thorn bushes, where eight guards hold the cave's mouth. Inside lie a
    /// mouth hall, a narrow passage and the dragons' lair with two guardians; once
    /// both dragons are asleep or dead the way on opens to a tunnel and a three-way
    /// fork. A music score and the spirit tools are hidden in the nooks, and two
    /// quests (all eight mouth guards, both dragons) award bonus points.
    /// </summary>
    public sealed class CaveController : MonoBehaviour
    {
        /// <summary>
        /// Filled once by SpawnMouthGuards and left empty on a checkpoint retry; later code counts
        /// a null entry or one with IsDead as down.
        /// </summary>
        private readonly List<Monster> _mouthGuards = new List<Monster>();
        /// <summary>
        /// The two lair guardians; also empty on a retry, which makes AllDown over it true.
        /// </summary>
        private readonly List<Monster> _guardians = new List<Monster>();
        /// <summary>
        /// One slot per den in den order; on a retry a dragon recorded dead by CaveCheckpoint stays
        /// as a null entry, so indexes keep matching the checkpoint's.
        /// </summary>
        private readonly List<Dragon> _dragons = new List<Dragon>();
        /// <summary>
        /// Floor circles of the approach hazards, filled by BuildApproach and read by
        /// ClearOfHazards, SteerRound, IsHazard, HazardTick and DressFormations.
        /// </summary>
        private readonly List<Spot> _boulders = new List<Spot>();
        private readonly List<Spot> _thorns = new List<Spot>();
        private readonly List<Spot> _pits = new List<Spot>();
        /// <summary>
        /// Index into _pits of the pit whose rim the player stood on last tick, or -1 for none;
        /// comparing against it keeps "Loose ground" from being said every frame.
        /// </summary>
        private int _rimPit = -1;
        /// <summary>
        /// Per monster, the Time.time before which a thorn bush cannot hurt it again.
        /// </summary>
        private readonly Dictionary<Monster, float> _monsterThornAt = new Dictionary<Monster, float>();
        /// <summary>
        /// Dragons ever seen asleep or dead; a dragon stays in the set if it later wakes, so the
        /// dragons' quest count never drops.
        /// </summary>
        private readonly HashSet<Dragon> _dragonsDefeated = new HashSet<Dragon>();

        /// <summary>
        /// Invisible block filling the 4 m gap in the lair's end wall; OpenTunnel deactivates it
        /// and CloseTunnel reactivates it.
        /// </summary>
        private GameObject _tunnelBarrier;
        /// <summary>
        /// The draught beacon beyond the opened tunnel; null while the tunnel is barred.
        /// </summary>
        private GameObject _tunnelCall;
        private bool _tunnelOpen;
        /// <summary>
        /// Set on the first opening and never cleared, so only the first opening gets the longer
        /// spoken line.
        /// </summary>
        private bool _tunnelEverOpened;
        private bool _lairWarned;
        /// <summary>
        /// X of the cliff mouth's centre, drawn in Start between 8 and 32 m either side of the
        /// centreline.
        /// </summary>
        private float _mouthX;
        private Transform _playerT;
        /// <summary>
        /// Last point on the approach where the player stood clear of every pit rim; a pit fall and
        /// SafetyNet both return the player here.
        /// </summary>
        private Vector3 _lastSafe;
        /// <summary>
        /// Width of the ring around a pit that counts as its rim: for a pit of radius 1.5 the rim
        /// runs from 1.5 to 2.5 m from its centre.
        /// </summary>
        private const float PIT_RIM = 1f;

        /// <summary>
        /// Wall and roof height; CY is half of it, so a wall cube of height H centred at CY stands
        /// on the floor at y 0.
        /// </summary>
        private const float H = 7f;
        private const float CY = H * 0.5f;
        /// <summary>
        /// The layout runs along z: approach from -46 to 0, mouth hall to 60, passage to 75, lair
        /// to 140, tunnel to 180, a narrow way to the fork at 240 to 250, the ahead branch to 267.
        /// The HALF values are half widths across x.
        /// </summary>
        private const float APPROACH_HALF = 42f;
        private const float APPROACH_BACK = -46f;
        private const float HALL_HALF = 36f;
        private const float HALL_END = 60f;
        private const float PASSAGE_HALF = 5f;
        private const float LAIR_START = 75f;
        private const float LAIR_HALF = 22f;
        private const float LAIR_END = 140f;
        private const float WIDE_END = 180f;
        private const float WIDE_HALF = 6f;
        private const float FORK_START = 240f;
        private const float FORK_END = 250f;
        private const float FORK_HALF = 10f;
        private const float BRANCH_LEN = 15f;
        private const float FAR_Z = 267f;
        /// <summary>
        /// Matches the 2 m either side of _mouthX that BuildCave leaves open in the cliff face.
        /// </summary>
        private const float MOUTH_WIDTH = 4f;
        /// <summary>
        /// Each bed spot carries two beds shifted by this much in x, one each way.
        /// </summary>
        private const float BED_OFFSET = 1.5f;
        private const float BED_VOLUME = 0.22f;
        private const float OVERALL_VOLUME = 0.2f;
        private static readonly Color RockCol = new Color(0.17f, 0.16f, 0.15f);
        private static readonly Color FloorCol = new Color(0.13f, 0.12f, 0.11f);
        private static readonly Color ThornCol = new Color(0.12f, 0.17f, 0.09f);

        // The player stands back on the approach path; the tunnel starts past the lair.
        private static readonly Vector3 TunnelStart = new Vector3(0f, 1f, 143f);
        /// <summary>
        /// Six metres in from the approach's back wall at z -46.
        /// </summary>
        private static readonly Vector3 PlayerStart = new Vector3(0f, 1f, -40f);
        /// <summary>
        /// Shared guard post for both guardians.
        /// </summary>
        private static readonly Vector3 LairCentre = new Vector3(0f, 0f, 107f);
        /// <summary>
        /// Six spots 1.2 m inside the hall's side walls at x ±36 and four along the hall's end
        /// wall; one gets the score and the other nine get spirit tools.
        /// </summary>
        private static readonly Vector3[] Nooks =
        {
            new Vector3(-34.8f, 0.3f, 8.0f), new Vector3(34.8f, 0.3f, 14.0f),
            new Vector3(-34.8f, 0.3f, 24.0f), new Vector3(34.8f, 0.3f, 31.0f),
            new Vector3(-34.8f, 0.3f, 40.0f), new Vector3(34.8f, 0.3f, 47.0f),
            new Vector3(-20.0f, 0.3f, 58.8f), new Vector3(20.0f, 0.3f, 58.8f), new Vector3(-12f, 0.3f, 58.8f), new Vector3(12f, 0.3f, 58.8f),
        };
        // The spirit tools hidden in the cave, shuffled per visit.
        private static readonly string[] ToolFinds =
        {
            "Hammer", "Nails", "Hammer", "Nails",
            "Bottle", "Bottle", "Bottle", "Bottle", "Bottle", "Bottle",
            "Thorns", "Thorns",
            "Glass",
            "Bamboo",
            "Offering",
            "Needles",
            "Toys",
            "Scissors",
        };
        /// <summary>
        /// Nine spots just inside the lair's side walls at x ±22; after the nine free nooks they
        /// make eighteen tool spots, one for each ToolFinds entry.
        /// </summary>
        private static readonly Vector3[] LairWallSpots =
        {
            new Vector3(-20.8f, 0.3f, 82f), new Vector3(20.8f, 0.3f, 88f), new Vector3(-20.8f, 0.3f, 106f),
            new Vector3(20.8f, 0.3f, 112f), new Vector3(-20.8f, 0.3f, 128f), new Vector3(20.8f, 0.3f, 134f),
            new Vector3(20.8f, 0.3f, 98f), new Vector3(-20.8f, 0.3f, 117f), new Vector3(-20.8f, 0.3f, 138f),
        };
        // Where the insect hum plays.
        private static readonly Vector2[] InsectSpots =
        {
            new Vector2(-26f, 20f), new Vector2(24f, 22f), new Vector2(-8f, 36f), new Vector2(22f, 50f),
            new Vector2(0f, 67f), new Vector2(-14f, 88f), new Vector2(14f, 104f), new Vector2(-10f, 124f),
            new Vector2(0f, 160f),
        };
        /// <summary>
        /// Tint passed to every formation model that DressFormations spawns.
        /// </summary>
        private static readonly Color FormationTint = new Color(0.72f, 0.69f, 0.65f);
        // The background beds' spots.
        private static readonly Vector2[] BedSpots =
        {
            new Vector2(-18f, 14f), new Vector2(18f, 30f), new Vector2(-14f, 48f), new Vector2(0f, 67f),
            new Vector2(-10f, 92f), new Vector2(10f, 122f), new Vector2(0f, 162f),
        };

        // Usable half width of the cave at a given depth.
        public static float CaveHalfWidth(float z)
        {
            // Each section keeps a margin inside its walls: at z 100 in the lair this gives 22 - 2
            // = 20; anywhere from 140 on it gives 5. BatsOnTheRoof and Drips use it to keep sounds
            // between the walls.
            if (z < HALL_END) return HALL_HALF - 2f;
            if (z < LAIR_START) return PASSAGE_HALF - 1f;
            if (z < LAIR_END) return LAIR_HALF - 2f;
            return WIDE_HALF - 1f;
        }

        private void Start()
        {
            // Level-wide setup comes first, before anything is built or spawned.
            ApproachWarnings.Attach(gameObject);
            Footsteps.DefaultSurfaceOverride = SurfaceType.Rocks;
            ForestEnemyBase.BeginEncounterGrace(4f);
            if (MusicPlayer.Instance != null)
            {
                MusicPlayer.Instance.switchCrossfadeSeconds = 1.2f;
                // The crossfade time is set before SwitchTo(null) is called, so the current music
                // fades out over 1.2 s.
                MusicPlayer.Instance.SwitchTo(null);
            }
            // One draw picks the side and a second the distance: a value of 0.3 and a range result
            // of 20 put the mouth at x -20, leaving the cliff open from -22 to -18.
            _mouthX = (UnityEngine.Random.value < 0.5f ? -1f : 1f) * UnityEngine.Random.Range(8f, 32f);
            // Read once before anything is built, because the spawns below branch on it.
            bool retry = CaveCheckpoint.Active;
            PlacePlayer();
            BuildCave();
            BuildFork();
            BuildApproach();
            ApplyLighting();
            // On a retry no guards spawn, so _mouthBarrier is never built and the mouth quest and
            // barrier checks in Update stay idle.
            if (!retry) SpawnMouthGuards();
            SpawnInstruments();
            SpawnDragons();
            if (!retry) SpawnGuardians();
            // Static hooks that let shared enemy and terrain code consult this level's hazards;
            // OnDestroy sets them back to null.
            ForestEnemyBase.Steer = SteerRound;
            TerrainTactics.Hazard = IsHazard;
            TerrainTactics.PitNear = PitNear;
            TerrainTactics.Confined = true;
            // On a retry no guardians exist, AllDown of the empty list is true, and this reports
            // that no guardians are alive.
            Dragon.GuardiansAlive = () => !AllDown(_guardians);
            StartCoroutine(Drips());
            StartCoroutine(BatsOnTheRoof());
            InsectHum();
            DressFormations();
            BackgroundBeds();
            OverallBed();
            EvilAmbience.AttachCave(transform, UnseenMoanSpots());
            CreatureMuck.Scatter(transform, MuckSpots(), FloorCol, 0.012f);
            // On a retry the player is moved on to the tunnel start. HazardTick only refreshes
            // _lastSafe at z below 0, so SafetyNet keeps returning the player here.
            if (retry)
            {
                CastleHunt.Place(_playerT, TunnelStart, 0f);
                _lastSafe = TunnelStart;
                PathwayToMiririx.Accessibility.Speech.SayUrgent("Thrown back into the cave, you wake at the start of the tunnel. This time you have one chance.");
            }
            else StartCoroutine(SpeakArrival());
            Debug.Log($"[CAVE] mouth at x {_mouthX:0}; {_boulders.Count} boulders, {_thorns.Count} thorn bushes, {_pits.Count} pits");
        }

        private void OnDestroy()
        {
            // The hooks are static, so they are cleared here to keep later scenes from calling
            // into this destroyed controller. InputLocked is released in case the scene ends
            // during a PitFall.
            ForestEnemyBase.Steer = null;
            TerrainTactics.Hazard = null;
            TerrainTactics.PitNear = null;
            TerrainTactics.Confined = false;
            Dragon.GuardiansAlive = null;
            PlayerController.InputLocked = false;
        }

        private IEnumerator SpeakArrival()
        {
            while (Time.realtimeSinceStartup < HuntClock.TriumphEndsAt) yield return null;
            yield return new WaitForSeconds(1.5f);
            PathwayToMiririx.Accessibility.Speech.SayUrgent("You stand below a cliff. Somewhere in its face is the mouth of a cave, and something guards it.");
            yield return new WaitForSeconds(6.5f);
            ToughieAdvises();
            // The quest notice comes last, after the arrival line and Toughie's advice have had
            // time to be heard.
            StartCoroutine(QuestNotice.Show("cave", CAVE_NOTICE, 25f, null));
        }

        // --- monsters ---------------------------------------------------------

        private Monster SpawnMonster(string name, Vector3 at, Vector3 post, float guardRange,
            Vector3 den, int first, int after)
        {
            // Every monster in the level comes from here: a child of this object with a guard
            // post, a guard range, a den, retreat when wounded, and the first-kill points also
            // used as KillPointsOverride.
            var go = new GameObject(name);
            go.transform.SetParent(transform);
            go.transform.position = at;
            var m = go.AddComponent<Monster>();
            m.HasGuardPost = true;
            m.GuardPost = post;
            m.GuardRangeOverride = guardRange;
            m.RetreatsWhenWounded = true;
            m.Den = den;
            m.PointsFirst = first;
            m.PointsAfterReturn = after;
            m.KillPointsOverride = first;
            m.LoseSightRange = 200f;
            return m;
        }

        private static float TestArg(string name)
        {
            // Finds the flag among the command-line arguments and parses the next one as an
            // invariant-culture float: "-killmouthguards 5" gives 5. A missing flag, a flag in
            // last place or an unparsable value all give -1.
            string[] a = Environment.GetCommandLineArgs();
            int i = Array.IndexOf(a, name);
            return i >= 0 && i + 1 < a.Length &&
                   float.TryParse(a[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out float v)
                ? v : -1f;
        }
        /// <summary>
        /// Read once when the component is created. Update kills any living mouth guards once this
        /// many seconds have passed since the level loaded, then sets it to -1 so this happens only
        /// once.
        /// </summary>
        private float _testKillAt = TestArg("-killmouthguards");

        /// <summary>
        /// The eight at the mouth: four near the mouth itself and four spread over
        /// the approach, each clear of the hazards, with a den close to the cliff
        /// away from the mouth. The mouth stays barred while any of them lives.
        /// </summary>
        private void SpawnMouthGuards()
        {
            // A local generator seeded from one UnityEngine draw, so each visit gets a fresh
            // layout.
            var rng = new System.Random(UnityEngine.Random.Range(0, int.MaxValue));
            float R(float a, float b) => a + (float)rng.NextDouble() * (b - a);

            for (int i = 0; i < MOUTH_GUARDS; i++)
            {
                Vector3 post = Vector3.zero, den = Vector3.zero;
                // Up to sixty tries per post. The first four guards stand within 10 m of the
                // mouth's x and 4 to 12 m from the cliff; the rest stand anywhere across the
                // approach, 8 to 32 m out. A post must clear every hazard by 1.5 m and be over 18
                // m from PlayerStart. If every try fails, the last one is used anyway.
                for (int t = 0; t < 60; t++)
                {
                    post = i < 4
                        ? new Vector3(_mouthX + R(-10f, 10f), 0f, R(-12f, -4f))
                        : new Vector3(R(-APPROACH_HALF + 4f, APPROACH_HALF - 4f), 0f, R(-32f, -8f));
                    if (ClearOfHazards(post, 1.5f) && (post - PlayerStart).magnitude > 18f) break;
                }
                // The den is drawn close to the cliff, 4 to 8 m out and more than 8 m in x from
                // the mouth's centre, with the same sixty-try limit.
                for (int t = 0; t < 60; t++)
                {
                    den = new Vector3(R(-APPROACH_HALF + 3f, APPROACH_HALF - 3f), 0f, R(-8f, -4f));
                    if (ClearOfHazards(den, 1.5f) && Mathf.Abs(den.x - _mouthX) > 8f) break;
                }
                // Posts near the mouth can stray past the approach: a mouth at x 32 plus 10 gives
                // 42, which is clamped to 39.
                post.x = Mathf.Clamp(post.x, -APPROACH_HALF + 3f, APPROACH_HALF - 3f);
                var m = SpawnMonster("CaveGuard_Monster", post, post, 12f, den, 300, 200);
                m.MayEngage = MouthGuardMayEngage;
                _mouthGuards.Add(m);
            }
            // An invisible solid block filling the 4 m mouth gap; Update destroys it once every
            // guard is down.
            _mouthBarrier = Block("MouthBarrier", new Vector3(_mouthX, CY, 0f),
                new Vector3(MOUTH_WIDTH, H, 1f), RockCol);
            _mouthBarrier.GetComponent<MeshRenderer>().enabled = false;
            _mouthBarrier.AddComponent<BlockedMessage>().Line = "The way in is barred while the cave's guardians live.";
        }

        /// <summary>
        /// Compares flat distance from the point to every hazard circle, with pits needing a
        /// further metre: a pit of radius 1.8 and a pad of 1.5 need 4.3 m.
        /// </summary>
        private bool ClearOfHazards(Vector3 p, float pad)
        {
            List<Spot>[] all = { _boulders, _thorns, _pits };
            foreach (var list in all)
            foreach (var s in list)
            {
                Vector3 d = p - s.C; d.y = 0f;
                float need = s.R + pad + (ReferenceEquals(list, _pits) ? 1f : 0f);
                if (d.sqrMagnitude < need * need) return false;
            }
            return true;
        }

        /// <summary>Only four of the mouth's guardians engage at once.</summary>
        private bool MouthGuardMayEngage(Monster who)
        {
            // Counts the other guards that are engaged and not dead or retreating. The asker is
            // left out, so a guard already engaged does not count against itself. With a cap of
            // four, the answer is false once four others are fighting.
            int engagedOthers = 0;
            foreach (var m in _mouthGuards)
                if (m != null && m != who && !m.IsDead && !m.Retreating && m.Engaged) engagedOthers++;
            return engagedOthers < MOUTH_GUARDS_AT_ONCE;
        }

        /// <summary>
        /// These values match the figures spoken in CAVE_NOTICE.
        /// </summary>
        public const int MOUTH_BONUS = 750;
        public const int DRAGONS_BONUS = 1000;
        public const string CAVE_NOTICE =
            "The cave's quests. One: the cave's mouth. Eight monsters guard it. Slay all eight for a bonus of 750 points. " +
            "Two: the dragons. Two dragons lurk in the lair, with two guardians. Put both dragons to sleep, or slay them, for a bonus of " +
            "1000 points. Press Escape to skip.";
        public const int MOUTH_GUARDS = 8;
        public const int MOUTH_GUARDS_AT_ONCE = 4;
        /// <summary>
        /// Highest guards-down count already announced, so each count is spoken only once.
        /// </summary>
        private int _guardsDownSaid;

        /// <summary>
        /// Calls out each quest's progress as its count changes, and awards each
        /// quest's bonus once when its last piece falls: the mouth guards as they
        /// die, and each dragon once it is asleep or dead.
        /// </summary>
        private bool _mouthQuestDone, _dragonsQuestDone;
        private void CaveQuests()
        {
            // Skipped when no guards were spawned, as on a retry.
            if (!_mouthQuestDone && _mouthGuards.Count > 0)
            {
                int down = 0;
                // A null entry counts as down as well as a dead one.
                foreach (var m in _mouthGuards)
                    if (m == null || m.IsDead) down++;
                if (down > _guardsDownSaid)
                {
                    _guardsDownSaid = down;
                    // With eight guards, the count reaching eight awards the bonus once; a count
                    // of three announces three of eight.
                    if (down >= _mouthGuards.Count)
                    {
                        _mouthQuestDone = true;
                        StartCoroutine(QuestLater("the cave's mouth", MOUTH_BONUS));
                    }
                    else StartCoroutine(QuestLater("the cave's mouth", 0, down, _mouthGuards.Count));
                }
            }
            if (!_dragonsQuestDone)
            {
                // asleepOrDead keeps the set's size before this tick. n counts only the non-null
                // slots, so on a retry a dragon already dead by checkpoint is outside both n and
                // the set.
                int asleepOrDead = _dragonsDefeated.Count; int n = 0;
                foreach (var d in _dragons) if (d != null)
                    {
                        n++;
                        if (d.IsDead || d.Asleep) _dragonsDefeated.Add(d);
                    }
                // Something is announced only when the set grew this tick; once it covers all n
                // dragons the bonus is awarded and the quest is closed.
                if (n > 0 && _dragonsDefeated.Count > asleepOrDead)
                {
                    if (_dragonsDefeated.Count >= n) { _dragonsQuestDone = true; StartCoroutine(QuestLater("the dragons", DRAGONS_BONUS)); }
                    else StartCoroutine(QuestLater("the dragons", 0, _dragonsDefeated.Count, n));
                }
            }
        }
        /// <summary>
        /// Waits 2.5 s after the trigger. A positive bonus awards and announces completion;
        /// otherwise the progress is spoken as n of the total, each number spelled out by
        /// NumberSpeech.Words and joined with spaces.
        /// </summary>
        private IEnumerator QuestLater(string quest, int bonus, int n = 0, int of = 0)
        {
            yield return new WaitForSeconds(2.5f);
            if (bonus > 0)
            {
                Debug.Log("[QUEST] complete: " + quest + " (+" + bonus + ")");
                PlayerStats.AwardBonus("Quest: " + quest, bonus, "Audio/SFX/Bonus_Points_Announcement");
                PathwayToMiririx.Accessibility.Speech.Say("Quest complete: " + quest + ". " + bonus + " points.");
            }
            else
            {
                Debug.Log("[QUEST] " + quest + ": " + n + " of " + of);
                PathwayToMiririx.Accessibility.Speech.Say("Quest: " + quest + ". " +
                    string.Join(" ", PathwayToMiririx.Accessibility.NumberSpeech.Words(n)) + " of " +
                    string.Join(" ", PathwayToMiririx.Accessibility.NumberSpeech.Words(of)) + ".");
            }
        }

        /// <summary>
        /// Toughie's word on what lies ahead: with a magical power of twenty or more
        /// the player can fight; otherwise the music score is the way through.
        /// </summary>
        private void ToughieAdvises()
        {
            // The threshold is inclusive: a power of exactly 20 gets the advice to fight.
            if (Weapons.MagicalPower() >= 20)
                DramaticVoice.Toughie("toughie_cave_fight", "Your weapons are strong enough for what lurks in this cave. You can stand and fight. But keep your wits about you.");
            else DramaticVoice.Toughie("toughie_cave_score",
                     "Your weapons will not be enough for what lurks in this cave. Somewhere inside lies a music score. Find it. Its music can lull the beasts to sleep.");
        }
        /// <summary>
        /// True while PitFall runs; HazardTick and SafetyNet both do nothing while it is set.
        /// </summary>
        private bool _falling;

        /// <summary>
        /// If no object is tagged Player, _playerT stays null and every per-frame check that needs
        /// the player returns early. The CharacterController is disabled around the move because an
        /// enabled controller overrides a direct position change.
        /// </summary>
        private void PlacePlayer()
        {
            var playerGo = GameObject.FindGameObjectWithTag("Player");
            if (playerGo == null) return;
            _playerT = playerGo.transform;
            var cc = playerGo.GetComponent<CharacterController>();
            if (cc != null) cc.enabled = false;
            _playerT.SetPositionAndRotation(PlayerStart, Quaternion.identity);
            if (cc != null) cc.enabled = true;
            _lastSafe = _playerT.position;
        }

        // --- the cave ---------------------------------------------------------

        private GameObject Block(string name, Vector3 centre, Vector3 size, Color col)
        {
            // Every wall, floor, roof, boulder, bush and barrier is a cube primitive with its
            // default collider, parented to this object. Reading .material gives each block its
            // own material copy to colour.
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = name;
            go.transform.SetParent(transform);
            go.transform.position = centre;
            go.transform.localScale = size;
            go.GetComponent<MeshRenderer>().material.color = col;
            return go;
        }

        /// <summary>
        /// A rock-coloured block handed to GroundLook.Keep as cave rock.
        /// </summary>
        private void Wall(Vector3 centre, Vector3 size) =>
            GroundLook.Keep(Block("Rock", centre, size, RockCol), GroundLook.Kind.CaveRock, 2.4f, 0f);

        // A wall on the z line spanning x a..b.
        private void Across(float a, float b, float z)
        {
            // Skips a wall under 5 cm long, which a span can shrink to.
            if (b - a < 0.05f) return;
            Wall(new Vector3((a + b) * 0.5f, CY, z), new Vector3(b - a, H, 1f));
        }

        // A wall on the x line spanning z a..b.
        private void Along(float x, float a, float b)
        {
            // Along has no such minimum length.
            Wall(new Vector3(x, CY, (a + b) * 0.5f), new Vector3(1f, H, b - a));
        }

        private void BuildCave()
        {
            // The floor runs the whole level plus a metre at each end and each side; it is 0.5
            // thick and centred at -0.25, so its top lies at y 0. The roof covers only z 0 to 267
            // and is 74 m wide, leaving the approach open above.
            float zc = (APPROACH_BACK + FAR_Z) * 0.5f;
            GroundLook.Keep(Block("Floor", new Vector3(0f, -0.25f, zc),
                new Vector3(APPROACH_HALF * 2f + 2f, 0.5f, FAR_Z - APPROACH_BACK + 2f), FloorCol), GroundLook.Kind.CaveRock, 2.6f, 0f);
            GroundLook.Keep(Block("Roof", new Vector3(0f, H + 0.25f, FAR_Z * 0.5f),
                new Vector3(HALL_HALF * 2f + 2f, 0.5f, FAR_Z), RockCol), GroundLook.Kind.CaveRock, 2.4f, 0f);

            // The walls.
            Along(-APPROACH_HALF - 0.5f, APPROACH_BACK, 0f);
            Along(APPROACH_HALF + 0.5f, APPROACH_BACK, 0f);
            Across(-APPROACH_HALF - 1f, APPROACH_HALF + 1f, APPROACH_BACK - 0.5f);
            // Together with the next wall, this leaves a gap of exactly MOUTH_WIDTH, from _mouthX
            // - 2 to _mouthX + 2, for the mouth barrier.
            Across(-APPROACH_HALF - 1f, _mouthX - 2f, 0f);     // the cliff face around the mouth
            Across(_mouthX + 2f, APPROACH_HALF + 1f, 0f);
            Along(-HALL_HALF - 0.5f, 0f, HALL_END);            // the mouth hall
            Along(HALL_HALF + 0.5f, 0f, HALL_END);
            // The hall's end wall leaves a 10 m opening, matching the passage walls at ±5.5, whose
            // inner faces stand at ±5.
            Across(-HALL_HALF - 1f, -PASSAGE_HALF, HALL_END + 0.5f);
            Across(PASSAGE_HALF, HALL_HALF + 1f, HALL_END + 0.5f);
            Along(-PASSAGE_HALF - 0.5f, HALL_END, LAIR_START); // the passage to the lair
            Along(PASSAGE_HALF + 0.5f, HALL_END, LAIR_START);
            Across(-LAIR_HALF - 1f, -PASSAGE_HALF, LAIR_START - 0.5f);
            Across(PASSAGE_HALF, LAIR_HALF + 1f, LAIR_START - 0.5f);
            Along(-LAIR_HALF - 0.5f, LAIR_START, LAIR_END);     // the lair
            Along(LAIR_HALF + 0.5f, LAIR_START, LAIR_END);
            // The lair's end wall leaves x -2 to 2 open; the invisible TunnelBarrier built next
            // fills that gap until OpenTunnel clears it.
            Across(-LAIR_HALF - 1f, -2f, LAIR_END + 0.5f);
            Across(2f, LAIR_HALF + 1f, LAIR_END + 0.5f);
            _tunnelBarrier = Block("TunnelBarrier", new Vector3(0f, CY, LAIR_END + 0.5f),
                new Vector3(4f, H, 1f), RockCol);
            _tunnelBarrier.GetComponent<MeshRenderer>().enabled = false;
            Along(-WIDE_HALF - 0.5f, LAIR_END, WIDE_END);       // the tunnel
            Along(WIDE_HALF + 0.5f, LAIR_END, WIDE_END);
            // The tunnel's end wall leaves a 4 m opening. The narrow way's walls at ±2.5 are 1 m
            // thick, so that way is also 4 m wide inside.
            Across(-WIDE_HALF - 1f, -2f, WIDE_END + 0.5f);
            Across(2f, WIDE_HALF + 1f, WIDE_END + 0.5f);
            // The narrow way on to the fork.
            Along(-2.5f, WIDE_END, FORK_START);
            Along(2.5f, WIDE_END, FORK_START);

            // The lair's entrance marker, the tunnel start, and the draught at the mouth.
            var entrance = new GameObject("LairEntrance");
            entrance.transform.SetParent(transform);
            entrance.transform.position = new Vector3(0f, 1f, LAIR_START + 3f);
            var start = new GameObject("TunnelStart");
            start.transform.SetParent(transform);
            start.transform.position = TunnelStart;
            var wind = new GameObject("MouthDraught");
            wind.transform.SetParent(transform);
            wind.transform.position = new Vector3(_mouthX, 1.6f, -0.3f);
            var as_ = wind.AddComponent<AudioSource>();
            // Falls back to the synthesized draught when the resource does not load.
            as_.clip = Resources.Load<AudioClip>("Audio/SFX/Cave/Mouth_Draught") ?? DraughtClip();
            as_.loop = true;
            as_.spatialBlend = 1f;
            as_.rolloffMode = AudioRolloffMode.Logarithmic;
            as_.minDistance = 2.5f;
            as_.maxDistance = 22f;
            as_.dopplerLevel = 0f;
            as_.playOnAwake = false;
            as_.spatialize = true;
            as_.spatializePostEffects = false;
            var band = wind.AddComponent<BoundAudioSource>(); band.Bus = "Environment"; band.SetBaseline(0.55f);
            SpatialSource.Ensure(as_);
            // Starts at a random point in the loop, so the draught does not begin at the clip's
            // start on every visit.
            as_.time = UnityEngine.Random.Range(0f, as_.clip.length);
            as_.Play();
        }

        // The fork at the end of the tunnel: three branches, left, ahead and right,
        // each with a trigger at its far end.
        private void BuildFork()
        {
            // Z is 245, the fork room's centre. gap is the half width of each opening, and outer
            // is the x where the side branches end.
            const float Z = (FORK_START + FORK_END) * 0.5f;
            float gap = 2f;
            float outer = 25f;
            // Front and back walls of the 20 m wide fork room, each with a 4 m opening: the front
            // one from the narrow way, the back one into the branch ahead.
            Across(-FORK_HALF - 1f, -gap, FORK_START - 0.5f);
            Across(gap, FORK_HALF + 1f, FORK_START - 0.5f);
            Across(-FORK_HALF - 1f, -gap, FORK_END + 0.5f);
            Across(gap, FORK_HALF + 1f, FORK_END + 0.5f);
            // Each side wall is split at Z ± 2 to open onto its side branch.
            Along(-FORK_HALF - 0.5f, FORK_START, Z - gap);
            Along(-FORK_HALF - 0.5f, Z + gap, FORK_END);
            Along(FORK_HALF + 0.5f, FORK_START, Z - gap);
            Along(FORK_HALF + 0.5f, Z + gap, FORK_END);
            // The branch ahead.
            Along(-gap - 0.5f, FORK_END, FAR_Z - 2f);
            // The branch ahead is 4 m wide from 250 to 265 and capped at 265.5.
            Along(gap + 0.5f, FORK_END, FAR_Z - 2f);
            Across(-gap - 1f, gap + 1f, FAR_Z - 1.5f);
            // The left and right branches.
            Across(-outer, -FORK_HALF, Z - gap - 0.5f);
            // Each side branch runs between walls at z 242.5 and 247.5 out to x ±25, capped by an
            // end wall at ±25.5.
            Across(-outer, -FORK_HALF, Z + gap + 0.5f);
            Along(-outer - 0.5f, Z - gap - 1f, Z + gap + 1f);
            Across(FORK_HALF, outer, Z - gap - 0.5f);
            Across(FORK_HALF, outer, Z + gap + 0.5f);
            Along(outer + 0.5f, Z - gap - 1f, Z + gap + 1f);

            var forkGo = new GameObject("TunnelFork");
            forkGo.transform.SetParent(transform);
            forkGo.transform.position = new Vector3(0f, 1f, Z);
            var fork = forkGo.AddComponent<TunnelFork>();
            fork.TunnelStart = TunnelStart;
            // Listed left, ahead, right: the same order as the trigger indices below. Each inside
            // point lies 6 m past its mouth.
            fork.BranchMouths = new Vector3[]
            {
                new Vector3(-FORK_HALF, 1f, Z), new Vector3(0f, 1f, FORK_END), new Vector3(FORK_HALF, 1f, Z),
            };
            fork.BranchInsides = new Vector3[]
            {
                new Vector3(-FORK_HALF - 6f, 1f, Z),
                new Vector3(0f, 1f, FORK_END + 6f),
                new Vector3(FORK_HALF + 6f, 1f, Z),
            };
            // Music from z 220 and speech at z 236, both before the fork room's front wall at
            // 239.5.
            fork.MusicFromZ = FORK_START - 20f;
            fork.SpeakAtZ = FORK_START - 4f;
            // Three wrong turns: save the dragons' state and restart the cave.
            fork.OnThreeWrong = () =>
            {
                // Saves the dragons' states, then reloads this scene. Its Start reads
                // CaveCheckpoint.Active to take the retry path.
                CaveCheckpoint.Save(_dragons); SceneFader.FadeToScene("Cave", null, 0f);
            };

            // Each trigger sits 2 m short of its branch's end and is a 4 by 3 by 4 m box whose
            // BranchTrigger carries the fork and its index.
            Vector3[] ringAt =
            {
                new Vector3(-outer + 2f, 1f, Z),
                new Vector3(0f, 1f, FAR_Z - 4f),
                new Vector3(outer - 2f, 1f, Z),
            };
            for (int i = 0; i < 3; i++)
            {
                var ringGo = new GameObject($"Branch_{i}");
                ringGo.transform.SetParent(transform);
                ringGo.transform.position = ringAt[i];
                var t = ringGo.AddComponent<BoxCollider>();
                t.isTrigger = true;
                t.size = new Vector3(4f, 3f, 4f);
                var bt = ringGo.AddComponent<BranchTrigger>();
                bt.Fork = fork;
                bt.Index = i;
            }
        }

        // --- the approach below the cliff -------------------------------------

        // A hazard's bounding circle on the floor.
        private struct Spot { public Vector3 C; public float R; }

        private void BuildApproach()
        {
            // Seeded the same way as the guards' generator, from one UnityEngine draw.
            var rng = new System.Random(UnityEngine.Random.Range(0, int.MaxValue));
            var placed = new List<Spot>();

            float R(float a, float b) => a + (float)rng.NextDouble() * (b - a);

            // Clear of the approach's edges, of the cliff, of the player's start,
            // of the mouth, and of every spot already placed.
            bool Fits(Vector3 c, float r)
            {
                // A circle of radius r fits only when all of these hold. It keeps 2.5 m from the
                // approach's side walls and lies between 6 m from the back wall and 1.5 m from the
                // cliff. It stays 5 m clear of the player's start, out of the lane in front of the
                // mouth, and 2.5 m from every placed circle. For r 1.5 that means |x| at most 38
                // and z from -38.5 to -3.
                if (Mathf.Abs(c.x) > APPROACH_HALF - r - 2.5f) return false;
                if (c.z < APPROACH_BACK + r + 6f || c.z > -r - 1.5f) return false;
                if ((c - PlayerStart).sqrMagnitude < (r + 5f) * (r + 5f)) return false;
                // The mouth lane is within 2 + r + 1.5 of the mouth's x and nearer the cliff than
                // r + 4.
                if (Mathf.Abs(c.x - _mouthX) < 2f + r + 1.5f && c.z > -r - 4f) return false;
                foreach (var s in placed)
                {
                    float need = s.R + r + 2.5f;
                    if ((s.C - c).sqrMagnitude < need * need) return false;
                }
                return true;
            }

            // Tries spots one by one until one fits or two hundred have failed.
            Spot Place(float rMin, float rMax, float extra)
            {
                // Draws a radius and a centre anywhere on the approach. On a fit it records r +
                // extra in placed, so pits keep an extra metre from everything placed after them,
                // but returns the bare radius for the hazard lists.
                for (int attempt = 0; attempt < 200; attempt++)
                {
                    float r = R(rMin, rMax);
                    Vector3 at = new Vector3(R(-APPROACH_HALF, APPROACH_HALF), 0f, R(APPROACH_BACK, 0f));
                    if (!Fits(at, r + extra)) continue;
                    var s = new Spot { C = at, R = r };
                    placed.Add(new Spot { C = at, R = r + extra });
                    return s;
                }
                // After 200 failed tries it returns a radius of -1, which callers skip.
                return new Spot { R = -1f };
            }

            // Pits are placed first, then boulders, then thorns, so on a crowded approach the
            // later kinds are the ones that fall short of their counts of 7, 14 and 12.
            for (int i = 0; i < 7; i++)
            {
                Spot s = Place(1.4f, 2f, 1f);
                // The pit's new count doubles as a 1-based suffix for its air source's name.
                if (s.R > 0f) { _pits.Add(s); BuildPit(s, _pits.Count); }
            }
            for (int i = 0; i < 14; i++)
            {
                Spot s = Place(1.2f, 2.2f, 0f);
                if (s.R > 0f)
                {
                    _boulders.Add(s);
                    BuildBoulder(s, rng);
                }
            }
            for (int i = 0; i < 12; i++)
            {
                Spot s = Place(1.0f, 1.6f, 0f);
                if (s.R > 0f)
                {
                    _thorns.Add(s);
                    BuildThorns(s);
                }
            }
        }

        private void BuildBoulder(Spot s, System.Random rng)
        {
            // The box is 1.6 R wide, so its corners reach about 1.13 R from the centre while the
            // hazard circle is R.
            float h = 3f + (float)rng.NextDouble() * 2f; // three to five metres tall
            var go = Block("Boulder", new Vector3(s.C.x, h * 0.5f, s.C.z),
                new Vector3(s.R * 1.6f, h, s.R * 1.6f),
                new Color(0.22f, 0.21f, 0.19f));
            // A random yaw between 0 and 90 degrees.
            go.transform.rotation = Quaternion.Euler(0f, (float)rng.NextDouble() * 90f, 0f);
        }

        private void BuildThorns(Spot s)
        {
            // A solid block 1.4 m tall. Bumping it reaches Thorned through the
            // BlockedMessage.Bumped callback.
            var go = Block("ThornBush", new Vector3(s.C.x, 0.7f, s.C.z),
                new Vector3(s.R * 1.6f, 1.4f, s.R * 1.6f),
                ThornCol);
            go.transform.rotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 90f), 0f);
            go.AddComponent<BlockedMessage>().Bumped = Thorned;
        }

        /// <summary>
        /// A pit: a black opening sunk into the floor, with a bed of air noise
        /// rising out of it.
        /// </summary>
        private void BuildPit(Spot s, int n)
        {
            // A cylinder primitive scaled to a disc 2R across and 0.02 m thick, lifted just above
            // the floor so it shows.
            var go = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            go.name = "Pit";
            go.transform.SetParent(transform);
            // The opening: a black disc just above the floor.
            go.transform.position = new Vector3(s.C.x, 0.02f, s.C.z);
            go.transform.localScale = new Vector3(s.R * 2f, 0.01f, s.R * 2f);
            go.GetComponent<MeshRenderer>().material.color = Color.black;
            // The collider is removed so the player can walk onto the opening; the fall itself is
            // detected by distance in HazardTick.
            Destroy(go.GetComponent<Collider>());
            // The air, from below the opening.
            Vector3 at = new Vector3(s.C.x, -0.5f, s.C.z);
            var child = new GameObject("PitAir_" + n);
            child.transform.SetParent(transform);
            child.transform.position = at;
            AudioSource asource = child.AddComponent<AudioSource>();
            asource.clip = Resources.Load<AudioClip>("Audio/SFX/Cave/Pit_Air") ?? PitAirClip();
            asource.loop = true;
            asource.spatialBlend = 1f;
            asource.rolloffMode = AudioRolloffMode.Logarithmic;
            asource.minDistance = 1.5f;
            asource.maxDistance = 9f;
            asource.dopplerLevel = 0f;
            asource.playOnAwake = false;
            asource.spatialize = true;
            asource.spatializePostEffects = false;
            var band = child.AddComponent<BoundAudioSource>(); band.Bus = "Environment"; band.SetBaseline(0.35f);
            SpatialSource.Ensure(asource);
            // Started at a random point in the loop, like the mouth draught.
            asource.time = UnityEngine.Random.Range(0f, asource.clip.length);
            asource.Play();
        }

        private float _nextThornAt;

        /// <summary>
        /// The player bumps a thorn bush: a scratch sound and a small hazard loss,
        /// at most once every second and a half.
        /// </summary>
        private void Thorned()
        {
            // At most one scratch per 1.5 s: bumps at 10.0 and 10.8 give one, a bump at 11.6 gives
            // another.
            if (Time.time < _nextThornAt) return;
            _nextThornAt = Time.time + 1.5f;
            // Sounds 0.6 m ahead of the player and 1 m up, falling back to the synthesized
            // scratch.
            PlayAt(_playerT.position + _playerT.forward * 0.6f + Vector3.up, Resources.Load<AudioClip>("Audio/SFX/Cave/Thorn_Scratch") ?? ThornClip(), 0.8f);
            PlayerStats.OnHazard("Thorns.", "The thorns tear at you.", 3, 0);
        }

        // --- the cave's trouble -----------------------------------------------

        private bool IsHazard(Vector3 p)
        {
            // Pits count out to their rim at R + 1, and thorns to R + 0.5; boulders are solid and
            // are left out.
            foreach (Spot s in _pits)
            {
                Vector3 d = p - s.C; d.y = 0f;
                if (d.magnitude < s.R + 1f) return true;
            }
            foreach (Spot s in _thorns)
            {
                Vector3 d = p - s.C; d.y = 0f;
                if (d.magnitude < s.R + 0.5f) return true;
            }
            return false;
        }

        /// <summary>The centre of a pit near the given point, if any.</summary>
        private Vector3? PitNear(Vector3 p)
        {
            // Returns the first pit in list order within R + 2, not necessarily the nearest one.
            foreach (Spot s in _pits)
            {
                Vector3 d = p - s.C; d.y = 0f;
                if (d.magnitude < s.R + 2f) return s.C;
            }
            return null;
        }

        /// <summary>
        /// Turns a monster's step aside around boulders, thorn bushes and pits on
        /// the approach; elsewhere the step is left as it is.
        /// </summary>
        private Vector3 SteerRound(Vector3 pos, Vector3 step)
        {
            // Monsters inside the cave, past the cliff at z 0, keep their step unchanged.
            if (pos.z > 0f) return step; // inside the cave: no hazards there
            {
                Vector3 target = pos + step;
                List<Spot>[] all = { _boulders, _thorns, _pits };
                foreach (var list in all)
                foreach (var s in list)
                {
                    // Clearance added to each hazard's radius: 1.6 for pits, 0.6 for boulders, 0.5
                    // for thorns.
                    float rr = ReferenceEquals(list, _pits) ? 1.6f
                             : ReferenceEquals(list, _boulders) ? 0.6f : 0.5f;
                    Vector3 d = target - s.C; d.y = 0f;
                    float need = s.R + rr;
                    if (d.sqrMagnitude >= need * need) continue;
                    // The step is turned 90 degrees onto the tangent at the same speed, with the
                    // side chosen so it does not turn back against the current step. A step of
                    // (0,0,1) aimed straight at a spot gives away (0,0,-1) and side (1,0,0), a
                    // sidestep right. A target right at the centre uses right as the away
                    // direction.
                    Vector3 away = d.sqrMagnitude > 1e-4f ? d.normalized : Vector3.right;
                    Vector3 side = new Vector3(-away.z, 0f, away.x);
                    if (Vector3.Dot(side, step) < 0f) side = -side;
                    step = side * step.magnitude;
                    // Later spots are tested against the turned step, and each spot is visited
                    // once, so the loop always ends.
                    target = pos + step;
                }
            }
            return step;
        }

        /// <summary>
        /// The approach's hazards, ticked per frame: stepping onto a pit's opening
        /// drops the player into it, its rim warns of loose ground, a monster that
        /// walks over a pit falls in and dies, and a monster in a thorn bush tears
        /// itself, at most once every three seconds.
        /// </summary>
        private void HazardTick()
        {
            // Does nothing without a player or while a fall is under way.
            if (_playerT == null || _falling) return;
            Vector3 p = _playerT.position;
            int nearestPit = -1;
            for (int i = 0; i < _pits.Count; i++)
            {
                Vector3 d = p - _pits[i].C; d.y = 0f;
                float dist = d.magnitude;
                // Inside a pit's radius the fall starts and the tick ends at once, monster checks
                // included.
                if (dist < _pits[i].R) { StartCoroutine(PitFall(_pits[i])); return; }
                // The rim runs from R to R + PIT_RIM; if rims overlap, the last pit in the list
                // wins.
                if (dist < _pits[i].R + PIT_RIM) nearestPit = i;
            }
            // Warns only on moving onto a different rim. Stepping off resets _rimPit to -1, so
            // coming back to the same rim warns again.
            if (nearestPit >= 0 && nearestPit != _rimPit)
            {
                PlayAt(p + Vector3.down * 0.5f, Resources.Load<AudioClip>("Audio/SFX/Cave/Loose_Ground") ?? GravelClip(), 0.9f);
                PathwayToMiririx.Accessibility.Speech.SayUrgent("Loose ground.");
            }
            _rimPit = nearestPit;
            // The safe spot follows the player only off every rim, on the approach and not below y
            // -0.5.
            if (nearestPit < 0 && p.z < 0f && p.y > -0.5f) _lastSafe = p;
            foreach (Monster m in AllMonsters())
            {
                if (m == null || m.IsDead) continue;
                Vector3 q = m.transform.position;
                if (q.z > 0f) continue; // inside the cave: no hazards there
                foreach (Spot s in _pits)
                {
                    Vector3 d = q - s.C; d.y = 0f;
                    // A monster falls only within 0.8 R, deeper in than the player's threshold of
                    // R.
                    if (d.magnitude < s.R * 0.8f)
                    {
                        PlayAt(s.C + Vector3.down, Resources.Load<AudioClip>("Audio/SFX/Cave/Pit_Fall") ?? FallClip(), 1f);
                        UnityEngine.Debug.Log("[CAVE] a monster falls into a pit");
                        m.KillOutright("A monster plunges into a pit.");
                        break;
                    }
                }
                if (m.IsDead) continue;
                foreach (Spot s in _thorns)
                {
                    Vector3 d = q - s.C; d.y = 0f;
                    if (d.magnitude >= s.R + 0.3f) continue;
                    // At most one bush per monster per tick: the loop stops at the first bush in
                    // reach, whether or not its three-second cooldown lets it hurt.
                    if (_monsterThornAt.TryGetValue(m, out float nextAt) && Time.time < nextAt) break;
                    _monsterThornAt[m] = Time.time + 3f;
                    PlayAt(q + Vector3.up, Resources.Load<AudioClip>("Audio/SFX/Cave/Thorn_Scratch") ?? ThornClip(), 0.9f);
                    PathwayToMiririx.Accessibility.Speech.Say("The monster tears itself on the thorns.");
                    m.ApplyDamage(1);
                    break;
                }
            }
        }

        /// <summary>
        /// Locks input and speaks, waits 2.5 s, then sets the player down outside the pit on the
        /// side facing _lastSafe. The distance from the centre is R + PIT_RIM + 0.8: 3.3 m for a
        /// pit of radius 1.5, past the 2.5 m rim, so no rim warning follows.
        /// </summary>
        private IEnumerator PitFall(Spot pit)
        {
            _falling = true;
            PlayerController.InputLocked = true;
            PlayAt(pit.C + Vector3.down * 2f, Resources.Load<AudioClip>("Audio/SFX/Cave/Pit_Fall") ?? FallClip(), 1f);
            PathwayToMiririx.Accessibility.Speech.SayUrgent("You fall into a pit.");
            UnityEngine.Debug.Log("[CAVE] the player falls into a pit");
            yield return new WaitForSeconds(2.5f);
            var cc = _playerT.GetComponent<CharacterController>();
            if (cc != null) cc.enabled = false;
            Vector3 rim = _lastSafe - pit.C; rim.y = 0f;
            // If the safe spot lies within 10 cm of the pit's centre on the floor, the player is
            // put out towards -z, the approach's back.
            if (rim.sqrMagnitude < 0.01f) rim = Vector3.back;
            _playerT.position = new Vector3(pit.C.x, PlayerStart.y, pit.C.z)
                              + rim.normalized * (pit.R + PIT_RIM + 0.8f);
            if (cc != null) cc.enabled = true;
            PlayerController.InputLocked = false;
            _falling = false;
            // Cleared so the next rim the player steps onto warns afresh.
            _rimPit = -1;
            PlayerStats.OnHazard("You climb out of the pit, battered.",
                "You fall into a deep pit and climb out, battered.", 10, 0);
        }

        /// <summary>
        /// Mouth guards first, then guardians; the dragons are not included.
        /// </summary>
        private IEnumerable<Monster> AllMonsters()
        {
            foreach (var m in _mouthGuards) yield return m;
            foreach (var m in _guardians) yield return m;
        }

        /// <summary>
        /// A one-shot spatial sound on its own unparented object, destroyed 0.3 s after the clip
        /// ends. A null clip plays nothing.
        /// </summary>
        private void PlayAt(Vector3 at, AudioClip clip, float volume)
        {
            if (clip == null) return;
            var go = new GameObject(clip.name);
            go.transform.position = at;
            var s = go.AddComponent<AudioSource>();
            s.clip = clip;
            s.spatialBlend = 1f;
            s.rolloffMode = AudioRolloffMode.Logarithmic;
            s.minDistance = 2f;
            s.maxDistance = 30f;
            s.dopplerLevel = 0f;
            s.playOnAwake = false;
            s.spatialize = true;
            s.spatializePostEffects = false;
            var band = go.AddComponent<BoundAudioSource>(); band.Bus = "SFX"; band.SetBaseline(volume);
            SpatialSource.Ensure(s);
            s.Play();
            Destroy(go, clip.length + 0.3f);
        }

        // --- light, sound, life -----------------------------------------------

        private void ApplyLighting()
        {
            // Dim flat ambient light and dense squared-exponential fog.
            RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Flat;
            RenderSettings.ambientLight = new Color(0.05f, 0.055f, 0.06f);
            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.ExponentialSquared;
            RenderSettings.fogColor = new Color(0.020f, 0.020f, 0.025f);
            RenderSettings.fogDensity = 0.040f;
            // Every directional light already in the scene is dimmed and cooled.
            foreach (var dl in UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
            {
                if (dl.type == LightType.Directional)
                {
                    dl.intensity = 0.12f;
                    dl.color = new Color(0.75f, 0.78f, 0.82f);
                }
            }
            // The approach and the mouth.
            PointLight(new Vector3(-20f, 8f, -24f), new Color(0.8f, 0.82f, 0.85f), 1.2f, 30f);
            // Two lights over the approach, and a small one at the mouth.
            PointLight(new Vector3(20f, 8f, -24f), new Color(0.8f, 0.82f, 0.85f), 1.2f, 30f);
            PointLight(new Vector3(_mouthX, 4f, -2f), new Color(0.8f, 0.82f, 0.85f), 0.8f, 10f);
            // The mouth hall.
            foreach (float z in new[] { 12f, 30f, 48f })
            {
                // Three pairs along the hall's walls, the right-hand light of each pair 6 m deeper
                // than the left.
                PointLight(new Vector3(-28f, 3f, z), new Color(0.35f, 0.65f, 0.6f), 0.8f, 10f);
                PointLight(new Vector3(28f, 3f, z + 6f), new Color(0.35f, 0.65f, 0.6f), 0.8f, 10f);
            }
            // The dragons' dens.
            PointLight(new Vector3(-9f, 2f, 95f), new Color(0.85f, 0.30f, 0.12f), 0.7f, 12f);
            // One light over each dragon's den, at the dens' x and z in SpawnDragons.
            PointLight(new Vector3(9f, 2f, 124f), new Color(0.85f, 0.30f, 0.12f), 0.7f, 12f);
        }

        private void PointLight(Vector3 pos, Color col, float intensity, float range)
        {
            var go = new GameObject("CaveLight");
            go.transform.SetParent(transform);
            go.transform.position = pos;
            var l = go.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = col;
            l.intensity = intensity;
            l.range = range;
        }

        private void SpawnGuardians()
        {
            // Two guardians in the lair; while either lives the dragons are guarded.
            foreach (Vector3 post in new[] { new Vector3(-20f, 0f, 90f), new Vector3(20f, 0f, 122f) })
            {
                // Each guardian spawns at a lair side and uses that point as its den. Both share
                // LairCentre as guard post with range 34, which spans the lair from 73 to 141 in
                // z. Each is worth 600 points either way.
                var m = SpawnMonster("DragonGuardian_Monster", post, LairCentre, 34f, post, 600, 600);
                m.MayEngage = GuardianMayEngage;
                _guardians.Add(m);
            }
        }

        private bool GuardianMayEngage(Monster who)
        {
            // Only one guardian engages at a time: any other engaged, living, non-retreating
            // guardian blocks the asker.
            foreach (var o in _guardians)
                if (o != null && o != who && !o.IsDead && !o.Retreating && o.Engaged) return false;
            return true;
        }

        private void SpawnInstruments()
        {
            // The score goes in one nook picked at random.
            int n = UnityEngine.Random.Range(0, Nooks.Length);
            // The score's nook index goes on so that nook gets no tool.
            SpawnScore(Nooks[n]);
            SpawnSpiritTools(n);
        }

        // The visit's shuffle seed: drawn on a fresh visit and kept on a checkpoint
        // retry, so the tools not yet taken are put back where they were.
        private static int _toolSeed;

        private void SpawnSpiritTools(int scoreNook)
        {
            // A fresh visit clears the taken caches and draws a new seed of at least 1. The field
            // is static, so it survives the scene reload and a retry reuses it.
            if (!CaveCheckpoint.Active) { SpiritTools.TakenInCave.Clear(); _toolSeed = UnityEngine.Random.Range(1, int.MaxValue); }
            // Every nook but the score's, then the lair's wall spots.
            var caveSpots = new List<Vector3>();
            // Nine nooks plus nine lair wall spots give eighteen spots, as many as ToolFinds has
            // entries.
            for (int i = 0; i < Nooks.Length; i++)
                if (i != scoreNook) caveSpots.Add(Nooks[i]);
            caveSpots.AddRange(LairWallSpots);
            var kinds = new List<string>(ToolFinds);
            var order = new System.Random(_toolSeed);
            // Fisher-Yates shuffle: each position from the last down swaps with one drawn from 0
            // to i, and the same seed always gives the same order.
            for (int i = kinds.Count - 1; i > 0; i--)
            {
                int j = order.Next(i + 1);
                (kinds[i], kinds[j]) = (kinds[j], kinds[i]);
            }
            AudioClip call = Resources.Load<AudioClip>("Audio/SFX/Cave/SpiritTool_Locater") ?? ToolChime();
            int spawned = 0;
            // The cache number is the spot's index. Caches listed in TakenInCave are skipped, so
            // tools already taken are not placed again on a retry.
            for (int cache = 0; cache < kinds.Count && cache < caveSpots.Count; cache++)
            {
                if (SpiritTools.TakenInCave.Contains(cache)) continue;
                SpawnTool(kinds[cache], cache, caveSpots[cache], call);
                spawned++;
            }
            Debug.Log($"[CAVE] spirit tools: {spawned} finds placed");
        }

        /// <summary>
        /// A tool pickup is a 1 m trigger sphere with its kind and cache number, plus a calling
        /// sound reaching 18 m. The sound takes turns through SparseRepeat and is registered with
        /// ItemSoundTurns at that distance.
        /// </summary>
        private void SpawnTool(string kind, int cache, Vector3 pos, AudioClip call)
        {
            var go = new GameObject("SpiritTool_" + kind);
            go.transform.SetParent(transform, false);
            go.transform.position = pos;
            ItemLooks.MakeSpiritTool(kind, go.transform);
            var col = go.AddComponent<SphereCollider>();
            col.isTrigger = true;
            col.radius = 1.0f;
            var pickup = go.AddComponent<SpiritToolPickup>();
            pickup.Kind = kind;
            pickup.Cache = cache;
            var source = go.AddComponent<AudioSource>();
            source.clip = call;
            source.spatialBlend = 1f;
            source.rolloffMode = AudioRolloffMode.Logarithmic;
            source.minDistance = 2.5f;
            source.maxDistance = 18f;
            source.playOnAwake = false;
            var band = go.AddComponent<BoundAudioSource>(); band.Bus = "SFX"; band.SetBaseline(0.40f);
            SpatialSource.Ensure(source);
            go.AddComponent<SparseRepeat>().TakesTurns = true;
            ItemSoundTurns.Register(go.transform, source.maxDistance);
            AttentionFocus.AddCallingItem(go.transform, null);
        }

        // A double chime: a struck tine, and a second one just under half a second later.
        private static AudioClip ToolChime()
        {
            // A 1.8 s clip built sample by sample through Clip.
            return Clip("SpiritTool_Chime_Synth", 1.8f, t =>
            {
                // A 330 Hz tone with a weaker 831 Hz partial.
                float hit = Mathf.Sin(2f * Mathf.PI * 330f * t) + 0.4f * Mathf.Sin(2f * Mathf.PI * 831f * t);
                // The attack reaches full level in 1/40 s, 25 ms, then decays: at 0.5 s the first
                // tine is down to about 0.30.
                float head = Mathf.Exp(-2.4f * t) * Mathf.Min(1f, t * 40f);
                // The second tine enters at 0.45 s with the same shape at 0.8 of the level.
                float t2 = t - 0.45f;   // the second tine
                float tail = t2 > 0f ? Mathf.Exp(-2.4f * t2) * Mathf.Min(1f, t2 * 40f) : 0f;
                return hit * (head + 0.8f * tail) * 0.18f;
            });
        }

        // The music score in its nook, calling with a rustle of pages.
        private void SpawnScore(Vector3 pos)
        {
            // Built like a tool pickup but with InstrumentPickup, a scaled score model and a
            // page-rustle call.
            var go = new GameObject("Instrument_Score");
            go.transform.SetParent(transform, false);
            go.transform.position = pos;
            ItemLooks.MakeScore(go.transform, new Vector3(0f, 0.05f, 0f), 1.2f);
            var col = go.AddComponent<SphereCollider>();
            col.isTrigger = true;
            col.radius = 1.0f;
            go.AddComponent<InstrumentPickup>();
            var s = go.AddComponent<AudioSource>();
            s.clip = Resources.Load<AudioClip>("Audio/SFX/Cave/Score_Locater") ?? PageRustle();
            s.spatialBlend = 1f;
            s.rolloffMode = AudioRolloffMode.Logarithmic;
            s.minDistance = 2.5f;
            s.maxDistance = 18f;
            s.playOnAwake = false;
            var band = go.AddComponent<BoundAudioSource>(); band.Bus = "SFX"; band.SetBaseline(0.45f);
            SpatialSource.Ensure(s);
            go.AddComponent<SparseRepeat>().TakesTurns = true;
            ItemSoundTurns.Register(go.transform, s.maxDistance);
            AttentionFocus.AddCallingItem(go.transform, null);
        }

        /// <summary>
        /// Stays null on a retry, and is set back to null when destroyed.
        /// </summary>
        private GameObject _mouthBarrier;
        private void SpawnDragons()
        {
            // Two dens in the lair, each dragon facing back towards the mouth.
            Vector3[] dens = { new Vector3(-9f, 0f, 95f), new Vector3(9f, 0f, 124f) };
            // The loop index is the dragon's slot in CaveCheckpoint. A dead dragon becomes a null
            // placeholder so the slots still line up when OnThreeWrong saves _dragons again.
            for (int i = 0; i < dens.Length; i++)
            {
                Vector3 den = dens[i];
                if (CaveCheckpoint.Active && CaveCheckpoint.DragonDead(i)) { _dragons.Add(null); continue; }
                var go = new GameObject("Dragon");
                go.transform.SetParent(transform);
                go.transform.position = den;
                // Faces -z, back towards the mouth.
                go.transform.rotation = Quaternion.LookRotation(-Vector3.forward);
                var d = go.AddComponent<Dragon>();
                d.HasGuardPost = true;
                d.GuardPost = den;
                // Each dragon snores at its own pitch.
                d.SnoreTone = i == 0 ? 1.00f : 0.84f;
                _dragons.Add(d);
                // On a checkpoint retry a dragon that was asleep stays asleep.
                if (CaveCheckpoint.Active && CaveCheckpoint.DragonAsleep(i)) StartCoroutine(SleepAfterStart(d));
            }
        }

        private IEnumerator SleepAfterStart(Dragon d)
        {
            // One frame's wait, so LullToSleep runs after the dragon's Start.
            yield return null; // after the dragon's own Start()
            if (d != null) d.LullToSleep(false);
        }

        private void InsectHum()
        {
            var takes = Resources.LoadAll<AudioClip>("Audio/Ambiance/CaveInsects");
            Debug.Log($"[CAVE] insect hum: {takes.Length} takes at {InsectSpots.Length} spots");
            if (takes.Length == 0) return;
            for (int i = 0; i < InsectSpots.Length; i++)
            {
                var child = new GameObject($"CaveInsects_{i + 1}");
                child.transform.SetParent(transform, false);
                child.transform.position = new Vector3(InsectSpots[i].x, 0.4f, InsectSpots[i].y);
                var asrc = child.AddComponent<AudioSource>();
                // Takes are reused in turn: three takes over nine spots give 0, 1, 2, 0, 1, 2 and
                // so on.
                asrc.clip = takes[i % takes.Length];
                asrc.loop = true;
                asrc.spatialBlend = 1f;
                asrc.rolloffMode = AudioRolloffMode.Logarithmic;
                asrc.minDistance = 2f;
                asrc.maxDistance = 16f;
                asrc.playOnAwake = false;
                var band = child.AddComponent<BoundAudioSource>(); band.Bus = "Environment"; band.SetBaseline(0.14f);
                SpatialSource.Ensure(asrc);
                // Each spot starts 0 to 3 s late, so they do not all start together.
                asrc.PlayDelayed(UnityEngine.Random.Range(0f, 3f));
            }
        }

        // Stalactites hanging from the roof along the cave, and columns, pairs and
        // stalagmites standing along the walls, clear of the nooks, the dens and
        // the hazards.
        private void DressFormations()
        {
            // Model height from Models.Size, or 1 when unknown, so that targetH / h scales a model
            // to the target height.
            float Height(string id)
            {
                Vector3 s = Models.Size("Cave/" + id);
                return s.y > 0f ? s.y : 1f;
            }
            // Fixed seed; Stand returns before drawing when a spot is not free, so the draws that
            // follow still depend on where the hazards fell.
            var rng = new System.Random(3110);
            Transform root = new GameObject("Formations").transform;
            root.SetParent(transform, false);
            var taken = new List<Vector3>();
            int stood = 0;

            float R(float a, float b) => a + (float)rng.NextDouble() * (b - a);

            // Free needs 3.5 m on the floor from every reserved or stood point, and R + 2 from
            // every hazard.
            bool Free(Vector3 p)
            {
                foreach (Vector3 t in taken)
                {
                    Vector3 d = p - t; d.y = 0f;
                    if (d.magnitude < 3.5f) return false;
                }
                List<Spot>[] all = { _pits, _boulders, _thorns };
                foreach (var list in all)
                foreach (var s in list)
                {
                    Vector3 d = p - s.C; d.y = 0f;
                    if (d.magnitude < s.R + 2f) return false;
                }
                return true;
            }

            // Records a point only when it was free and the spawn succeeded.
            void Stand(string model, float h, float targetH, Vector3 at)
            {
                if (!Free(at)) return;
                if (Models.Spawn("Cave/" + model, root, at, R(0f, 360f), Vector3.one * (targetH / h), FormationTint) == null) return;
                taken.Add(at);
                stood++;
            }

            // A spot just inside a side wall of the mouth hall or the lair.
            Vector3 WallSpot(float inset)
            {
                // Two bits choose the spot: an even pick is the left side, and a pick of 2 or 3 is
                // the lair. Pick 3 gives x 22 - inset and z 78 to 137; pick 0 gives x -(36 -
                // inset) and z 6 to 56.
                int pick = rng.Next(4);
                float sign = (pick & 1) == 0 ? -1f : 1f;
                if (pick >= 2) return new Vector3(sign * (LAIR_HALF - inset), 0f, R(78f, 137f));
                return new Vector3(sign * (HALL_HALF - inset), 0f, R(6f, 56f));
            }

            // The nooks, the lair wall spots and both dens are reserved first, so no formation
            // stands on a pickup or a dragon.
            foreach (Vector3 n in Nooks) taken.Add(n);
            foreach (Vector3 n in LairWallSpots) taken.Add(n);
            taken.Add(new Vector3(-9f, 0f, 95f));  // a dragon's den
            taken.Add(new Vector3(9f, 0f, 124f));  // a dragon's den
            int hung = 0;
            stood = 0;
            // Heights are read once and used to scale every model of that kind.
            float sh = Height("Stalagmite"), sc = Height("Stalagmite_Cluster"), sp = Height("Stalactite_Pair");
            float scc = Height("Cave_Column");
            // Stalactites: the stalagmite model turned upside down under the roof,
            // stretch by stretch along the cave.
            foreach ((float from, float to, float half, int count) in new[]
            {
                (4f, 58f, 34.5f, 34), (61f, 74f, 4.2f, 4), (77f, 138f, 20.5f, 30), (142f, WIDE_END - 2f, 5.2f, 8),
            })
            {
                // The stretches cover the hall, the passage, the lair and the tunnel, each with a
                // half width just inside its walls.
                for (int i = 0; i < count; i++)
                {
                    float r = R(1.0f, 2.8f);
                    Vector3 at = new Vector3(R(-half, half), H, R(from, to));
                    // Scaled to a length of 1 to 2.8 m and placed at the roof's height, then
                    // turned 180 degrees about x to hang down.
                    var solid = Models.Spawn("Cave/Stalagmite", root, at, 0.0f,
                        Vector3.one * (r / sh), FormationTint);
                    // A failed spawn ends only the current stretch.
                    if (solid == null) break;
                    solid.transform.localRotation = Quaternion.Euler(180f, R(0f, 360f), 0f);
                    hung++;
                }
            }
            // Columns are scaled to H, floor to roof.
            for (int i = 0; i < 6; ++i)
            {
                Stand("Cave_Column", scc, H, WallSpot(2.2f));
            }
            for (int i = 0; i < 6; ++i)
            {
                Stand("Stalactite_Pair", sp, H, WallSpot(2.2f));
            }
            // Stalagmites of 1.2 to 2.6 m, and clusters of 0.5 to 1.2 m, at varying insets from
            // the walls.
            for (int i = 0; i < 16; ++i)
            {
                Stand("Stalagmite", sh, R(1.2f, 2.6f), WallSpot(R(1.2f, 2.4f)));
            }
            for (int i = 0; i < 14; ++i)
            {
                Stand("Stalagmite_Cluster", sc, R(0.5f, 1.2f), WallSpot(R(0.9f, 1.8f)));
            }
            // Small clusters along the tunnel's walls.
            for (int l = 0; l < 6; l++)
            {
                // Alternating sides at x ±5.4, inside the tunnel's walls, whose inner faces are at
                // ±6, between z 143 and 177.
                float x = l % 2 == 0 ? -1f : 1f;
                Stand("Stalagmite_Cluster", sc, R(0.4f, 0.8f), new Vector3(x * 5.4f, 0f, R(143f, 177f)));
            }
            UnityEngine.Debug.Log($"[CAVE] formations: {hung} stalactites from the roof, {stood} on the floor");
        }

        private void BackgroundBeds()
        {
            // Each bed kind is placed only if its clip loads.
            var drips = Resources.Load<AudioClip>("Audio/Ambiance/CaveBackground/Cave_Magic_Drips");
            var witches = Resources.Load<AudioClip>("Audio/Ambiance/CaveBackground/Cave_Witches_Ambience");
            Debug.Log($"[CAVE] background beds: drips {(drips != null ? "on" : "missing")}, witches' cave {(witches != null ? "on" : "missing")}, {BedSpots.Length} spots");
            for (int i = 0; i < BedSpots.Length; i++)
            {
                if (drips != null)
                    Bed($"CaveBed_Drips_{i + 1}", drips, new Vector3(BedSpots[i].x - BED_OFFSET, 2.5f, BedSpots[i].y));
                if (witches != null)
                    Bed($"CaveBed_Witches_{i + 1}", witches, new Vector3(BedSpots[i].x + BED_OFFSET, 2.5f, BedSpots[i].y));
            }
        }

        private void OverallBed()
        {
            var clip = Resources.Load<AudioClip>("Audio/Ambiance/CaveBackground/Cave_Wizards_Ambience");
            // Prefers OpenAlOutput.Ears, else the first AudioListener; without a clip or a
            // listener there is no overall bed.
            var listener = OpenAlOutput.Ears != null ? OpenAlOutput.Ears : FindFirstObjectByType<AudioListener>()?.transform;
            Debug.Log("[CAVE] overall bed: " + (clip != null ? "on" : "missing") + (listener == null ? ", no listener" : ""));
            if (clip == null || listener == null) return;
            var root = new GameObject("CaveOverallBed");
            root.transform.SetParent(transform, false);
            // The root follows the listener's position only, so the two loops circle the listener
            // wherever it goes.
            root.AddComponent<FollowPositionOnly>().Target = listener;
            for (int i = 0; i < 2; i++)
            {
                var loop = new GameObject($"CaveOverall_{i + 1}");
                loop.transform.SetParent(root.transform, false);
                var f = loop.AddComponent<FloatAround>();
                // The two loops start 180 degrees apart, at 30 and 210, and circle in opposite
                // directions 5 to 9 m out.
                f.StartAngle = i * 180f + 30f;
                f.Direction = i == 0 ? 1f : -1f;
                f.MinRadius = 5f; f.MaxRadius = 9f;
                f.MinHeight = 0.5f; f.MaxHeight = 4f;
                f.MinSpeed = 1.5f; f.MaxSpeed = 4f;
                f.MinTurnGap = 60f; f.MaxTurnGap = 140f;
                var asrc = loop.AddComponent<AudioSource>();
                asrc.clip = clip;
                asrc.loop = true;
                asrc.spatialBlend = 1f;
                asrc.rolloffMode = AudioRolloffMode.Logarithmic;
                asrc.minDistance = 6f;
                asrc.maxDistance = 40f;
                asrc.playOnAwake = false;
                asrc.dopplerLevel = 0f;
                var band = loop.AddComponent<BoundAudioSource>(); band.Bus = "Environment"; band.SetBaseline(OVERALL_VOLUME);
                SpatialSource.Ensure(asrc);
                // The gate is given the band, the volume and a way to read the player's transform.
                var gate = loop.AddComponent<InsideCaveOnly>();
                gate.Init(band, OVERALL_VOLUME, () => _playerT);
                // Offsets of 0.2 and 0.7 of the clip: a 60 s clip starts its loops at 12 s and 42
                // s.
                asrc.time = (clip.length * (0.2f + 0.5f * i)) % clip.length;
                asrc.Play();
            }
        }

        // One looping background bed at a fixed spot.
        private void Bed(string name, AudioClip clip, Vector3 at)
        {
            // One looping bed, like the mouth draught but reaching 24 m at BED_VOLUME.
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            go.transform.position = at;
            var a = go.AddComponent<AudioSource>();
            a.clip = clip;
            a.loop = true;
            a.spatialBlend = 1f;
            a.rolloffMode = AudioRolloffMode.Logarithmic;
            a.minDistance = 3f;
            a.maxDistance = 24f;
            a.playOnAwake = false;
            a.dopplerLevel = 0f;
            var band = go.AddComponent<BoundAudioSource>(); band.Bus = "Environment"; band.SetBaseline(BED_VOLUME);
            SpatialSource.Ensure(a);
            // A random start in the loop, so the beds at different spots do not run in step.
            a.time = UnityEngine.Random.Range(0f, clip.length);
            a.Play();
        }

        // Bats calling and fluttering under the roof near the player, once inside.
        private IEnumerator BatsOnTheRoof()
        {
            AudioClip[] calls = Resources.LoadAll<AudioClip>("Audio/SFX/Nuisances");
            AudioClip[] wings = Resources.LoadAll<AudioClip>("Audio/Ambiance/CaveBats");
            Debug.Log($"[CAVE] bats on the roof: {calls.Length} calls, {wings.Length} flutters");
            // Gives up only when neither folder has clips; with one empty, the other is used every
            // time.
            if (calls.Length == 0 && wings.Length == 0) yield break;
            while (true)
            {
                yield return new WaitForSeconds(UnityEngine.Random.Range(2.5f, 7f));
                // Bats sound only once the player is at or past the cliff, z 0 or more.
                if (_playerT == null || _playerT.position.z < 0f) continue;
                // With both sets present, a flutter is chosen 35% of the time; with no calls it is
                // always a flutter.
                bool flutter = calls.Length == 0 || (wings.Length != 0 && UnityEngine.Random.value < 0.35f);
                AudioClip clip = flutter
                    ? wings[UnityEngine.Random.Range(0, wings.Length)]
                    : calls[UnityEngine.Random.Range(0, calls.Length)];
                // Within 18 m of the player's depth, clamped to 4 to 178: a player at z 170
                // drawing +15 gets 178, where the half width is 5.
                float z = Mathf.Clamp(_playerT.position.z + UnityEngine.Random.Range(-18f, 18f), 4f, WIDE_END - 2f);
                float half = CaveHalfWidth(z);
                var go = new GameObject(flutter ? "BatWings" : "BatCall");
                go.transform.position = new Vector3(UnityEngine.Random.Range(-half, half), UnityEngine.Random.Range(5.5f, 6.8f), z);
                var s = go.AddComponent<AudioSource>();
                s.clip = clip;
                s.pitch = UnityEngine.Random.Range(0.9f, 1.1f);
                s.spatialBlend = 1f;
                s.rolloffMode = AudioRolloffMode.Logarithmic;
                s.minDistance = 2f;
                s.maxDistance = 28f;
                s.playOnAwake = false;
                var band = go.AddComponent<BoundAudioSource>(); band.Bus = "Environment"; band.SetBaseline(flutter ? 0.32f : 0.16f);
                SpatialSource.Ensure(s);
                s.Play();
                Debug.Log($"[CAVE] {go.name} {clip.name} on the roof at {go.transform.position}");
                // Playback lasts the clip length divided by the pitch, so a pitch of 0.9 plays
                // longer; the object goes 0.3 s after that.
                Destroy(go, clip.length / s.pitch + 0.3f);
            }
        }

        // --- trouble ----------------------------------------------------------

        private IEnumerator Drips()
        {
            // Water dripping from the roof somewhere near the player, once inside.
            var clip = Resources.Load<AudioClip>("Audio/SFX/Cave/Drip") ?? DripClip();
            // Like the bats: every 1.2 to 3.5 s once the player is inside, within 15 m of the
            // player's depth and between 4 m and 0.5 m below the roof.
            while (true)
            {
                yield return new WaitForSeconds(UnityEngine.Random.Range(1.2f, 3.5f));
                if (_playerT == null || _playerT.position.z < 0f) continue;
                float z = Mathf.Clamp(_playerT.position.z + UnityEngine.Random.Range(-15f, 15f), 4f, WIDE_END - 2f);
                float half = CaveHalfWidth(z);
                var pos = new Vector3(UnityEngine.Random.Range(-half, half), UnityEngine.Random.Range(4f, H - 0.5f), z);
                var go = new GameObject("Drip") { transform = { position = pos } };
                var s = go.AddComponent<AudioSource>();
                s.clip = clip;
                s.pitch = UnityEngine.Random.Range(0.85f, 1.2f);
                s.spatialBlend = 1f;
                s.rolloffMode = AudioRolloffMode.Logarithmic;
                s.minDistance = 2f;
                s.maxDistance = 25f;
                s.playOnAwake = false;
                var band = go.AddComponent<BoundAudioSource>(); band.Bus = "Environment"; band.SetBaseline(0.35f);
                SpatialSource.Ensure(s);
                s.Play();
                Destroy(go, clip.length / s.pitch + 0.3f);
            }
        }

        // --- synthesized fallback sounds --------------------------------------

        // A mono 44.1 kHz clip sampled from a function of time.
        private static AudioClip Clip(string name, float dur, Func<float, float> f)
        {
            // Sample count is rounded up: 0.25 s gives 11025 samples.
            int n = Mathf.CeilToInt(dur * 44100f);
            var data = new float[n];
            // Samples are generated in order, which the stateful filters in the callers' functions
            // rely on.
            for (int i = 0; i < n; i++) data[i] = f(i / 44100f);
            var clip = AudioClip.Create(name, n, 1, 44100, false);
            clip.SetData(data, 0);
            return clip;
        }

        private static AudioClip DripClip()
        {
            // The frequency falls from 1800 towards 900 Hz across the clip's 0.25 s under a fast
            // exponential decay.
            return Clip("Drip_Synth", 0.25f, t => Mathf.Sin(2f * Mathf.PI * Mathf.Lerp(1800f, 900f, t / 0.25f) * t)
                                                * Mathf.Exp(-28f * t) * 0.6f);
        }

        // High-passed noise under three overlapping swells: a rustle of pages.
        private static AudioClip PageRustle()
        {
            // A fixed seed, so every call gives the same rustle.
            var rng = new System.Random(1202);
            float prev = 0f, hp = 0f;
            float[] at = { 0.05f, 0.42f, 0.95f }, len = { 0.22f, 0.3f, 0.18f };
            return Clip("Score_Pages_Synth", 1.4f, t =>
            {
                float n = (float)(rng.NextDouble() * 2 - 1);
                // A one-pole high-pass: the difference between successive noise samples, leaky by
                // 0.85.
                hp = 0.85f * (hp + n - prev);   // high-pass
                prev = n;
                float env = 0f;
                for (int p = 0; p < 3; p++)
                {
                    // Each swell is half a sine over its span: at t 0.2 the first is at u ≈ 0.68.
                    // Perlin noise varies each swell's strength between 0.6 and 1.
                    float u = (t - at[p]) / len[p];
                    if (u > 0f && u < 1f) env += Mathf.Sin(Mathf.PI * u) * (0.6f + 0.4f * Mathf.PerlinNoise(t * 90f, p * 3.1f));
                }
                return hp * env * 0.22f;
            });
        }

        // Low-passed noise swelling and subsiding: a draught.
        private static AudioClip DraughtClip()
        {
            // The low-pass state is captured by the lambda and runs across the samples.
            float lp = 0f;
            return Clip("Tunnel_Draught_Synth", 2.2f, t =>
            {
                // A one-pole low-pass with coefficient 0.05 over UnityEngine.Random noise, so each
                // call gives different noise. A half sine over 2.2 s starts and ends the clip at
                // zero, so it loops without a click.
                lp += 0.05f * (UnityEngine.Random.Range(-1f, 1f) - lp);
                return lp * 2.5f * Mathf.Sin(Mathf.PI * t / 2.2f);
            });
        }

        // Slow, low air rising out of a pit, with a faint ringing tone under it.
        private static AudioClip PitAirClip()
        {
            // Two low-pass stages in series give slower, deeper air than the draught.
            float lp = 0f, lp2 = 0f;
            return Clip("Pit_Air_Synth", 4f, t =>
            {
                lp += 0.02f * (UnityEngine.Random.Range(-1f, 1f) - lp);
                lp2 += 0.1f * (lp - lp2);
                float swell = 0.6f + 0.4f * Mathf.Sin(2f * Mathf.PI * t / 4f);
                float ring = Mathf.Sin(2f * Mathf.PI * 62f * t) * 0.08f;
                // A 62 Hz ring under the air, a swell over the 4 s loop, and 0.25 s fades at both
                // ends through the minimum of 1, 4t and 4(4 - t).
                return (lp2 * 6f + ring) * swell * Mathf.Min(1f, t * 4f, (4f - t) * 4f) * 0.8f;
            });
        }

        // Sparse grit over a faint hiss, fading out: loose ground.
        private static AudioClip GravelClip()
        {
            // About 8% of samples are full-range grit and the rest faint hiss, all under an
            // exponential fade over 0.7 s.
            return Clip("Loose_Ground_Synth", 0.7f, t =>
                (UnityEngine.Random.value < 0.08f ? UnityEngine.Random.Range(-1f, 1f) : UnityEngine.Random.Range(-0.15f, 0.15f)) * Mathf.Exp(-4f * t) * 0.8f);
        }

        // A rush of air, then a low thud.
        private static AudioClip FallClip()
        {
            // Noise rising over the first 1.5 s, then a 55 Hz thud that dies away quickly.
            float lp = 0f;
            return Clip("Pit_Fall_Synth", 2f, t =>
            {
                lp += 0.2f * (UnityEngine.Random.Range(-1f, 1f) - lp);
                // The rush's level grows in proportion to time and stops at 1.5 s, when the thud
                // begins.
                float rush = t < 1.5f ? lp * (t / 1.5f) * 0.6f : 0f;
                float thud = t >= 1.5f ? Mathf.Sin(2f * Mathf.PI * 55f * (t - 1.5f)) * Mathf.Exp(-8f * (t - 1.5f)) : 0f;
                return rush + thud * 0.9f;
            });
        }

        // High-passed noise with a fluttering envelope: a scratch.
        private static AudioClip ThornClip()
        {
            // High-passed noise like PageRustle's, but from UnityEngine.Random, so it differs per
            // call.
            float hp = 0f, last = 0f;
            return Clip("Thorn_Scratch_Synth", 0.5f, t =>
            {
                float n = UnityEngine.Random.Range(-1f, 1f);
                hp = 0.7f * (hp + n - last);
                last = n;
                // An 18 Hz flutter under a half-sine over the clip's 0.5 s.
                float prick = 0.5f + 0.5f * Mathf.Sin(2f * Mathf.PI * 18f * t);
                return hp * prick * Mathf.Sin(Mathf.PI * t / 0.5f) * 0.5f;
            });
        }

        /// <summary>
        /// SafetyNet runs before HazardTick, so a player outside the bounds is moved back before
        /// any hazard is checked.
        /// </summary>
        private void Update()
        {
            SafetyNet();
            HazardTick();
            CaveQuests();
            // The test kill runs once, at the time set by -killmouthguards.
            if (_testKillAt > 0f && Time.timeSinceLevelLoad >= _testKillAt)
            {
                _testKillAt = -1f;
                foreach (Monster m in _mouthGuards)
                    if (m != null && !m.IsDead) m.KillOutright(null);
            }
            // Runs once: _mouthBarrier is set to null here and is never built on a retry.
            if (_mouthBarrier != null && _mouthGuards.Count > 0 && AllDown(_mouthGuards))
            {
                Destroy(_mouthBarrier);
                _mouthBarrier = null;
                UnityEngine.Debug.Log("[CAVE] all eight guards are dead: the mouth is open");
                PathwayToMiririx.Accessibility.Speech.SayUrgent("The last of the cave's guardians falls. The way in is open.");
            }
            // Said once, at z 52, eight metres before the hall gives way to the passage.
            if (!_lairWarned && _playerT != null && _playerT.position.z > 52f)
            {
                _lairWarned = true;
                PathwayToMiririx.Accessibility.Speech.Say("Something huge breathes in the dark ahead.");
            }
            // True when every dragon slot is null, dead or asleep, which includes an empty list.
            bool asleepAll = true;
            foreach (Dragon d in _dragons)
            {
                if (d != null && !d.IsDead && !d.Asleep) { asleepAll = false; break; }
            }
            // Opens when every dragon is down; a dragon waking closes the way again.
            if (asleepAll && !_tunnelOpen) OpenTunnel();
            if (!asleepAll && _tunnelOpen) CloseTunnel();
        }

        private void OpenTunnel()
        {
            _tunnelOpen = true;
            if (_tunnelBarrier != null) _tunnelBarrier.SetActive(false);
            // The longer line only the first time the tunnel opens.
            PathwayToMiririx.Accessibility.Speech.SayUrgent(_tunnelEverOpened ? "The way on is open." : "A cold draught stirs. The way on is open.");
            _tunnelEverOpened = true;
            OpenTunnelCall();
            UnityEngine.Debug.Log("[CAVE] the tunnel is open");
        }

        private void CloseTunnel()
        {
            // A player already past the lair's end wall keeps the way open; _tunnelOpen stays
            // true, so no further closing is tried until it changes.
            if (_playerT != null && _playerT.position.z > LAIR_END) return; // already through: leave it open
            _tunnelOpen = false;
            if (_tunnelBarrier != null) _tunnelBarrier.SetActive(true);
            if (_tunnelCall != null) Destroy(_tunnelCall);
            UnityEngine.Debug.Log("[CAVE] the tunnel is barred again");
        }

        /// <summary>
        /// A null entry counts as down, and an empty list counts as all down.
        /// </summary>
        private static bool AllDown<T>(List<T> list) where T : ForestEnemyBase
        {
            foreach (var e in list) if (e != null && !e.IsDead) return false;
            return true;
        }

        // A homing beacon of draught sound beyond the opened barrier.
        private void OpenTunnelCall()
        {
            // At most one beacon exists; CloseTunnel destroys it.
            if (_tunnelCall != null) return;
            var go = new GameObject("TunnelDraught");
            go.transform.SetParent(transform);
            // On the tunnel's centreline, 8 m past the lair's end wall.
            go.transform.position = new Vector3(0f, 1.8f, LAIR_END + 8f);
            go.AddComponent<AudioSource>();
            var beacon = go.AddComponent<AudioHomingBeacon>();
            beacon.Clip = Resources.Load<AudioClip>("Audio/SFX/Cave/Tunnel_Draught") ?? DraughtClip();
            beacon.FacingConeDot = 0.2f;
            beacon.SourceMinDistance = 5f;
            beacon.SourceMaxDistance = 70f;
            beacon.MaxDistanceForLerp = 40f;
            beacon.MinInterval = 1.4f;
            beacon.MaxInterval = 3.0f;
            _tunnelCall = go;
        }

        // A player who slips out of the cave's bounds is put back at the last safe spot.
        private void SafetyNet()
        {
            // Skipped without a player or during a pit fall, which moves the player itself.
            if (_playerT == null || _falling) return;
            Vector3 p = _playerT.position;
            // Outside the level means below y -2, beyond x ±43, or more than a metre past either
            // end in z; a player at x 44 is put back at _lastSafe.
            bool gone = p.y < -2f || Mathf.Abs(p.x) > APPROACH_HALF + 1f || p.z < APPROACH_BACK - 1f || p.z > FAR_Z + 1f;
            if (!gone) return;
            var cc = _playerT.GetComponent<CharacterController>();
            if (cc != null) cc.enabled = false;
            _playerT.position = _lastSafe;
            if (cc != null) cc.enabled = true;
        }

        /// <summary>
        /// One random point per box, between 0.5 and 5 m up: three in the mouth hall, three in the
        /// lair and one in the tunnel.
        /// </summary>
        private static List<Vector3> UnseenMoanSpots()
        {
            var spots = new List<Vector3>();
            // Each call adds one point drawn within the box and height range.
            void Add(float x0, float x1, float z0, float z1) =>
                spots.Add(new Vector3(UnityEngine.Random.Range(x0, x1), UnityEngine.Random.Range(0.5f, H - 2f),
                                      UnityEngine.Random.Range(z0, z1)));
            // The mouth hall.
            Add(-32f, -8f, 6f, 54f);
            Add(-6f, 6f, 30f, 56f);
            Add(8f, 32f, 6f, 54f);
            // The lair.
            Add(-19f, -4f, 80f, 135f);
            Add(-4f, 4f, 80f, 135f);
            Add(4f, 19f, 80f, 135f);
            // The tunnel.
            Add(-4.5f, 4.5f, 148f, 175f);
            return spots;
        }

        /// <summary>
        /// Twelve floor points, four each in the mouth hall, the lair and the narrow way to the
        /// fork.
        /// </summary>
        private static List<Vector3> MuckSpots()
        {
            var spots = new List<Vector3>();
            for (int i = 0; i < 4; i++)
                spots.Add(new Vector3(UnityEngine.Random.Range(-33f, 33f), 0f, UnityEngine.Random.Range(6f, 56f)));
            for (int i = 0; i < 4; i++)
                spots.Add(new Vector3(UnityEngine.Random.Range(-19f, 19f), 0f, UnityEngine.Random.Range(79f, 136f)));
            // The narrow way to the fork.
            for (int i = 0; i < 4; i++)
                spots.Add(new Vector3(UnityEngine.Random.Range(-1.2f, 1.2f), 0f, UnityEngine.Random.Range(185f, 235f)));
            return spots;
        }
    }
}
