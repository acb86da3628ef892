/*
 * Tracks the forest's quests with a static set of done names and one live instance holding
 * progress counters. Awake makes the newest instance current, clears the done set and subscribes
 * to enemy deaths; OnDestroy unsubscribes. Deaths, beaten gangs and found provisions raise
 * counters and, 0.3 seconds later through a coroutine on the instance, either announce progress or
 * call Complete, which records a name once and pays its bonus. CheckForestComplete pays the forest
 * bonus once every name in All is done.
 */
using System.Collections;
using System.Collections.Generic;
using PathwayToMiririx.Accessibility;
using UnityEngine;

namespace PathwayToMiririx.Game
{
    /// <summary>
    /// The forest's quests: what each is worth when it is finished.
    /// </summary>
    public sealed class ForestQuests : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake; the static entry points that read it do nothing while it is null.
        /// </summary>
        static ForestQuests _instance;


        /// <summary>
        /// Static, so it outlives the instance; Awake clears it for a new hunt.
        /// </summary>
        static readonly HashSet<string> _done = new HashSet<string>();

        /// <summary>Whether the named quest is done.</summary>
        public static bool Done(string quest) => _done.Contains(quest);

        /// <summary>The names of the quests found done.</summary>
        public static IReadOnlyCollection<string> Completed => _done;
        public const int GANG_BONUS = 5000;
        public const int PROVISION_POINTS = 500;
        public const int SURVIVAL_POINTS = 2000;
        public const int WITCHES = 3;
        public const int GANGS = 5;
        public const int MONSTER_POINTS = 600;
        /// <summary>
        /// Only monsters passed to SetMonsters count toward the monsters quest.
        /// </summary>
        readonly HashSet<ForestEnemyBase> _roaming = new HashSet<ForestEnemyBase>();
        readonly HashSet<string> _provisions = new HashSet<string>();
        /// <summary>
        /// Found counts a label only on an exact match with one of these.
        /// </summary>
        static readonly string[] Kinds = { "Fruit", "Water Bucket", "Medicinal Plant", "Medicinal Fungus" };
        
        /// <summary>
        /// The forest's bonus, paid once every quest in it is done.
        /// </summary>
        public const int FOREST_BONUS = 50000;   
        /// <summary>
        /// Each name here must reach Complete for CheckForestComplete to pass; "the forest" itself
        /// is not in the list.
        /// </summary>
        static readonly string[] All = { "the small creatures", "the five gangs", "the witches",
            "the toyols", "the provisions", "the monsters", FLOATING_VILLAGES, "surviving the hunt" };
        /// <summary>
        /// Counts of beaten gangs, coven witches killed and roaming monsters killed.
        /// </summary>
        int _gangs, _witches, _monsters;

        /// <summary>
        /// A quest whose finish lies outside the forest, named once found, the bonus waiting there.
        /// </summary>
        public const string FLOATING_VILLAGES = "the floating villages";

        public void SetMonsters(IEnumerable<Monster> roaming)
        {
            // A set, so a monster passed twice is counted once.
            foreach (var m in roaming) _roaming.Add(m);
        }

        /// <summary>
        /// The event is static, so OnDestroy must unsubscribe or a destroyed instance would still
        /// be called on deaths.
        /// </summary>
        void Awake() { _instance = this; _done.Clear(); ForestEnemyBase.Died += OnDied; }
        void OnDestroy() { ForestEnemyBase.Died -= OnDied; if (_instance == this) _instance = null; }

        public static void Complete(string quest, int bonus)
        {
            // HashSet.Add returns false for a known name, so repeat calls neither pay nor speak.
            if (!_done.Add(quest)) return;     // a quest is one completion, however many marks found it
            Debug.Log($"[QUEST] complete: {quest} (+{bonus})");
            // A zero bonus still logs and speaks but awards nothing.
            if (bonus > 0)
                PlayerStats.AwardBonus("Quest: " + quest, bonus, "Audio/SFX/Bonus_Points_Announcement");
            Speech.Say(bonus > 0
                ? $"Quest complete: {quest}. {bonus} points."
                : $"Quest complete: {quest}.");
        }

        /// <summary>
        /// Joins the words from NumberSpeech into one spaced string.
        /// </summary>
        static string Words(int n) => string.Join(" ", NumberSpeech.Words(n));
        
        public static string Notice(int porcupines, int smallTotal)
        {
            // Uses the roaming count when an instance holds one, otherwise a fixed count.
            int monsters = _instance != null && _instance._roaming.Count > 0 ? _instance._roaming.Count : 17;
            return "The forest's quests. "
                 + $"One: the small creatures. Eight bats and eight small monkeys, 150 points each, four apes, 400 each, and {Words(porcupines)} " +
                 $"porcupines, 250 each. Defeat all {Words(smallTotal)} for a bonus of {6000} points. "
                 + $"Two: the five gangs who guard the magical swords. Vanquish all five for a bonus of {GANG_BONUS} points. "
                 + "Three: the witches. Three witches, 1000 points each. "
                 + $"Four: the toyols. Find the big bottle, {400} points, and trap all nine in it, {400} " +
                 $"points each, for a bonus of {1400} points. "
                 + "Five: the provisions. Find fruit, water, a medicinal plant and a medicinal fungus, " +
                 $"{PROVISION_POINTS} points for the first of each. "
                 + $"Six: the monsters. {char.ToUpperInvariant(Words(monsters)[0]) + Words(monsters).Substring(1)} roam the forest, {MONSTER_POINTS} points each. "
                 + $"Seven: the floating villages, for {FloatingVillages.POINTS} points. "
                 + $"Eight: survive the hunt to its end, for {SURVIVAL_POINTS} points. "
                 + $"Complete every quest for a bonus of {FOREST_BONUS} points. "
                 + "Press Escape to skip.";
        }

        public static void GangBeaten()
        {
            var inst = _instance;
            if (inst == null) return;
            inst._gangs++;
            // The fifth gang completes the quest; otherwise the count is copied to n so the
            // delayed speech says this moment's value.
            if (inst._gangs >= GANGS) inst.StartCoroutine(inst.Later(() => Complete("the five gangs", GANG_BONUS)));
            else { int n = inst._gangs; inst.StartCoroutine(inst.Later(() => Speech.Say($"Quest: the five gangs. {Words(n)} of five."))); }
        }

        /// <summary>
        /// A mark's death counted toward its quest.
        /// </summary>
        void OnDied(ForestEnemyBase e)
        {
            // Guardian monsters outside _roaming fall through to the witch test and count for
            // nothing; reaching the total completes the quest with no bonus.
            if (e is Monster && _roaming.Contains(e))
            {
                _monsters++;             // those that roam, the guard at their shrines aside
                int total = _roaming.Count, n = _monsters;
                if (n >= total) StartCoroutine(Later(() => Complete("the monsters", 0)));
                else
                {
                    Debug.Log($"[QUEST] monsters: {n} of {total}");
                    StartCoroutine(Later(() => Speech.Say($"Quest: the monsters. {Words(n)} of {Words(total)}.")));
                }
            }
            else if (e is HagWitch hag && hag.Coven)
            {
                _witches++;
                if (_witches >= WITCHES) StartCoroutine(Later(() => Complete("the witches", 0)));
                else { int n = _witches; StartCoroutine(Later(() => Speech.Say($"Quest: the witches. {Words(n)} of three."))); }
            }
        }
        /// <summary>
        /// A thing the player carried away, of one of the four.
        /// </summary>
        public static void Found(string label)
        {
            var inst = _instance;
            // Ignores labels outside the four kinds and any kind already found, so each kind pays
            // once.
            if (inst == null || System.Array.IndexOf(Kinds, label) < 0 || !inst._provisions.Add(label)) return;
            // Points are added at once; only the speech waits.
            Protagonist.Score += PROVISION_POINTS;
            int n = inst._provisions.Count;
            Debug.Log($"[QUEST] provisions: {n} of 4 ({label}) +{PROVISION_POINTS}");
            if (n >= Kinds.Length) inst.StartCoroutine(inst.Later(() => Complete("the provisions", 0)));
            else inst.StartCoroutine(inst.Later(() => Speech.Say($"Quest: the provisions. {Words(n)} of four. {PROVISION_POINTS} points.")));
        }

        /// <summary>
        /// The hunt ran its course whole.
        /// </summary>
        public static void HuntSurvived() => Complete("surviving the hunt", SURVIVAL_POINTS);

        /// <summary>
        /// All eight quests of the forest done, the forest's bonus paid.
        /// </summary>
        public static bool CheckForestComplete()
        {
            // Stops at the first open quest and logs its name.
            foreach (var q in All)
                if (!_done.Contains(q))
                {
                    Debug.Log($"[QUEST] forest not complete: '{q}' open");
                    return false;
                }
            // Complete ignores repeats, so calling this again after success returns true without
            // paying twice.
            Complete("the forest", FOREST_BONUS);
            return true;
        }

        /// <summary>
        /// Runs the action 0.3 seconds later; the coroutine belongs to this instance, so it does
        /// not run if the instance is destroyed first.
        /// </summary>
        IEnumerator Later(System.Action a) { yield return new WaitForSeconds(0.3f); a(); }
    }
}
