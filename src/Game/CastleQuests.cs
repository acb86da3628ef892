/*
 * Tracks which castle quests are finished and announces progress by speech shortly after each
 * report. Callers pass a count toward a target to Progress. When the count reaches the target, the
 * quest name goes into a shared static set, the bonus is awarded and completion is spoken, and
 * later reports for that name are ignored until Reset empties the set. The notice strings are
 * fixed texts with the quest names and bonus amounts written into them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using PathwayToMiririx.Accessibility;
using UnityEngine;

namespace PathwayToMiririx.Game
{
    public static class CastleQuests
    {
        public const int LOWER_BONUS = 1000;
        public const int UPPER_BONUS = 1000;
        public const string LOWER = "the main hall's treasures";
        public const string STAIRS = "the staircase";
        public const string UPPER = "the upper hall's treasures";

        public const string NOTICE = "The castle's quests. One: the main hall's treasures. Find the two bags of gold and the two bows in the main hall's four dungeons, for a bonus of 1000 points. Two: the staircase. Climb it to the upper hall, and beware its trap. Three: the upper hall's treasures. Find the lame horse, the sword, the net and the bag of medicine, for a bonus of 1000 points. Then the elders' sword waits for you. Press Escape to skip.";

        public const string NOTICE_LOWER = "The castle's quests. One: the main hall's treasures. Find the two bags of gold and the two bows in the main hall's four dungeons, for a bonus of 1000 points. Two: the staircase. Climb it to the upper hall, and beware its trap. Press Escape to skip.";

        public const string NOTICE_UPPER = "The castle's quests. Three: the upper hall's treasures. Find the lame horse, the sword, the net and the bag of medicine, for a bonus of 1000 points. Then the elders' sword waits for you. Press Escape to skip.";

        /// <summary>
        /// Keyed by the quest string, so every caller using the same name shares one completion.
        /// </summary>
        static readonly HashSet<string> _done = new HashSet<string>();

        public static void Reset() => _done.Clear();

        static string Words(int n) => string.Join(" ", NumberSpeech.Words(n));

        /// <summary>
        /// Example: Progress(LOWER, 4, 4, LOWER_BONUS, host) marks the quest done and, 0.3 s later,
        /// awards 1000 points and says it is complete. With n = 2 it instead speaks the two counts
        /// as words from NumberSpeech.
        /// </summary>
        public static void Progress(string quest, int n, int of, int bonus, MonoBehaviour host)
        {
            if (_done.Contains(quest)) return;
            if (n >= of)
            {
                _done.Add(quest);
                Debug.Log($"[QUEST] complete: {quest} (+{bonus})");
                // The delayed action runs as a coroutine on host, so it stops if host is destroyed
                // or deactivated before it fires.
                host.StartCoroutine(Later(() =>
                {
                    // A bonus of zero or less skips the award and leaves the points out of the
                    // spoken line.
                    if (bonus > 0) PlayerStats.AwardBonus("Quest: " + quest, bonus, "Audio/SFX/Bonus_Points_Announcement");
                    Speech.Say(bonus > 0 ? $"Quest complete: {quest}. {bonus} points." : $"Quest complete: {quest}.");
                }));
            }
            else
            {
                Debug.Log($"[QUEST] {quest}: {n} of {of}");
                host.StartCoroutine(Later(() => Speech.Say($"Quest: {quest}. {Words(n)} of {Words(of)}.")));
            }
        }

        /// <summary>
        /// Realtime wait, so the 0.3 s delay still passes while timeScale is zero.
        /// </summary>
        static IEnumerator Later(Action a) { yield return new WaitForSecondsRealtime(0.3f); a(); }
    }
}
