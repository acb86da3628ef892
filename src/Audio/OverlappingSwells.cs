using UnityEngine;

namespace PathwayToMiririx.Audio
{
    /// <summary>Round-robins several voices through a pool of clips, starting the next voice before the last one has ended, so the swells overlap.</summary>
    internal sealed class OverlappingSwells : MonoBehaviour
    {
        public AudioSource[] Voices;
        public AudioClip[] Clips;
        private int _next;
        private float _nextAt;
        private void Start() => _nextAt = Time.time + 1f;

        private void Update()
        {
            if (Voices == null || Clips == null || Clips.Length == 0 || Time.time < _nextAt) return;
            var voice = Voices[_next];
            _next = (_next + 1) % Voices.Length;
            voice.clip = Clips[Random.Range(0, Clips.Length)];
            voice.pitch = Random.Range(0.88f, 1.04f);
            voice.Play();
            // The next voice starts 45–70 % through this swell's played length; a 20 s clip at
            // pitch 0.8 lasts 25 s, so the next starts 11.25–17.5 s later.
            _nextAt = Time.time + voice.clip.length / voice.pitch * Random.Range(0.45f, 0.7f);
        }
    }
}
