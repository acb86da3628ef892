/*
 * Plays the player's combat vocals through a single 3D AudioSource, built lazily on the
 * Player-tagged object. Each public entry loads the clips once and then asks Say whether a clip
 * may start. A killing blow or a wound cuts off whatever is playing, while ordinary attacks and
 * grunts wait for silence. Both timestamps start at -99, so the first snarl or wound is never held
 * back by a gap check.
 */
using UnityEngine;

namespace PathwayToMiririx.Audio
{
    /// <summary>Combat vocals at the player: a snarl on some attacks, a long snarl on a
    /// killing blow, and a cry when wounded.</summary>
    public static class PlayerVoice
    {
        const string DIR = "Audio/SFX/Combat/";
        static AudioClip _short, _long, _wounded;
        static bool _loaded;
        static AudioSource _src;
        static GameObject _owner;
        static float _lastSnarl = -99f, _lastWound = -99f;

        // a non-lethal blow snarls on a coin flip, at most once per SNARL_GAP seconds
        const float SNARL_CHANCE = 0.5f;
        const float SNARL_GAP = 2f;
        const float WOUND_GAP = 0.8f;

        public static void Attack(bool killingBlow)
        {
            Load();
            if (killingBlow)
            {
                // a killing blow always speaks, over whatever is playing
                Say(_long);
                _lastSnarl = Time.time;
                return;
            }
            // A blow within 2 s of the last snarl stays quiet; otherwise a Random.value above 0.5
            // skips it, so about half of the eligible blows snarl.
            if (Time.time - _lastSnarl < SNARL_GAP || Random.value > SNARL_CHANCE) return;
            // The gap only restarts when the clip actually started, so a blow that found the
            // source busy doesn't push back the next chance.
            if (Say(_short, interrupt: false)) _lastSnarl = Time.time;
        }

        public static void Grunt()
        {
            Load();
            Say(_short, interrupt: false);
        }

        public static void Wounded()
        {
            Load();
            if (Time.time - _lastWound < WOUND_GAP) return;
            if (Say(_wounded)) _lastWound = Time.time;
        }

        static void Load()
        {
            // Clips load once; a clip that fails to load stays null, and Say then returns false
            // for it on every call.
            if (_loaded) return;
            _short = Resources.Load<AudioClip>(DIR + "Esmler_Short_Attack_Snarl");
            _long = Resources.Load<AudioClip>(DIR + "Esmler_Long_Attack_Snarl");
            _wounded = Resources.Load<AudioClip>(DIR + "Esmler_Wounded");
            _loaded = true;
        }

        static bool Say(AudioClip clip, bool interrupt = true)
        {
            if (clip == null || !EnsureSource()) return false;
            if (_src.isPlaying && !interrupt) return false;   // let the occupant finish
            _src.Stop();
            _src.clip = clip;
            _src.pitch = Random.Range(0.97f, 1.03f);
            _src.Play();
            return true;
        }

        /// <summary>Lives on the player object; rebuilt when the player object changes.</summary>
        static bool EnsureSource()
        {
            var p = GameObject.FindGameObjectWithTag("Player");
            if (p == null) return false;
            // A different player object gets a fresh child source; the earlier one is not
            // destroyed here.
            if (_src != null && _owner == p) return true;
            _owner = p;
            var go = new GameObject("PlayerVoice");
            go.transform.SetParent(p.transform, false);
            go.transform.localPosition = new Vector3(0f, 1.45f, 0.12f);
            _src = go.AddComponent<AudioSource>();
            _src.playOnAwake = false;
            _src.loop = false;
            _src.spatialBlend = 1f;
            _src.rolloffMode = AudioRolloffMode.Logarithmic;
            _src.minDistance = 1f;
            _src.maxDistance = 20f;
            _src.dopplerLevel = 0f;
            _src.spatialize = true;
            _src.spatializePostEffects = false;
            var bound = go.AddComponent<BoundAudioSource>();
            bound.Bus = "SFX";
            bound.SetBaseline(1f);
            SpatialSource.Ensure(_src);
            return true;
        }
    }
}
