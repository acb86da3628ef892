/*
 * Plays the object's AudioSource once each time a randomly timed moment comes due, then schedules
 * the next one. With TakesTurns set, a due play waits until ItemSoundTurns grants this transform a
 * turn.
 */
using UnityEngine;
using PathwayToMiririx.Audio;

namespace PathwayToMiririx.Scenes
{
    /// Makes a looping clip play as a long-gap repeat rather than continuously.
    public sealed class SparseRepeat : MonoBehaviour
    {
        public float MinGap = 4.0f;
        public float MaxGap = 8.0f;
        public bool TakesTurns;

        AudioSource _src;
        float _next;

        void Start()
        {
            _src = GetComponent<AudioSource>();
            // The first wait runs from 1 s rather than MinGap, so the first play can come sooner
            // than the later gaps.
            _next = Time.time + Random.Range(1.0f, MaxGap);
        }

        void Update()
        {
            if (_src == null || _src.clip == null || Time.time < _next) return;
            if (TakesTurns && !ItemSoundTurns.HasTurn(transform)) return;
            _src.Play();
            // The clip's length is counted from when it starts, so a 2 s clip with a 5 s gap
            // starts again 7 s later.
            _next = Time.time + _src.clip.length + Random.Range(MinGap, MaxGap);
        }
    }
}
