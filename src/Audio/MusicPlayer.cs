/*
 * A persistent, hidden music player created before the first scene loads. It has two non-spatial
 * AudioSources, each with a BoundAudioSource on the Music bus, and levels are set through
 * SetBaseline. _primary is the audible deck and _secondary the incoming one. Each finished
 * crossfade stops the old deck and swaps the roles, so every method works through the roles rather
 * than DeckA and DeckB. The target level is the scene level times an optional settle factor.
 * _state chooses each frame between idle ticking, which schedules loop seams, and crossfade
 * ticking.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PathwayToMiririx.Audio
{
    /// <summary>Plays the music on two decks: a track loops by crossfading into itself, a switch is an
    /// equal-power crossfade, and the level can settle down after a delay. Quieter outside the splash
    /// and start menu.</summary>
    public sealed class MusicPlayer : MonoBehaviour
    {
        private const float EXPLORE_LEVEL = 0.8f;
        private float _settleDelay;
        private float _outLevel;                 // the outgoing deck's level when a switch began
        private AudioSource _deckA;
        private AudioSource _deckB;
        private BoundAudioSource _boundA;
        private BoundAudioSource _boundB;
        private AudioSource _primary;
        private AudioSource _secondary;
        private BoundAudioSource _primaryBound;
        private BoundAudioSource _secondaryBound;
        private FadeState _state;
        private float _fadeStart;
        private float _fadeDuration;

        public static MusicPlayer Instance { get; private set; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Bootstrap()
        {
            // HideAndDontSave with DontDestroyOnLoad keeps the player across scene loads and out
            // of the hierarchy. Instance is set here, before the first scene's objects awake.
            var go = new GameObject("[MusicPlayer]") { hideFlags = HideFlags.HideAndDontSave };
            DontDestroyOnLoad(go);
            Instance = go.AddComponent<MusicPlayer>();
        }

        public static float Level
        {
            get
            {
                string scene = SceneManager.GetActiveScene().name;
                // Full level on Splash and StartMenu, 0.8 everywhere else.
                return scene == "Splash" || scene == "StartMenu" ? 1f : EXPLORE_LEVEL;
            }
        }

        private void OnEnable() => SceneManager.sceneLoaded += OnSceneLoaded;
        private void OnDisable() => SceneManager.sceneLoaded -= OnSceneLoaded;

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Reapplies the level after a scene change, so a playing track moves between 1 and
            // 0.8. During a fade TickCrossfade recomputes its levels itself.
            if (_state == FadeState.None && _primary != null && _primary.isPlaying)
                _primaryBound.SetBaseline(Lvl);
        }

        /// <summary>After delaySeconds, eases the level to toFraction of itself over overSeconds.</summary>
        public void SettleAfter(float delaySeconds, float toFraction, float overSeconds)
        {
            // A non-negative _settleStart enables SettleFactor. Play and SwitchTo set it back to
            // -1, which cancels any settle.
            _settleStart = Time.unscaledTime;
            _settleDelay = Mathf.Max(0f, delaySeconds);
            _settleOver = Mathf.Max(0.01f, overSeconds);
            _settleTo = Mathf.Clamp01(toFraction);
        }

        private float SettleFactor
        {
            get
            {
                if (_settleStart < 0f) return 1f;
                // Example: delay 5, over 4, to 0.5. At 7 s in, t = 0.5 and the smoothstep leaves
                // it at 0.5, so the factor is 0.75.
                float t = Mathf.Clamp01((Time.unscaledTime - _settleStart - _settleDelay) / _settleOver);
                t = t * t * (3f - 2f * t);
                return Mathf.Lerp(1f, _settleTo, t);
            }
        }

        /// <summary>
        /// Stays true until 0.1 s past the end of the ease, so TickIdle keeps pushing the level
        /// until it reaches the final fraction.
        /// </summary>
        private bool Settling => _settleStart >= 0f && Time.unscaledTime < _settleStart + _settleDelay + _settleOver + 0.1f;

        private float Lvl => Level * SettleFactor;

        public string Describe()
        {
            if (_primary == null || _primary.clip == null || !_primary.isPlaying) return "none";
            return $"{_primary.clip.name} level={Lvl:0.00}";
        }

        private void Awake()
        {
            // Deck A starts as primary; the roles change after every completed crossfade.
            _deckA = MakeDeck("DeckA", out _boundA);
            _deckB = MakeDeck("DeckB", out _boundB);
            _primary = _deckA;
            _secondary = _deckB;
            _primaryBound = _boundA;
            _secondaryBound = _boundB;
        }

        private AudioSource MakeDeck(string name, out BoundAudioSource bound)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform);
            var src = go.AddComponent<AudioSource>();
            src.playOnAwake = false;
            src.loop = false;
            src.spatialBlend = 0f;
            src.volume = 0f;
            bound = go.AddComponent<BoundAudioSource>();
            bound.Bus = "Music";
            bound.SetBaseline(0f);
            return src;
        }

        public bool IsPlayingClip(AudioClip clip) => _primary != null && _primary.clip == clip && _primary.isPlaying;

        public AudioClip CurrentClip => _primary != null ? _primary.clip : null;

        public void RestorePrimaryVolume()
        {
            if (_primaryBound != null) _primaryBound.SetBaseline(Lvl);
        }

        /// <summary>Starts a clip at once, from the top, dropping any fade in progress.</summary>
        public void Play(AudioClip clip)
        {
            // A null clip is ignored and the current music keeps playing.
            if (clip == null) return;
            _state = FadeState.None;
            _secondary.Stop();
            _secondaryBound.SetBaseline(0f);
            _settleStart = -1f;
            _primary.clip = clip;
            _primary.time = 0f;
            _primaryBound.SetBaseline(Level);
            _primary.Play();
        }

        /// <summary>Crossfades to a new clip, or to silence when it is null.</summary>
        public void SwitchTo(AudioClip newClip)
        {
            // Asking for the track already playing, or the one already fading in, does nothing, so
            // repeated calls don't restart the fade. A null clip fades the primary to silence and
            // leaves an empty, stopped primary.
            if (newClip != null && _primary.clip == newClip && _primary.isPlaying) return;
            if (_state == FadeState.Switching && _secondary.clip == newClip) return;
            // Freezes the outgoing level at the moment of the switch; TickCrossfade fades out from
            // this value.
            _outLevel = Lvl;
            _settleStart = -1f;
            _secondary.clip = newClip;
            _secondary.time = 0f;
            if (newClip != null) _secondary.Play();
            _secondaryBound.SetBaseline(0f);
            _state = FadeState.Switching;
            _fadeStart = Time.time;
            _fadeDuration = switchCrossfadeSeconds;
        }

        private void Update()
        {
            // AttentionFocus.Tick runs once per frame from here, before the fade state is handled.
            AttentionFocus.Tick();
            switch (_state)
            {
                case FadeState.None: TickIdle(); break;
                case FadeState.Looping:
                case FadeState.Switching: TickCrossfade(); break;
            }
        }

        private void TickIdle()
        {
            if (_primary.clip == null || !_primary.isPlaying) return;
            if (Settling) _primaryBound.SetBaseline(Lvl);
            // near the end, the same clip starts over on the other deck
            if (_primary.clip.length - _primary.time <= loopCrossfadeSeconds)
            {
                _secondary.clip = _primary.clip;
                _secondary.time = 0f;
                _secondary.Play();
                _secondaryBound.SetBaseline(0f);
                _state = FadeState.Looping;
                _fadeStart = Time.time;
                _fadeDuration = loopCrossfadeSeconds;
            }
        }

        private void TickCrossfade()
        {
            // Equal-power gains: at t = 0.5 both are cos 45° ≈ 0.707, so their squares sum to 1
            // and loudness holds steady.
            float t = Mathf.Clamp01((Time.time - _fadeStart) / Mathf.Max(0.01f, _fadeDuration));
            float outGain = Mathf.Cos(t * Mathf.PI * 0.5f);   // equal power
            float inGain = Mathf.Sin(t * Mathf.PI * 0.5f);
            // A loop seam fades out at the live level, while a switch fades from the level frozen
            // in SwitchTo.
            float outLevel = _state == FadeState.Switching ? _outLevel : Lvl;
            _primaryBound.SetBaseline(outGain * outLevel);
            _secondaryBound.SetBaseline(inGain * Lvl);
            if (t >= 1f)
            {
                // The old deck is stopped and silenced. Then the decks and their bound components
                // are swapped together, so _primary and _primaryBound stay on the same deck.
                _primary.Stop();
                _primaryBound.SetBaseline(0f);
                var deck = _primary;
                _primary = _secondary;
                _secondary = deck;
                var bound = _primaryBound;
                _primaryBound = _secondaryBound;
                _secondaryBound = bound;
                _primaryBound.SetBaseline(Lvl);
                _state = FadeState.None;
            }
        }

        [SerializeField]
        public float loopCrossfadeSeconds = 0.12f;
        [SerializeField]
        public float switchCrossfadeSeconds = 1.2f;
        /// <summary>
        /// -1 means no settle is in progress.
        /// </summary>
        private float _settleStart = -1f;
        private float _settleOver = 1f;
        private float _settleTo = 1f;

        private enum FadeState
        {
            None,
            Looping,
            Switching,
        }
    }
}
