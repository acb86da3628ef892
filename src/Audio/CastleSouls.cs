using System.Linq;
using UnityEngine;

namespace PathwayToMiririx.Audio
{
    /// <summary>
    /// Whispers floating around the listener: two voices circling horizontally and one
    /// moving vertically, all on the Environment bus at a level derived from SourceVolume.
    /// </summary>
    public static class CastleSouls
    {
        /// <summary>
        /// The level knob for the whisper sources, in amplitude. Every level here is derived
        /// from this one number through VolumeFor.
        /// </summary>
        public const float SourceVolume = 0.315f;

        /// <summary>
        /// Full level within 4 m, then falling off logarithmically up to 30 m.
        /// </summary>
        private const float MinDist = 4f, MaxDist = 30f;

        /// <summary>Chamber level relative to SourceVolume, in dB.</summary>
        public const float CHAMBER_GAIN_DB = -6f;

        /// <summary>Hall level relative to SourceVolume, in dB.</summary>
        public const float HALL_GAIN_DB = -6f;

        const float SECOND_DELAY = 1.5f;

        /// <summary>
        /// Converts dB to amplitude. Example: -6 dB gives 0.315 × 0.501 ≈ 0.158, and 0 dB gives
        /// 0.315.
        /// </summary>
        public static float VolumeFor(float gainDb) => SourceVolume * Mathf.Pow(10f, gainDb / 20f);

        /// <summary>
        /// Builds the whisper rig, attached to parent. The rig follows the listener's position
        /// only, so the whispers keep their place around the listener as it moves.
        /// </summary>
        public static GameObject Attach(Transform parent, float gainDb = 0f)
        {
            // Sorted by name so the order of the recordings does not depend on the build.
            var clips = Resources.LoadAll<AudioClip>("Audio/Ambiance/Souls").OrderBy(c => c.name).ToArray();
            if (clips.Length == 0) { Debug.Log("[SOULS] no recordings — castle souls silent"); return null; }

            var listener = UnityEngine.Object.FindFirstObjectByType<AudioListener>();
            // Same fallback as the bird flocks: OpenAlOutput.Ears first, then the first
            // AudioListener.
            var ears = OpenAlOutput.Ears != null ? OpenAlOutput.Ears : (listener != null ? listener.transform : null);
            if (ears == null) { Debug.LogWarning("[SOULS] no listener — castle souls silent"); return null; }

            var rig = new GameObject("CastleSouls");
            if (parent != null) rig.transform.SetParent(parent, false);

            var follow = rig.AddComponent<FollowPositionOnly>();
            follow.Target = ears;

            // The two horizontal voices start on opposite sides and circle in opposite
            // directions; the second starts a little later.
            float angle = UnityEngine.Random.Range(0f, 360f);
            // The int Range excludes its maximum, so any clip index is possible; the same clip can
            // be picked for more than one voice.
            var first = clips[UnityEngine.Random.Range(0, clips.Length)];
            Whisper(rig.transform, "SoulWhispers", first, angle, 1f, 0f,
                    VolumeFor(gainDb));
            // Opposite start (+180°), opposite direction (-1), and starting SECOND_DELAY (1.5 s)
            // later. The vertical voice below starts at 0°, with turn gaps between 25 and 45 and a
            // 3 s delay.
            Whisper(rig.transform, "SoulWhispers_2", clips[UnityEngine.Random.Range(0, clips.Length)],
                    angle + 180f, -1f, SECOND_DELAY,
                    VolumeFor(gainDb));

            // A third voice that moves up and down, without the reverb send.
            WhisperVertical(rig.transform, "SoulWhispers_V", clips[UnityEngine.Random.Range(0, clips.Length)],
                    0f, 1f, 0f, 3f,
                    VolumeFor(gainDb), 25f, 45f);
            Debug.Log($"[SOULS] floating whispers: {clips.Length} recording(s), 3 voices (2 horizontal, 1 vertical reversing)");
            return rig;
        }

        // startAngle and direction are the two things that differ between the voices.
        static void WhisperVertical(Transform rig, string name, AudioClip clip, float startAngleDeg, float direction,
                                    float lateral, float delay, float volume, float minTurnGap, float maxTurnGap)
        {
            // Built without the reverb send, unlike the horizontal voices.
            var go = NewVoice(rig, name, clip, volume, reverbSend: false);

            var orb = go.AddComponent<FloatAround>();
            orb.Mode = FloatAround.FloatMode.Vertical;
            // A tighter radius than the default.
            orb.MinRadius = 2.5f;
            orb.MaxRadius = 5f;
            orb.LateralOffset = lateral;
            orb.MinSpeed = 5f;
            orb.MaxSpeed = 12f;
            orb.MinTurnGap = minTurnGap;
            orb.MaxTurnGap = maxTurnGap;
            orb.StartAngle = startAngleDeg;
            orb.Direction = direction;

            var src = go.GetComponent<AudioSource>();
            // A delay of zero or less plays at once.
            if (delay > 0f) src.PlayDelayed(delay);
            else src.Play();
        }

        static void Whisper(Transform rig, string name, AudioClip clip, float startAngle, float direction, float delay,
                            float volume)
        {
            var go = NewVoice(rig, name, clip, volume);

            var orb = go.AddComponent<FloatAround>();
            orb.StartAngle = startAngle;
            orb.Direction = direction;

            var src = go.GetComponent<AudioSource>();
            if (delay > 0f) src.PlayDelayed(delay);
            else src.Play();
        }

        static GameObject NewVoice(Transform rig, string name, AudioClip clip, float volume, bool reverbSend = true)
        {
            var go = new GameObject(name);
            // Keeps local coordinates, so the voice sits relative to the rig.
            go.transform.SetParent(rig, false);

            var src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.loop = true;
            src.playOnAwake = false;
            // 3D, so they come from where they are instead of sitting equal in both ears.
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Logarithmic;
            src.minDistance = MinDist;
            src.maxDistance = MaxDist;
            src.volume = volume;
            // Doppler on a moving whisper is an audible warp.
            src.dopplerLevel = 0f;
            src.spatialize = true;
            src.spatializePostEffects = false;

            // Volume follows the Environment bus from this baseline.
            var bound = go.AddComponent<BoundAudioSource>();
            bound.Bus = "Environment";
            // Set after Bus so the baseline is applied with the Environment multiplier.
            bound.SetBaseline(volume);

            // When Ensure returns null, the reverb send is left unset.
            var voice = SpatialSource.Ensure(src);
            if (voice != null) voice.ReverbSend = reverbSend;
            return go;
        }
    }
}
