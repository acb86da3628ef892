using UnityEngine;

namespace PathwayToMiririx.Audio
{
    /// <summary>
    /// AudioSource whose volume is owned by an AudioBus. Attach next to any AudioSource whose
    /// level should follow the bus. The source's baseline is the Inspector value at Awake;
    /// the runtime volume is baseline * bus multiplier, recomputed whenever the bus changes.
    ///
    /// Bus is mutable so the same component can retarget.
    /// </summary>
    [RequireComponent(typeof(AudioSource))]
    public sealed class BoundAudioSource : MonoBehaviour
    {
        [SerializeField] string bus = "SFX";
        /// <summary>Reassigning applies immediately.</summary>
        public string Bus { get => bus; set { bus = value; Apply(); } }

        AudioSource _src;
        float _baseline = 1f;

        /// <summary>Loudness before the bus is applied.</summary>
        public float Baseline => _baseline;

        /// <summary>
        /// Sets the loudness before the bus is applied, and applies it. Negative values count as 0.
        /// </summary>
        public void SetBaseline(float baselineLinear)
        {
            // Clamped because a negative baseline would make volume and gainBoost meaningless.
            _baseline = Mathf.Max(0f, baselineLinear);
            Apply();
        }

        /// <summary>Keep this source out of world-mix reduction.</summary>
        public bool IgnoreWorldThin;

        void Awake()
        {
            // Whatever volume the source has before this component is added becomes the baseline.
            _src = GetComponent<AudioSource>();

            // So the loudness it was given in the Inspector becomes the baseline.
            _baseline = _src.volume;
        }

        void Start()
        {
            // 2D voices get no reverb-zone mix.
            if (_src != null && _src.spatialBlend < 0.5f) _src.reverbZoneMix = 0f;
        }

        void OnEnable()
        {
            // Applying on enable picks up bus changes made while disabled. Every subscription here
            // is removed in OnDisable.
            Apply();
            AudioBus.VolumeChanged += OnBusVolumeChanged;
            AudioBus.MutedChanged += OnBusVolumeChanged;
            AttentionFocus.Changed += OnFocusChanged;
            AudioBus.WorldThinChanged += OnWorldThin;
        }

        /// <summary>
        /// Applies only when thinning affects this bus.
        /// </summary>
        void OnWorldThin() { if (!IgnoreWorldThin && AudioBus.Thins(bus)) Apply(); }

        void OnFocusChanged() { if (AttentionFocus.Ducks(bus)) Apply(); }

        void OnDisable()
        {
            AudioBus.VolumeChanged -= OnBusVolumeChanged;
            AudioBus.MutedChanged -= OnBusVolumeChanged;
            AttentionFocus.Changed -= OnFocusChanged;
            AudioBus.WorldThinChanged -= OnWorldThin;
        }

        void OnBusVolumeChanged(string changedBus, float _)
        {
            // The handler receives events for every bus and filters to its own.
            if (changedBus == bus) Apply();
        }

        /// <summary>Stops the source if it is playing.</summary>
        public void StopSpeech()
        {
            if (_src != null && _src.isPlaying) _src.Stop();
        }

        void Apply()
        {
            if (_src == null) return;
            // Example: baseline 0.5 with multiplier 3 gives v = 1.5, so volume is 1 and gainBoost
            // 1.5. With v at or below 1, gainBoost stays 1.
            float v = _baseline * AudioBus.GetLinearMultiplier(bus);
            if (!IgnoreWorldThin && AudioBus.Thins(bus)) v *= AudioBus.WorldThin;

            // Source volume is clamped to [0,1]; anything beyond goes to gainBoost.
            _src.volume = Mathf.Min(1f, v);
            _src.gainBoost = Mathf.Max(1f, v);

            // Width and isSpeech are recomputed from the bus on every Apply.
            _src.stereoWidth = AudioBus.WidthFor(bus);

            _src.isSpeech = bus == "Voice";
        }
    }
}
