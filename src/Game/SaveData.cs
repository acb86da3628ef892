using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.Json;
using PathwayToMiririx.Accessibility;
using UnityEngine;

namespace PathwayToMiririx.Game
{
    /// <summary>
    /// One save: what the game carries across a save and a load.
    /// </summary>
    [Serializable]
    public sealed class SaveData
    {
        // Common to every scene
        public int score;
        public int health;
        public int gold;
        /// <summary>Each bag's own value, in the order the chests were opened,
        /// so the tally survives a save and a death rebuilds the same bags.</summary>
        public int[] goldBags;
        /// <summary>Pickings above the fixed bags, gathered field by field.</summary>
        public int looseGold;
        public int skill;
        public int energy;
        public string scene;
        /// <summary>
        /// Position and yaw are kept as separate floats, not a Vector3.
        /// </summary>
        public float posX, posY, posZ, yaw;

        // Weapon inventory: the active slot, and each weapon's label with
        // the uses it has left
        public int activeWeaponIdx;
        /// <summary>
        /// Parallel to weaponUsesLeft: entry i of each describes the same weapon, so both must stay
        /// the same length.
        /// </summary>
        public string[] weaponLabels;
        public int[] weaponUsesLeft;

        // Identity
        public bool isEsmler;
        /// <summary>The protagonist's own name. Null on a save that
        /// predates this field.</summary>
        public string protagonistName;

        // Walks: carried when a scene is saved mid-walk
        public float forestSecondsLeft;
        public float evilForestSecondsLeft;

        // Wand and shot counters
        public bool hasWand;
        public int wands;

        // Montana
        public int floatingEscaped;
        public bool floatingDone;

        // Forest
        public string[] weaponsTaken;
        public bool hasNet;
        public bool hasBigBottle;
        public bool goreMarked;
        public bool stench;
        public string battle;
        /// <summary>
        /// The spirit-catching tools taken so far. Null on a save that
        /// predates this field.
        /// </summary>
        public string[] spiritTools;

        // Miririx's castle
        public string[] castleTaken;
        public bool castleUpstairs;
        public string[] castleRooms;
        public int stairFalls;
        public bool lampSmashed;

        // The super wand
        public string[] spiritsBeaten;
        public bool hasSuperWand;

        public string timestamp;
    }

    /// <summary>
    /// Forest quest: every bat, monkey, ape and porcupine must die. With 3 porcupines, Total is 8 +
    /// 8 + 4 + 3 = 23, and the last kill pays BONUS.
    /// </summary>
    public sealed class SmallCreatures : MonoBehaviour
    {
        public const int BATS = 8, MONKEYS = 8, APES = 4, BONUS = 6000, PORCUPINE_POINTS = 250;
        public const int BAT_POINTS = 150, MONKEY_POINTS = 150, APE_POINTS = 400;
        private int _porcupines;
        private int Total => BATS + MONKEYS + APES + _porcupines;
        private const string QUEST = "the small creatures";
        private static SmallCreatures _instance;

        /// <summary>
        /// How many of each kind are still to come down. A launch takes one, and an escape gives it
        /// back, so an escaped creature returns later.
        /// </summary>
        private int _kills, _monkeysUp = MONKEYS, _apesUp = APES;
        private float _circleR = 53f;
        private bool _done, _announced;
        private float _monkeyReadyAt, _apeReadyAt;
        private string _testKind;
        private Transform _player;
        private readonly System.Collections.Generic.List<GroundPrimate> _out =
            new System.Collections.Generic.List<GroundPrimate>();
        /// <summary>
        /// 0 when no quest is running in the scene.
        /// </summary>
        public static int Kills => _instance != null ? _instance._kills : 0;

        public void Begin(float circleR, int porcupines)
        {
            // One per scene
            _instance = this;
            _porcupines = porcupines;
            _circleR = circleR;
            // The first monkey can come 20–60 s in, the first ape 60–150 s in.
            _monkeyReadyAt = Time.time + UnityEngine.Random.Range(20f, 60f);
            _apeReadyAt = Time.time + UnityEngine.Random.Range(60f, 150f);
            // Test switch "-primates monkey" or "-primates ape": only that kind comes, 2 s in, and
            // the other waits 1e9 s.
            string[] a = System.Environment.GetCommandLineArgs();
            int i = System.Array.IndexOf(a, "-primates");
            if (i >= 0 && i + 1 < a.Length) _testKind = a[i + 1];
            if (_testKind == "monkey") { _monkeyReadyAt = Time.time + 2f; _apeReadyAt = 1e9f; }
            if (_testKind == "ape") { _apeReadyAt = Time.time + 2f; _monkeyReadyAt = 1e9f; }
            // Subscribed here and removed in OnDestroy. The handlers live as long as this
            // component.
            ForestEnemyBase.Died += OnDied;
            GroundPrimate.Escaped += OnEscaped;
            gameObject.AddComponent<CanopyBuzz>();
        }

        private void OnDestroy()
        {
            ForestEnemyBase.Died -= OnDied;
            GroundPrimate.Escaped -= OnEscaped;
            if (_instance == this)
            {
                _instance = null;
            }
        }

        private void Update()
        {
            // Looked up every frame until found. ReadyKinds offers nothing before then.
            if (_player == null)
            {
                var go = GameObject.FindGameObjectWithTag("Player");
                if (go != null)
                {
                    _player = go.transform;
                }
            }
            // Twelve seconds in, so the scene's own opening has had its say
            if (!_announced && Time.timeSinceLevelLoad > 12f)
            {
                _announced = true;
                // Total here already includes the porcupines passed to Begin.
                StartCoroutine(QuestNotice.Show("forest", ForestQuests.Notice(_porcupines, Total)));
            }
            // Forget the ones that are already gone
            _out.RemoveAll(g => g == null);
        }

        private static bool Counts(ForestEnemyBase e)
        {
            // Other forest enemies die without touching the count.
            return e is Bat || e is SmallMonkey || e is ApeDrop || e is Porcupine;
        }

        private void OnDied(ForestEnemyBase e)
        {
            // Once latched, later deaths are ignored, so the bonus path runs only once.
            if (_done || !Counts(e))
            {
                return;
            }
            _kills++;
            Debug.Log($"[QUEST] small creatures: {_kills} of {Total} ({e.GetType().Name})");
            if (_kills >= Total)
            {
                // Latched now; the bonus comes with the count a moment later
                _done = true;
            }
            // n is captured now, so each kill speaks its own number even if several die within the
            // quarter second.
            StartCoroutine(SayCount(_kills));
        }

        private static string Words(int n) => string.Join(" ", NumberSpeech.Words(n));

        private IEnumerator SayCount(int n)
        {
            yield return new WaitForSeconds(0.25f);
            // Only the kill that latched _done arrives with n ≥ Total, so Complete runs once.
            if (n < Total)
            {
                // The running count, so the player knows how many are left
                Speech.Say($"Small creatures: {Words(n)} of {Words(Total)}.");
                Debug.Log($"[QUEST] said: {n} of {Total}");
                yield break;
            }
            ForestQuests.Complete(QUEST, BONUS);
        }

        private void OnEscaped(GroundPrimate g)
        {
            // Max keeps a longer cooldown already pending. An escape only ever delays the next
            // one.
            if (g is ApeDrop)
            {
                _apesUp++;
                _apeReadyAt = Mathf.Max(_apeReadyAt, Time.time + UnityEngine.Random.Range(60f, 120f));
            }
            else
            {
                _monkeysUp++;
                _monkeyReadyAt = Mathf.Max(_monkeyReadyAt, Time.time + UnityEngine.Random.Range(30f, 60f));
            }
        }

        /// <summary>
        /// What may come down from the trees right now: nothing while one is
        /// still out, otherwise a monkey or an ape once its cooldown has run.
        /// The cooldowns are the pacing.
        /// </summary>
        public static System.Collections.Generic.List<System.Type> ReadyKinds()
        {
            var r = new System.Collections.Generic.List<System.Type>();
            var s = _instance;
            // Nothing comes down while any launched creature is still alive. The null filter
            // covers ones destroyed since Update's sweep.
            if (s == null || s._player == null || s._out.Exists(g => g != null))
            {
                return r;
            }
            if (s._monkeysUp > 0 && Time.time >= s._monkeyReadyAt)
            {
                r.Add(typeof(SmallMonkey));
            }
            if (s._apesUp > 0 && Time.time >= s._apeReadyAt)
            {
                r.Add(typeof(ApeDrop));
            }
            return r;
        }

        /// <summary>
        /// Send one down, on a spot in the player's path. False when there is
        /// no spot or no strike to be had, so the caller can try again later.
        /// </summary>
        public static bool Launch(System.Type kind)
        {
            return _instance != null && _instance.LaunchKind(kind);
        }

        private bool LaunchKind(System.Type kind)
        {
            bool ape = kind == typeof(ApeDrop);
            // Apes land 3–8 m ahead, monkeys 3.5–6.5 m.
            float dist = ape ? UnityEngine.Random.Range(3f, 8f) : UnityEngine.Random.Range(3.5f, 6.5f);
            if (!SpotAhead(dist, out var landing, out var perch))
            {
                return false;
            }
            // One strike at a time across the forest: a lost bid leaves the
            // arrival for a later moment
            if (!ForestEnemyBase.TryReserveStrike(2.5f))
            {
                return false;
            }
            // One object for the whole group, shared with a second monkey if
            // one follows
            var troop = new object();
            // Spawned only after the strike was reserved.
            Spawn(kind, landing, perch, troop);
            if (ape)
            {
                _apesUp--;
                // Ape cooldown after a launch: 70–150 s, or 4 s under the test switch.
                _apeReadyAt = Time.time + (_testKind == "ape" ? 4f : UnityEngine.Random.Range(70f, 150f));
            }
            else
            {
                _monkeysUp--;
                _monkeyReadyAt = Time.time + (_testKind == "monkey" ? 4f : UnityEngine.Random.Range(25f, 60f));
                // Two of them sometimes, and never a third
                if (_monkeysUp > 0 && UnityEngine.Random.value < 0.35f)
                {
                    StartCoroutine(SecondMonkey(troop));
                }
            }
            return true;
        }

        private System.Collections.IEnumerator SecondMonkey(object troop)
        {
            yield return new WaitForSeconds(UnityEngine.Random.Range(4f, 7f));
            // Rechecked after the wait, since an escape or another launch may have changed the
            // count. A second monkey skips the strike reservation and the one-out rule because it
            // joins the first one's troop.
            if (_monkeysUp <= 0 || _player == null)
            {
                yield break;
            }
            if (!SpotAhead(UnityEngine.Random.Range(4f, 6.5f), out var landing, out var perch))
            {
                yield break;
            }
            _monkeysUp--;
            Spawn(typeof(SmallMonkey), landing, perch, troop);
        }

        private void Spawn(System.Type kind, Vector3 landing, Vector3 perch, object troop)
        {
            // Parented under the quest object, so destroying that object takes every creature
            // still out with it.
            var go = new GameObject("Enemy_" + kind.Name + "_leaps");
            go.transform.SetParent(transform);
            go.transform.position = perch;
            // kind must derive from GroundPrimate or this cast throws. The fields set below are in
            // place before its Start runs, which reads them.
            var m = (GroundPrimate)go.AddComponent(kind);
            m.Perch = perch;
            m.Landing = landing;
            m.Troop = troop;
            m.KillPointsOverride = kind == typeof(ApeDrop) ? APE_POINTS : MONKEY_POINTS;
            _out.Add(m);
        }

        /// <summary>
        /// A landing spot along the player's facing, inside the ring and clear
        /// of the keep-out areas, with the perch beyond it and up.
        /// </summary>
        private bool SpotAhead(float dist, out Vector3 landing, out Vector3 perch)
        {
            landing = perch = Vector3.zero;
            if (_player == null)
            {
                return false;
            }
            // Flattened to the ground plane. A player looking straight up or down falls back to
            // world forward.
            Vector3 f = _player.forward;
            f.y = 0f;
            if (f.sqrMagnitude < 0.0001f)
            {
                f = Vector3.forward;
            }
            f.Normalize();
            for (int i = 0; i < 8; i++)
            {
                Vector3 dir = Quaternion.Euler(0f, UnityEngine.Random.Range(-20f, 20f), 0f) * f;
                // Each retry lands 8% of dist closer. For dist 5: 5, 4.6, 4.2 … 2.2 m, with ±20°
                // of jitter.
                float d = dist * (1f - i * 0.08f);
                var p = _player.position + dir * d;
                p.y = 0f;
                // The landing must be at least 2 m inside the ring, measured from the world
                // origin. With R = 53 the limit is 51 m.
                if (new Vector2(p.x, p.z).magnitude > _circleR - 2f
                    || ForestKeepOut.Contains(p, 1f))
                {
                    continue;
                }
                landing = p;
                // The perch is 1.5 m further along and 7 m up, so the drop comes from ahead and
                // above.
                perch = p + dir * 1.5f + Vector3.up * 7f;
                return true;
            }
            return false;
        }
    }
}
