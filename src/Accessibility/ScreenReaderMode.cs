/*
 * Stores whether speech goes through the screen reader or the game's voice as one word in a text
 * file in the persistent data folder, and copies that choice into Speech.UseTolkFallback so Speech
 * takes the matching path.
 */
using UnityEngine;
using System;
using System.IO;
using IxnoDor;
using PathwayToMiririx.Audio;

namespace PathwayToMiririx.Accessibility
{
    /// <summary>Speech by the screen reader or by the game's voice, saved on this computer.</summary>
    public static class ScreenReaderMode
    {
        public static bool On { get; private set; }
        private static string FilePath => Path.Combine(Application.persistentDataPath, "speech_mode.txt");
        public static void ApplySaved()
        {
            // Only the exact word "screenreader", after trimming, turns it on; a missing,
            // unreadable or different file means the game's voice.
            try { On = File.Exists(FilePath) && File.ReadAllText(FilePath).Trim() == "screenreader"; }
            catch { On = false; }
            Speech.UseTolkFallback = On;
            Debug.Log("[SPEECH] speech by " + (On ? "the screen reader" : "the game's voice"));
        }
        public static string Label => On ? "Speech: your screen reader" : "Speech: the game's voice";
        public static void Toggle()
        {
            Speech.Stop();
            On = !On;
            Speech.UseTolkFallback = On;
            // A failed write is ignored, so the switch still holds until the next start.
            try { File.WriteAllText(FilePath, On ? "screenreader" : "voice"); } catch { }
            Debug.Log("[SPEECH] speech by " + (On ? "the screen reader" : "the game's voice"));
            Speech.SayUrgentForced(On ? "Speech: your screen reader. The game's messages now come through your screen reader." : "Speech: the game's voice.");
        }
    }
}
