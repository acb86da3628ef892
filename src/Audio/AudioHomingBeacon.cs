using UnityEngine;

namespace PathwayToMiririx.Audio
{
    /// <summary>
    /// A world-fixed beacon that tells the player which direction to walk.
    ///
    /// Pings fire only while the player faces the beacon, at a cadence that is
    /// faster when the player is nearer, and louder when the player's forward
    /// direction points straight at it. Distance also muffles the sound through
    /// a low-pass filter.
    /// </summary>
    [RequireComponent(typeof(AudioSource))]
    public sealed class AudioHomingBeacon : MonoBehaviour
    {
        [Header("Cue")]
        [Tooltip("The audio clip to play as a homing ping. Discrete, not looped.")]
        public AudioClip Clip;
        /// <summary>Sound arbitration: stay silent unless this item holds
        /// the turn.</summary>
        public bool TakesTurns;

        [Tooltip("BoundAudioSource bus for volume routing (default: SFX).")]
        public string AudioBusName = "SFX";

        [Header("Volume")]
        [Tooltip("Baseline volume when the player is inside the facing cone but not aimed straight at the beacon.")]
        public float VolumeBase = 0.35f;
        [Tooltip("Extra volume added when the player is aimed straight at the beacon (climax = dot^ClimaxExponent).")]
        public float VolumeFacingBoost = 0.25f;
        [Tooltip("Exponent applied to the facing dot product before boosting volume. Higher = narrower peak.")]
        public float ClimaxExponent = 2.5f;

        [Header("Cadence (seconds)")]
        [Tooltip("Minimum interval between pings when the player is at zero distance (near-persistent).")]
        public float MinInterval = 1.0f;
        [Tooltip("Maximum interval when the player is at MaxDistanceForLerp or beyond.")]
        public float MaxInterval = 2.6f;
        [Tooltip("Distance at which the far-end cadence + far-end muffle apply. Beyond this, values clamp.")]
        public float MaxDistanceForLerp = 30f;
        [Tooltip("Random jitter added to the interval, scaled by distance (0 close, full far).")]
        public float JitterMaxSeconds = 0.6f;

        [Header("Facing gate")]
        [Tooltip("dot(playerForward, dirToBeacon) must exceed this for pings to fire. 0.30 ≈ 72° off-axis cone.")]
        public float FacingConeDot = 0.30f;

        [Header("Distance rolloff (AudioSource)")]
        [Tooltip("Full-volume sphere radius around the beacon. Larger = beacon stays loud further away. Bumped 10→16 on 2026-09-14 after horn was overpowered by castle music.")]
        public float SourceMinDistance = 16f;
        public float SourceMaxDistance = 130f;

        [Header("Muffle (low-pass filter)")]
        [Tooltip("Add an AudioLowPassFilter and drive its cutoff by distance.")]
        public bool UseLowPass = true;
        public float MuffleCutoffFar = 1400f;     // Hz at MaxDistanceForLerp+
        public float MuffleCutoffClose = 22000f;  // Hz at 0 (essentially off for playback)

        [Header("Optional music duck")]
        [Tooltip("If set, this music BoundAudioSource is ducked (lowered baseline) as the player nears the beacon.")]
        public BoundAudioSource DuckMusicSource;
        [Tooltip("Music baseline when the player is far from the beacon. Lowered again 2026-09-14 (0.55→0.32) — user wants music as background under the environment, not competing with cues.")]
        public float MusicFarLevel = 0.32f;
        [Tooltip("Music baseline when the player is at the beacon. Lowered further to 0.10 so the horn owns the soundstage near the door.")]
        public float MusicCloseLevel = 0.20f;

        // --- runtime state -----------------------------------------------------
        AudioSource _audio;
        BoundAudioSource _bound;       // routes the beacon through a volume bus
        AudioLowPassFilter _lowPass;
        Transform _player;
        float _nextPingTime;
        bool _wasFacing;

        /// <summary>
        /// Start runs after every Awake, so these distances are set again just before
        /// NaturalRolloff.Apply.
        /// </summary>
        void Start()
        { _audio.minDistance = SourceMinDistance; _audio.maxDistance = SourceMaxDistance; NaturalRolloff.Apply(_audio); }

        void Awake()
        {
            _audio = GetComponent<AudioSource>();
            _audio.spatialBlend = 1f; // 3D
            _audio.rolloffMode = AudioRolloffMode.Logarithmic;
            _audio.minDistance = SourceMinDistance;
            _audio.maxDistance = SourceMaxDistance;
            _audio.loop = false;
            _audio.playOnAwake = false;
            _audio.volume = VolumeBase;
            _audio.spatialize = true; _audio.spatializePostEffects = false;

            // An existing BoundAudioSource is reused. Its baseline is overwritten every Update by
            // the facing boost.
            _bound = GetComponent<BoundAudioSource>();
            if (_bound == null) _bound = gameObject.AddComponent<BoundAudioSource>();
            _bound.Bus = AudioBusName;
            _bound.SetBaseline(VolumeBase);

            // UseLowPass is read only here, so changing it later has no effect. The cutoff stays
            // at the far, muffled value until the first Update.
            if (UseLowPass)
            {
                _lowPass = GetComponent<AudioLowPassFilter>();
                if (_lowPass == null) _lowPass = gameObject.AddComponent<AudioLowPassFilter>();
                _lowPass.cutoffFrequency = MuffleCutoffFar;
                _lowPass.lowpassResonanceQ = 1f;
            }

            SourceGain.Add(_audio, 6f);
            SpatialSource.Ensure(_audio);
        }

        void Update()
        {
            // Keep the source's clip in sync with Clip.
            if (Clip != null && _audio.clip != Clip) _audio.clip = Clip;
            if (_audio.clip == null) return;
            // While another item holds the turn nothing updates, _wasFacing included. Regaining
            // the turn therefore pings only once the old schedule has passed.
            if (TakesTurns && !ItemSoundTurns.HasTurn(transform)) return;

            // Resolve the player by tag.
            if (_player == null)
            {
                var p = GameObject.FindGameObjectWithTag("Player");
                if (p == null) return;
                _player = p.transform;
            }

            // Points from the player to the beacon, flattened. Example: 15 units away with
            // MaxDistanceForLerp 30 gives distT 0.5, a 1.8 s base interval, up to 0.3 s of jitter
            // and an 11700 Hz cutoff.
            var playerToBeacon = transform.position - _player.position;
            playerToBeacon.y = 0f; // horizontal-only gate; don't let a step up/down change the cadence
            float dist = playerToBeacon.magnitude;
            float distT = Mathf.Clamp01(dist / MaxDistanceForLerp);

            Vector3 toBeacon;
            float facingDot;
            // Standing on the beacon counts as facing it straight on, which also avoids dividing
            // by zero.
            if (dist < 0.0001f) { toBeacon = Vector3.zero; facingDot = 1f; }
            else
            {
                toBeacon = playerToBeacon / dist;
                var playerForward = _player.forward; playerForward.y = 0f; playerForward.Normalize();
                facingDot = Vector3.Dot(playerForward, toBeacon);
            }
            // Volume, muffle and the music duck below are set before the facing gate, so they
            // track the player even while the beacon is silent.
            bool facing = facingDot >= FacingConeDot;

            // Climax boost: pow curve so the "right direction" hit is sharp, not gradual.
            float climax = Mathf.Pow(Mathf.Max(0f, facingDot), ClimaxExponent);
            // Example: dot 1 gives 0.35 + 0.25 = 0.6. Dot 0.3 gives 0.3^2.5 ≈ 0.05, so about 0.36.
            // With the beacon behind the player the boost is 0.
            if (_bound != null) _bound.SetBaseline(VolumeBase + VolumeFacingBoost * climax);

            // Muffle: close to neutral, far away muffled
            if (_lowPass != null)
                _lowPass.cutoffFrequency = Mathf.Lerp(MuffleCutoffClose, MuffleCutoffFar, distT);

            // Duck music as player approaches
            if (DuckMusicSource != null)
                DuckMusicSource.SetBaseline(Mathf.Lerp(MusicCloseLevel, MusicFarLevel, distT) * MusicPlayer.Level);

            // Only sound pings when facing.
            if (!facing) { _wasFacing = false; return; }

            var baseInterval = Mathf.Lerp(MinInterval, MaxInterval, distT);
            float jitter = Random.Range(0f, JitterMaxSeconds) * distT;
            float nextInterval = baseInterval + jitter;

            // Turning to face the beacon pings at once. Turning away clears the flag, so each new
            // facing starts with a ping.
            if (!_wasFacing)
            {
                _audio.Play();
                _nextPingTime = Time.time + nextInterval;
                _wasFacing = true;
                return;
            }

            if (Time.time >= _nextPingTime)
            {
                _audio.Play();
                _nextPingTime = Time.time + nextInterval;
                return;
            }

            // Re-aim the schedule: only shorten it, never extend it, so
            // approaching the beacon quickens the pings.
            float proposed = Time.time + nextInterval;
            if (_nextPingTime > proposed) _nextPingTime = proposed;
        }
    }
}
