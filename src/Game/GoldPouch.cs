using System.Collections.Generic;
using PathwayToMiririx.Audio;
using PathwayToMiririx.Scenes;
using UnityEngine;

namespace PathwayToMiririx.Game
{
    // Opening the gold pouch: a zip sound, a tactile cue and an optional caption.
    public static class GoldPouch
    {
        public const string Caption = "You unzip your gold pouch.";

        // Pouch zip, variation 1-8 — Gold/Gold_Pouch_Unzip_{1-8}.
        const float VOLUME = 0.8f;

        static AudioClip[] _zips;
        static AudioSource _src;
        static AudioClip _last;

        public static void Unzip(bool caption)
        {
            if (_zips == null)
            {
                var found = new List<AudioClip>();
                for (int i = 1; i <= 8; i++)
                {
                    var c = Resources.Load<AudioClip>($"Audio/SFX/Gold/Gold_Pouch_Unzip_{i}");
                    // Loading stops at the first missing index, so a gap at 3 leaves only 1–2 in
                    // use. The array is cached even when empty, so a missing set is never
                    // reloaded.
                    if (c == null) break;
                    found.Add(c);
                }
                _zips = found.ToArray();
            }
            if (_zips.Length > 0)
            {
                if (_src == null)
                {
                    var go = new GameObject("[GoldPouch]") { hideFlags = HideFlags.HideAndDontSave };
                    Object.DontDestroyOnLoad(go);
                    _src = go.AddComponent<AudioSource>();
                    _src.playOnAwake = false;
                    // Flat at the listener, never spatial; volume follows the SFX bus.
                    _src.spatialBlend = 0f;
                    var bound = go.AddComponent<BoundAudioSource>();
                    bound.Bus = "SFX";
                    bound.SetBaseline(VOLUME);
                }
                AudioClip pick;
                int guard = 0;
                // Rerolls up to seven times to avoid repeating the previous clip. With a single
                // clip, or if every roll lands on it, the repeat plays.
                do { pick = _zips[Random.Range(0, _zips.Length)]; } while (pick == _last && _zips.Length > 1 && ++guard < 8);
                _last = pick;
                // Fires regardless of caption; the variation differs each time.
                _src.PlayOneShot(pick);
            }

            // An instant tactile cue for the opened pouch.
            PlayerAvatar.Interact();

            if (caption)
                Accessibility.Speech.FireSubtitleOnly(Caption, false, "", 1.5f);
            // Uses Unity's object truthiness on _last, so this reads "no sound" until a clip has
            // played.
            Debug.Log("[GOLD] pouch unzipped (" + (_last ? _last.name : "no sound") + ")");
        }
    }
}
