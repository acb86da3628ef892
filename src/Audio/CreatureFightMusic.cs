using System.Collections.Generic;
using PathwayToMiririx.Game;
using UnityEngine;

namespace PathwayToMiririx.Audio
{
    /// <summary>
    /// The "Forest_Creature_Fight" cue: swapped in while a creature is attacking you.
    ///
    /// Asset: several SHORT pieces sharing the prefix, not one file despite the name.
    ///
    /// "A creature attacking you" = a live enemy that is Engaged, not a small nuisance and
    /// not a bribable minion. This polls the live enemy set rather than subscribing to
    /// events.
    ///
    /// MusicPlayer has no layering: it is ONE source, so the cue switches the track and
    /// hands the previous one back when the fight is over (after a short linger).
    ///
    /// Not while a gang of bribable minions is fighting: feeding a gang is not a duel, so
    /// the cue stays out (and ends) while any of them is engaged.
    /// </summary>
    public sealed class CreatureFightMusic : MonoBehaviour
    {
        private const string FOLDER = "Audio/Music/Musical Cues";
        private const string PREFIX = "Forest_Creature_Fight";

        private readonly List<AudioClip> _clips = new List<AudioClip>();
        private AudioClip _clip;
        private AudioClip _before;   // what to come back to
        private AudioClip _last;
        private bool _on;
        private float _quietSince = -1f;
        private const float LINGER = 4f; // held past the last creature - a trail, not a hard cut

        private void Start()
        {
            foreach (AudioClip c in Resources.LoadAll<AudioClip>(FOLDER))
            {
                if (c != null && c.name.StartsWith(PREFIX)) { _clips.Add(c); }
            }
            // With no matching pieces _clip stays null, and Update never does anything.
            _clip = _clips.Count > 0 ? _clips[0] : null;
            Debug.Log($"[MUSIC] creature fight music: {_clips.Count} piece(s)");
        }

        /// Picks one of the pieces; doesn't draw the same piece twice in a row.
        private AudioClip Pick()
        {
            // A single piece is always returned, repeats included.
            if (_clips.Count <= 1) { return _clip; }
            AudioClip pick;
            int tries = 0;
            // At most 8 draws. With two pieces, the same one comes back twice in a row 1 time in
            // 256.
            do { pick = _clips[Random.Range(0, _clips.Count)]; } while (pick == _last && ++tries < 8);
            return pick;
        }

        private static bool CreatureFighting()
        {
            IReadOnlyList<ForestEnemyBase> live = ForestEnemyBase.Live;
            for (int i = 0; i < live.Count; i++)
            {
                ForestEnemyBase e = live[i];
                // Null entries in the live set are skipped rather than counted.
                if (e == null || !e.Engaged || e.IsSmallNuisance || e is BribableMinion) { continue; }
                return true;
            }
            return false;
        }

        // True while any bribable minion is engaged.
        private static bool GangFighting()
        {
            IReadOnlyList<ForestEnemyBase> live = ForestEnemyBase.Live;
            for (int i = 0; i < live.Count; i++)
            {
                // The type test passes for a destroyed minion. Unity's != null then filters it
                // out.
                if (live[i] is BribableMinion minion && minion != null && minion.Engaged) { return true; }
            }
            return false;
        }

        private void Update()
        {
            if (_clip == null || !MusicPlayer.Instance) { return; }

            // Yield to the chase music.
            if (FloatingVillages.ChaseMusicPlaying) { _on = false; _quietSince = -1f; return; }

            if (CreatureFighting() && !GangFighting())
            {
                _quietSince = -1f;
                if (!_on)
                {
                    _on = true;
                    // Remember what was on - but NEVER one of OUR pieces, or it would be
                    // "restored" as the track to come back to.
                    _before = _clips.Contains(MusicPlayer.Instance.CurrentClip) ? null : MusicPlayer.Instance.CurrentClip;
                    // Recorded as _last so the next fight draws a different piece.
                    _clip = _last = Pick();
                    MusicPlayer.Instance.SwitchTo(_clip);
                    Debug.Log("[MUSIC] a creature fight: the fight music comes in");
                }
                return;
            }

            if (!_on) { return; }
            // -1 means no quiet period is being timed. The clock starts on the first frame with no
            // creature fighting.
            if (_quietSince < 0f) { _quietSince = Time.time; }
            // Held through the linger; a gang fighting ends it straight away.
            if (Time.time - _quietSince < LINGER && !GangFighting()) { return; }

            // Reached 4 s after the last creature stops, or at once if a gang is engaged.
            Stop();
        }

        private void Stop()
        {
            // Stop does nothing when the cue is not on, so OnDestroy is harmless outside a fight.
            if (!_on) { return; }
            _on = false;
            // Only hand the track BACK if the cue is still the one on air.
            if (MusicPlayer.Instance && MusicPlayer.Instance.CurrentClip == _clip)
            {
                MusicPlayer.Instance.SwitchTo(_before);
            }
            Debug.Log("[MUSIC] the creature fight is over: the fight music fades");
        }

        // Destroyed mid-fight: the track still gets handed back.
        private void OnDestroy() { Stop(); }
    }
}
