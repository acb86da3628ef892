using System;
using PathwayToMiririx.Audio;
using UnityEngine;

namespace PathwayToMiririx.Scenes
{
    /// Fades its source in or out by which side of z = 0 the player stands on:
    /// full level at z of 0 or more, silent below it.
    sealed class InsideCaveOnly : MonoBehaviour
    {
        BoundAudioSource _bound;
        float _full;
        Func<Transform> _player;
        /// <summary>
        /// -1 means no level yet. The first Update snaps straight to the target instead of fading
        /// from silence.
        /// </summary>
        float _level = -1;

        public void Init(BoundAudioSource bound, float full, Func<Transform> player)
        {
            _bound = bound;
            _full = full;
            _player = player;
        }

        void Update()
        {
            var p = _player?.Invoke();
            if (_bound == null || p == null) return;
            float target = p.position.z >= 0f ? _full : 0f;

            if (_level < 0) { _level = target; _bound.SetBaseline(_level); return; }
            // Moves _full/2 per second, so a fade all the way in or out takes two seconds.
            float next = Mathf.MoveTowards(_level, target, _full * Time.deltaTime / 2f);
            // Once settled, SetBaseline is no longer called every frame.
            if (Mathf.Approximately(next, _level)) return;

            _level = next;
            _bound.SetBaseline(_level);
        }
    }
}
