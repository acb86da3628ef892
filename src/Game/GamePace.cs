using System;
using System.IO;
using UnityEngine;

namespace PathwayToMiririx.Game
{
    /// <summary>
    /// Universal pace control. `Level` is the player's chosen pace (Gentle is the
    /// default unless they've opted up). `Tempo` is the multiplier applied to
    /// built-in walking/narration waits — Gentle slows them to half, Full leaves
    /// them untouched. Scripted critical-event delays (e.g. "wait for the fire-sticks
    /// effect to finish") must NOT be scaled by Tempo; those delays are deliberately
    /// authored to match the underlying animation or SFX, not the player's pace.
    /// </summary>
    public static class GamePace
    {
        // Tempo multipliers applied to built-in waits. Gentle reads everything at
        // twice Full's pace; Relaxed sits halfway between the two.
        public const float GENTLE_TEMPO   = 0.5f;
        public const float RELAXED_TEMPO  = 0.75f;

        /// <summary>The player's current pace level. `Gentle` by default until they change it.</summary>
        public static Level Current { get { if (_level == null) Load(); return _level.Value; } }

        /// <summary>
        /// Null means not yet loaded. Load always sets a value, so the settings file is read once
        /// per run, and after that only Set changes the level.
        /// </summary>
        static Level? _level;
        static string SettingsPath => Path.Combine(Application.persistentDataPath, "pace_settings.json");

        /// <summary>Whether the player has ever made a pace choice (i.e. settings file exists).</summary>
        public static bool HasBeenConfigured => File.Exists(SettingsPath);

        /// <summary>
        /// Duration multiplier for built-in narration/walking waits. Gentle is the
        /// default starting pace and reads everything at half tempo; Relaxed eases
        /// in between at three-quarters; Full returns every wait to its authored
        /// value so experienced players can play at full speed.
        /// </summary>
        public static float Tempo => Current == Level.Gentle ? GENTLE_TEMPO :
                                     Current == Level.Relaxed ? RELAXED_TEMPO : 1f;

        /// <summary>Relaxed tempo for Gentle and Relaxed; Full keeps the original timings.</summary>
        public static float WaitTempo => Current == Level.Full ? 1f : RELAXED_TEMPO;

        /// <summary>
        /// Full is saved as "fast". Load maps both "fast" and "full" back to Full, so either
        /// spelling in the file gives the same result.
        /// </summary>
        public static string Name(Level l) => l == Level.Gentle ? "gentle" :
                                               l == Level.Relaxed ? "relaxed" : "fast";

        static void Load()
        {
            try
            {
                if (File.Exists(SettingsPath))
                {
                    var s = JsonUtility.FromJson<PaceSettings>(File.ReadAllText(SettingsPath));
                    // A null parse result or an unknown pace string falls back to Gentle.
                    _level = s == null ? Level.Gentle :
                             (s.pace == "full" || s.pace == "fast") ? Level.Full :
                             (s.pace == "relaxed") ? Level.Relaxed : Level.Gentle;
                    return;
                }
            }
            catch (Exception e) { Debug.LogWarning("[PACE] settings load failed — " + e.Message); }
            // Reached when there is no file or reading or parsing threw. Play still starts, at
            // Gentle.
            _level = Level.Gentle;
        }

        public static void Set(Level l)
        {
            // The level is assigned before saving, so a failed write still changes pace for this
            // session; it is only lost on the next launch.
            _level = l;
            try
            {
                // File.WriteAllText throws if the folder is missing, so the folder is created
                // first.
                Directory.CreateDirectory(Application.persistentDataPath);
                File.WriteAllText(SettingsPath, JsonUtility.ToJson(new PaceSettings { pace = Name(l) }));
            }
            catch (Exception e) { Debug.LogWarning("[PACE] settings save failed — " + e.Message); }
            Debug.Log("[PACE] pace set to " + Name(l));
        }

        /// <summary>Gentle → Relaxed → Full → Gentle… for the in-game toggle.</summary>
        public static Level Toggle()
        {
            Level next = Current == Level.Gentle ? Level.Relaxed :
                         Current == Level.Relaxed ? Level.Full : Level.Gentle;
            Set(next);
            // Equal to next, because Set has just assigned _level.
            return Current;
        }

        public enum Level { Gentle, Relaxed, Full }

        [Serializable] class PaceSettings { public string pace = "gentle"; }
    }
}
