using System;
using PathwayToMiririx.Accessibility;
using PathwayToMiririx.Audio;
using UnityEngine;

namespace PathwayToMiririx.Scenes
{
    /// <summary>
    /// The castle's prelude: the rebels' chant in his head. It rises out of near silence, from
    /// about -28 dB to about -7 dB, over the walk from the border to the gates. It does not come
    /// from a place: it is unspatial, on the Voice bus, with its own echoes and soft drive. The
    /// walk's progress toward the gates clocks it, and MIN_TIME keeps the journey at 45 seconds
    /// at least, whatever the route.
    /// </summary>
    public sealed class ChantInHead : MonoBehaviour
    {
        public static ChantInHead Instance { get; private set; }
        /// <summary>
        /// Holding is true from Begin until the journey fraction _k reaches 0.999 or the gates
        /// slam. It is already true while the chant waits to start and _src is still null.
        /// </summary>
        public static bool Holding => Instance != null && Instance._slamAt < 0 && (Instance._src == null || Instance._k < 0.999f);

        const float DOWN_2DB = 0.7943f;
        /// <summary>
        /// About -28 dB (20·log10 0.0397). END_LEVEL is eleven times this, which gives the rise of
        /// about 21 dB.
        /// </summary>
        const float START_LEVEL = 0.0397150f;
        const float END_LEVEL = 0.4368650f;      // about +21 dB over the journey: about -7 dB at the gate
        const float WET_FROM = 0.15f, WET_TO = 0.70f, FB_FROM = 0.25f, FB_TO = 0.90f;
        const float DELAY_L = 0.42f, DELAY_R = 0.63f;     // the echo times over the walk
        const float FAST_L = 0.07f, FAST_R = 0.105f;      // ...and where they rush to: a panic at the gate
        const float RUSH_LEVEL = 0.6751550f;              // about -3.4 dB as the gates open: the voice rises,
        const float RUSH_WET = 0.9f, RUSH_FB = 0.95f;     // the echoes wetter and denser
        const float RUSH_BOOST = 1.8f;                    // plus a touch of drive into the soft clip

        // the echo delays' targets, in samples (48 kHz)
        volatile float _tL, _tR;
        /// <summary>
        /// These are the delays actually read, in samples. The audio thread glides them toward _tL
        /// and _tR, so a new target never makes the read point jump.
        /// </summary>
        float _dL, _dR;
        /// <summary>
        /// This counts the samples of the 240-sample fade already applied after the slam. Only the
        /// audio thread writes it.
        /// </summary>
        int _fade;
        float _rushAt = -1, _rushLen = 5;
        volatile float _boost = 1;
        const float MIN_TIME = 45f;
        /// <summary>
        /// _t0 stays -1 until the chant clip starts, and OnGUI draws nothing before then. _k keeps
        /// the last journey fraction for Holding.
        /// </summary>
        float _t0 = -1, _k;
        Transform _player;
        float _z0 = float.NaN, _gateZ;
        float _startAt;
        AudioSource _src;
        BoundAudioSource _bound;
        volatile float _wet = WET_FROM, _fb = FB_FROM, _dry = 1f;

        // lines the chant speaks over itself, at these journey fractions
        static readonly (float, string)[] Lines =
        {
            (0.10f, "The worry builds."),
            (0.37f, "The panic peaks."),
            (0.58f, "The heartache tears."),
            (0.86f, "The aching drags."),
        };
        /// <summary>
        /// The index of the next entry in Lines. Each line is spoken once, in order.
        /// </summary>
        int _nextLine;

        // THE VERSE: read aloud once as the chant returns; the lines above wait VERSE_SECONDS
        // for it to finish
        const string VERSE = "The vision stings and clings, and you recall the worst of happenings. The hit is hard, and harder to bear, as Miririx lost its being.";
        const float VERSE_SECONDS = 12.8f;

        // THE BEHEADINGS: eight variants on four pooled players, struck at random over the walk
        // at the chant's own level, and the world flashes with them: frames of the recall
        // (Recall_1..4), rare at first and closer and faster as the gates rise.
        AudioClip[] _hits;
        AudioSource[] _hitSrc;
        BoundAudioSource[] _hitBound;
        /// <summary>
        /// _hitNext is the pool player the next strike takes, in round robin. _lastHit keeps a
        /// variant from playing twice running.
        /// </summary>
        int _hitNext, _lastHit = -1;
        float _hitAt;
        Texture2D[] _frames;
        int _frame = -1, _lastFrame = -1;
        float _flashAt = -1, _flashEnd = -1;
        Texture2D _white;

        // THE SCRAMBLE: the captions break once, SCRAMBLE_LEAD seconds before the gates slam,
        // on the walk's own clock, for SCRAMBLE_MAX seconds: three broken lines, each in its
        // own color, at its own height.
        const float SCRAMBLE_LEAD = 1.2f;
        const float SCRAMBLE_MAX = 2.5f;
        static readonly (string, Color, float)[] Scrambled =
        {
            ("WINS!   ...UNA", new Color(1.00f, 0.16f, 0.12f), 0.200f),   // the top crimson line, broken
            ("ZORC_  LOST!  LOST", new Color(1.00f, 0.72f, 0.18f), 0.420f), // the middle warm line
            ("FROST...  HOPES  REM_IN  MIRIRIX'S", new Color(0.72f, 0.90f, 1.00f), 0.640f),
        };
        const float WORLD_THIN = 0.30f;   // how thin the world's sound gets over the walk

        /// <summary>
        /// Called by the border: he has stopped and decided to go in. The chant starts
        /// <paramref name="startInSeconds"/> from now. <paramref name="gateZ"/> is the gate's
        /// line; once the chant runs, it follows the live value from the castle approach.
        /// </summary>
        public static void Begin(float startInSeconds, float gateZ)
        {
            // Only one chant can exist at a time. A second call changes nothing, even while the
            // first is still waiting to sound.
            if (Instance != null) return;
            var o = new GameObject("ChantInHead");
            // The chant outlives scene loads. It removes itself after the slam, or when its clip
            // is missing.
            UnityEngine.Object.DontDestroyOnLoad(o);
            var c = o.AddComponent<ChantInHead>();
            c._startAt = Time.time + startInSeconds;
            c._gateZ = gateZ;
            Instance = c;
            Debug.Log($"[CHANT] in his head in {startInSeconds:0.0} s; the gate at z {gateZ:0}");
        }

        /// <summary>
        /// CASTLE APPROACH: the gates open, and the chant answers: from this moment the echoes
        /// rush to their panic (much shorter echo times, more wet, more regeneration), over the
        /// seconds the gates take to slam (at least 1.5). Takes the time to the slam.
        /// </summary>
        public static void GateOpening(float secondsToSlam)
        {
            var c = Instance;
            // Ignored before the chant is heard and once the rush has begun, so a repeated call
            // cannot restart the rush.
            if (c == null || c._src == null || c._rushAt >= 0) return;
            c._rushAt = Time.time;
            // For example, a request of 0.5 s still rushes over 1.5 s.
            c._rushLen = Mathf.Max(1.5f, secondsToSlam);
            Debug.Log($"[CHANT] the gates open: the echoes quicken and rise over {c._rushLen:0.0} s");
        }

        /// <summary>
        /// The gates have slammed: the chant AND its echoes stop dead, nothing left in his head
        /// with the gates shut. A clean cut: a few milliseconds' fade in the filter, then the
        /// echo buffers are cleared.
        /// </summary>
        public static void Slam()
        {
            var c = Instance;
            if (c == null) return;
            // If the chant never started there is nothing to fade, so the object goes at once.
            if (c._src == null) { Destroy(c.gameObject); Instance = null; Shambles = 0; Debug.Log("[CHANT] the gate shut before the chant returned"); return; }
            // The audio thread reads _cut. It fades the output over 240 samples (5 ms at 48 kHz)
            // and then keeps the echo buffers cleared. Update stops the source itself a quarter
            // second later.
            c._cut = true;
            // Setting _slamAt turns Holding false and sends Update and OnGUI into their after-slam
            // branches.
            c._slamAt = Time.time;
            Shambles = 0;
            AudioBus.SetWorldThin(1f);   // the world cuts back in with the sound
            if (c._hitSrc != null)
                foreach (var s in c._hitSrc)
                    s.Stop();
            Debug.Log("[CHANT] the gates slam: the chant and its echoes stop dead");
        }
        /// <summary>
        /// Set on the main thread and read once per audio block.
        /// </summary>
        volatile bool _cut;
        float[] _bufL, _bufR;
        int _pos, _lenL, _lenR;
        float _lp1, _lp2;
        float _slamAt = -1;
        float _busySince = -1;
        float _scrambleAt = -1;   // when the captions first broke (the flurry plays once, on the game's clock)

        void Update()
        {
            if (_slamAt >= 0)
            {
                // the voice stops a quarter second after the slam, and the whole thing goes once
                // the scene fader has been busy for a while, or 12 s after the slam at the latest
                if (_src != null && Time.time - _slamAt > 0.25f) { _src.Stop(); _src = null; }
                // Measured in unscaled time, so the wait still runs while game time is slowed or
                // stopped. The 12 s fallback runs on game time.
                if (SceneFader.Busy && _busySince < 0) _busySince = Time.unscaledTime;
                if ((_busySince >= 0 && Time.unscaledTime - _busySince > 1.15f) || Time.time - _slamAt > 12f)
                    UnityEngine.Object.Destroy(gameObject);
                return;
            }
            float t;
            if (_rushAt >= 0)
            {
                // THE RUSH: the echo times collapse from here to the slam (quadratic, glided by
                // the per-sample slew, so the voice never stutters), the wet and the
                // regeneration rise with them, and the level keeps going up to the end.
                float rk = Mathf.Clamp01((Time.time - _rushAt) / _rushLen);
                // For example, halfway through the rush, rk 0.5 gives curve 0.25. The left echo is
                // then 0.42 - 0.25·0.35 = 0.3325 s, which is 15960 samples.
                float curve = rk * rk;
                int SR = 48000;
                _tL = Mathf.Lerp(DELAY_L, FAST_L, curve) * SR;
                _tR = Mathf.Lerp(DELAY_R, FAST_R, curve) * SR;
                // The rush always starts from END_LEVEL, WET_TO and FB_TO, whatever point the walk
                // had reached.
                _bound.SetBaseline(Mathf.Lerp(END_LEVEL, RUSH_LEVEL, rk));
                _wet = Mathf.Lerp(WET_TO, RUSH_WET, rk);
                _fb = Mathf.Lerp(FB_TO, RUSH_FB, rk);
                _boost = Mathf.Lerp(1f, RUSH_BOOST, rk * rk);
                Shambles = 1f;                     // the beheadings resume, and come faster still
                // The strike level is capped at full scale. At rk 1 it would otherwise be 0.675 ×
                // 1.8 = 1.22.
                Strikes(Mathf.Min(1f, Mathf.Lerp(END_LEVEL, RUSH_LEVEL, rk) * _boost));
                AudioBus.SetWorldThin(Mathf.Lerp(WORLD_THIN, 0.18f, rk));   // the world dies into them
                // Values above 1 select the faster branch in Flashes. The argument 1 + rk runs
                // from 1 to 2.
                Flashes(1f + rk);                  // and so does the world: frames race, faster and rawer
                return;
            }
            if (_src == null)
            {
                // Stays silent until the delay given to Begin has passed.
                if (Time.time < _startAt) return;
                var clip = Resources.Load<AudioClip>("Audio/Voice/Flashback/Rebels_Cheer");
                // Without the clip the chant ends, and Instance is cleared so Begin can be called
                // again.
                if (clip == null) { Debug.LogWarning("[CHANT] no chant clip"); Instance = null; Destroy(gameObject); return; }
                const int SR = 48000;
                // These come to 20160 and 30240 samples at 48 kHz.
                int lenL = Mathf.RoundToInt(DELAY_L * SR), lenR = Mathf.RoundToInt(DELAY_R * SR);
                _lenL = lenL; _lenR = lenR;
                // The glide starts at its targets, so the walk opens without a sweep.
                _dL = _tL = lenL; _dR = _tR = lenR;
                // Both lines share the longer length so either tap fits in them. The 4 spare
                // samples keep the longest delay strictly below the buffer length, which Tap
                // relies on.
                _bufL = new float[lenR + 4]; _bufR = new float[lenR + 4];
                _src = gameObject.AddComponent<AudioSource>();
                _src.clip = clip; _src.loop = true; _src.spatialBlend = 0f; _src.playOnAwake = false;
                _bound = gameObject.AddComponent<BoundAudioSource>();
                _bound.Bus = "Voice";
                _bound.SetBaseline(START_LEVEL);
                _src.Play();
                // This hold is released in OnDestroy, whatever ends the chant.
                MasterStage.HoldVoiceLevel = true;
                // the beheadings, four pooled players (they overlap across the walk); eight variants
                _hits = new AudioClip[8];
                int got = 0;
                // Variants that fail to load stay null, and Strikes passes over them.
                for (int v = 0; v < 8; v++) if ((_hits[v] = Resources.Load<AudioClip>($"Audio/Voice/Flashback/Beheading_{v + 1}")) != null) got++;
                _hitSrc = new AudioSource[4];
                _hitBound = new BoundAudioSource[4];
                for (int i = 0; i < 4; i++)
                {
                    var go = new GameObject("Beheading");
                    go.transform.SetParent(transform, false);
                    var a = go.AddComponent<AudioSource>();
                    a.spatialBlend = 0f; a.playOnAwake = false; a.loop = false;
                    var b = go.AddComponent<BoundAudioSource>();
                    b.Bus = "Voice";
                    b.SetBaseline(START_LEVEL);
                    _hitSrc[i] = a; _hitBound[i] = b;
                }
                // The first strike comes after 1.5 to 3 s, and the first flash after 4 to 7 s.
                _hitAt = Time.time + UnityEngine.Random.Range(1.5f, 3f);
                _frames = new Texture2D[4];
                for (int f = 0; f < 4; f++) _frames[f] = Resources.Load<Texture2D>($"Visual/Recall_{f + 1}");
                _flashAt = Time.time + UnityEngine.Random.Range(4f, 7f);
                Debug.Log($"[CHANT] beheadings ready: {got} of 8");
                var p = GameObject.FindGameObjectWithTag("Player");
                _player = p != null ? p.transform : null;
                _z0 = _player != null ? _player.position.z : _gateZ - 30f;   // where he decided, or 30 m short of the gate
                _t0 = Time.time;
                Debug.Log($"[CHANT] the chant returns, in his head, at z {_z0:0}");
                Speech.Say(VERSE);
            }
            // Read every frame, so a gate line that moves during the walk is followed.
            _gateZ = CastleApproachController.GateZNow();   // live: the gate line follows the approach's current setting
            // the journey: whichever is further along, the walk's own progress toward the gates
            // or the clock's MIN_TIME: a fast traveller still hears the whole rise
            float progress = _player != null ? (_player.position.z - _z0) / Mathf.Max(5f, _gateZ - _z0) : 0f;
            // Thirty seconds in, the clock gives 30/45 = 0.67, so k is 0.67 even at z 40. A walker
            // faster than the clock gets the walk's value instead.
            float k = Mathf.Max(Mathf.Clamp01(progress), Mathf.Clamp01((Time.time - _t0) / MIN_TIME));
            _k = k;
            // SmoothStep eases both ends of the rise: k 0.5 stays 0.5, and k 0.25 becomes about
            // 0.16.
            float ek = Mathf.SmoothStep(0f, 1f, k);
            _bound.SetBaseline(Mathf.Lerp(START_LEVEL, END_LEVEL, ek));
            _wet = Mathf.Lerp(WET_FROM, WET_TO, ek);
            // Squared, so regeneration stays low for most of the walk and climbs near the gate.
            // For example, ek 0.5 gives a feedback of 0.41.
            _fb = Mathf.Lerp(FB_FROM, FB_TO, ek * ek);
            Shambles = ek;
            Strikes(Mathf.Lerp(START_LEVEL, END_LEVEL, ek));
            // one voice, one loop, and the world's sound thins around it as it rises
            AudioBus.SetWorldThin(Mathf.Lerp(1f, WORLD_THIN, ek));
            Flashes(ek);
            // No line is spoken within VERSE_SECONDS of the chant's start. The loop catches up in
            // order on every mark k has passed.
            while (_nextLine < Lines.Length && k >= Lines[_nextLine].Item1 && Time.time - _t0 >= VERSE_SECONDS)
            { string line = Lines[_nextLine++].Item2; Speech.Say(line); Debug.Log($"[CHANT] \"{line}\" at {k:0.00} of the way"); }
        }

        void Strikes(float level)
        {
            if (_hitSrc == null) return;
            // The strike players follow the chant's level between hits as well.
            foreach (var b in _hitBound) b.SetBaseline(level);
            if (Time.time < _hitAt) return;
            int i; int tries = 0;
            do { i = UnityEngine.Random.Range(0, _hits.Length); }
            while ((i == _lastHit || _hits[i] == null) && _hits.Length > 1 && Array.Exists(_hits, h => h != null) && ++tries < 64);
            if (_hits[i] == null) return;   // no variants loaded: do not disturb the held timing
            _lastHit = i;
            // Round robin over four players, so a fifth strike within one clip's length cuts off
            // the oldest.
            var src = _hitSrc[_hitNext];
            _hitNext = (_hitNext + 1) % _hitSrc.Length;
            src.clip = _hits[i];
            src.pitch = UnityEngine.Random.Range(0.93f, 1.04f);
            src.panStereo = UnityEngine.Random.Range(-0.35f, 0.35f);
            src.Play();
            // For example, a level of 0.4369 logs as -7.2 dB. The floor keeps Log10 off zero, at
            // -100 dB.
            Debug.Log($"[CHANT] strike {i + 1} at {20f * Mathf.Log10(Mathf.Max(level, 1e-5f)):0.0} dB");
            _hitAt = Time.time + UnityEngine.Random.Range(1.4f, 2.8f);
        }

        void Flashes(float k)
        {
            if (_frames == null || Time.time < _flashAt) return;
            int f; int tries = 0;
            do { f = UnityEngine.Random.Range(0, _frames.Length); }
            while ((f == _lastFrame || _frames[f] == null) && ++tries < 12);
            // If no frame loaded, _flashAt is left as it is, so the next frame tries again.
            if (_frames[f] == null) return;
            _frame = _lastFrame = f;
            // A k above 1 marks the rush, which gets shorter holds.
            float hold = k > 1f ? UnityEngine.Random.Range(0.08f, 0.14f) : UnityEngine.Random.Range(0.12f, 0.22f);
            _flashEnd = Time.time + hold;
            _flashAlpha = Mathf.Lerp(0.35f, 0.9f, Mathf.Clamp01(k));
            // Over the walk the gap shrinks from 7 s to 1.4 s, and in the rush from 1.1 s to 0.35
            // s. Each gap is then varied by up to 30% either way.
            float gap = k > 1f ? Mathf.Lerp(1.1f, 0.35f, k - 1f) : Mathf.Lerp(7f, 1.4f, k);
            _flashAt = Time.time + gap * UnityEngine.Random.Range(0.7f, 1.3f);
        }

        float _flashAlpha;

        void OnGUI()
        {
            // A 1×1 white texture, tinted black by GUI.color for the after-slam screen.
            if (_white == null) { _white = new Texture2D(1, 1); _white.SetPixel(0, 0, Color.white); _white.Apply(); }
            var full = new Rect(0, 0, Screen.width, Screen.height);
            Color prev = GUI.color;
            GUI.depth = -1000;   // in front of the other overlays
            if (_slamAt >= 0) { GUI.color = Color.black; GUI.DrawTexture(full, _white); GUI.color = prev; return; }   // the gates have shut: the world goes dark
            if (_t0 < 0) return;
            float T = Time.time - _t0;
            // THE SCRAMBLE: the captions break into their three lines SCRAMBLE_LEAD seconds
            // before the gates slam (Scrambled above): each in its own color, with six circling
            // echoes around a jittering core, fading in over the first 0.12 s, on the walk's
            // clock
            if (_rushAt >= 0 && _rushAt + _rushLen - Time.time <= SCRAMBLE_LEAD)
            {
                // The start is set only once, so the flurry does not restart while the condition
                // keeps holding.
                if (_scrambleAt < 0) { _scrambleAt = Time.time; Debug.Log("[CHANT] the chant's captions flash, broken"); }
                float st = Time.time - _scrambleAt;
                if (st < SCRAMBLE_MAX)
                {
                    // Rises from 0 to 1 over the first 0.12 s.
                    float gt = Mathf.Clamp01(st / 0.12f);
                    int gfs = Mathf.RoundToInt(Screen.height * 0.085f);
                    var gst = new GUIStyle(GUI.skin.label) { fontSize = gfs, alignment = TextAnchor.MiddleCenter, wordWrap = false, fontStyle = FontStyle.Bold, richText = false };
                    foreach (var (text, col, fy) in Scrambled)
                    {
                        var gr = new Rect(0, Screen.height * fy, Screen.width, gfs * 1.5f);
                        for (int h = 0; h < 6; h++)   // circling echoes of the words themselves
                        {
                            // 1.047 rad is a sixth of a turn, so the six copies ring the line.
                            // They turn at 3 rad/s on a radius of 9% of the font size.
                            float ang = h * 1.047f + Time.time * 3f, rad = gfs * 0.09f;
                            GUI.color = new Color(col.r, col.g, col.b, 0.16f * gt);
                            GUI.Label(new Rect(gr.x + Mathf.Cos(ang) * rad, gr.y + Mathf.Sin(ang) * rad, gr.width, gr.height), text, gst);
                        }
                        // the core, knocked off its line at random (the glitch)
                        float ox = UnityEngine.Random.Range(-1f, 1f) * gfs * 0.05f, oy = UnityEngine.Random.Range(-1f, 1f) * gfs * 0.04f;
                        GUI.color = new Color(col.r, col.g, col.b, 0.6f * gt);
                        GUI.Label(new Rect(gr.x + ox, gr.y + oy, gr.width, gr.height), text, gst);
                    }
                    GUI.color = prev;
                }
            }
            // the flashback's frame: a frozen heartbeat, faster and rawer toward the end
            if (_frame >= 0 && Time.time < _flashEnd) { GUI.color = new Color(1f, 0.55f, 0.45f, _flashAlpha); GUI.DrawTexture(full, _frames[_frame], ScaleMode.ScaleAndCrop); GUI.color = prev; }
            // the title: "PAINFUL RECALL", crimson with a black outline; it eases in over the
            // walk's first 1.5 s, holds until 6.5 s, and fades out over the next two
            float a = T < 1.5f ? T / 1.5f : (T < 6.5f ? 1f : 1f - (T - 6.5f) / 2f);
            // For example, T 7.5 gives an alpha of 0.5. Past 8.5 s the alpha is negative, and this
            // check skips it.
            if (a > 0f)
            {
                int fs = Mathf.RoundToInt(Screen.height * 0.11f);   // ~130 px on a 1152 line screen: a title, not a subtitle
                var style = new GUIStyle(GUI.skin.label) { fontSize = fs, alignment = TextAnchor.MiddleCenter, wordWrap = false, fontStyle = FontStyle.Bold, richText = false };
                var r = new Rect(0, Screen.height * 0.30f, Screen.width, fs * 1.6f);
                GUI.color = new Color(0f, 0f, 0f, 0.85f * a);                  // the outline lifts the crimson anywhere in the scene
                // The outline is eight offset copies, at least 2 px out. A font size of 127 gives
                // 5 px.
                int o = Mathf.Max(2, fs / 22);
                for (int ox = -1; ox <= 1; ox++)
                    for (int oy = -1; oy <= 1; oy++)
                        if (ox != 0 || oy != 0) GUI.Label(new Rect(r.x + ox * o, r.y + oy * o, r.width, r.height), "PAINFUL RECALL", style);
                GUI.color = new Color(0.78f, 0.08f, 0.06f, a);
                GUI.Label(r, "PAINFUL RECALL", style);
                GUI.color = prev;
            }
        }

        /// <summary>The mono low-passed voice, its cross-fed stereo echoes and the soft clip after them.</summary>
        void OnAudioFilterRead(float[] data, int channels)
        {
            if (_bufL == null) return;
            int frames = data.Length / channels, len = _bufL.Length;
            // Once the fade is done, every block is silence and the echo buffers stay cleared, so
            // nothing rings on.
            if (_cut && _fade >= 240) { Array.Clear(data, 0, data.Length); Array.Clear(_bufL, 0, len); Array.Clear(_bufR, 0, len); return; }
            // The parameters are read once per block, so a whole block uses one set of values even
            // if the main thread writes during it.
            float wet = _wet, fb = _fb, tL = _tL, tR = _tR, boost = _boost; bool cut = _cut;
            for (int i = 0; i < frames; i++)
            {
                int o = i * channels;
                // Mixes the first two channels down to mono.
                float x = channels > 1 ? (data[o] + data[o + 1]) * 0.5f : data[o];
                // Two one-pole low-passes in series, each with coefficient 0.35, darken the voice
                // before the echoes.
                _lp1 += 0.35f * (x - _lp1); _lp2 += 0.35f * (_lp1 - _lp2);
                float m = _lp2;
                // The slew is 0.0006 per sample, so about 1667 samples (35 ms at 48 kHz) cover 63%
                // of a change.
                _dL += (tL - _dL) * 0.0006f;
                _dR += (tR - _dR) * 0.0006f;
                float dl = Tap(_bufL, _dL, len), dr = Tap(_bufR, _dR, len);
                // The dry voice enters only the left line. The left tap feeds the right line and
                // the right tap feeds back into the left, each scaled by fb. One 1.05 s round trip
                // therefore keeps fb² of the signal: 0.81 at FB_TO and 0.90 at RUSH_FB, so it
                // always decays.
                _bufL[_pos] = m + dr * fb;
                _bufR[_pos] = dl * fb;
                _pos = (_pos + 1) % len;
                float outL = Soft((m + dl * wet) * boost), outR = Soft((m + dr * wet) * boost);
                if (cut)   // the gates have come down: 240 samples out
                {
                    // The gain falls from 1 to 0 over 240 samples and then stays at 0.
                    float g = 1f - (_fade / 240f); if (_fade < 240) _fade++;
                    outL *= g; outR *= g;
                }
                // Tiny filter states are flushed to zero so denormal numbers don't slow the audio
                // thread.
                if (Mathf.Abs(_lp1) < 1e-20f) _lp1 = 0f;
                if (Mathf.Abs(_lp2) < 1e-20f) _lp2 = 0f;
                data[o] = outL;
                if (channels > 1) data[o + 1] = outR;
            }
        }

        float Tap(float[] buf, float delay, int len)
        {
            // Reads delay samples behind the write point, wrapped around. The delay must stay
            // below len.
            float p = _pos - delay;
            if (p < 0) p += len;
            // Linear interpolation between neighbouring samples, since the glided delay is
            // fractional.
            int n = (int)p; float f = p - n; n %= len;
            int m = (n + 1) % len;
            return buf[n] + (buf[m] - buf[n]) * f;
        }

        /// <summary>
        /// A tanh-like rational curve with slope 1 at zero. At ±3 it reaches exactly ±1 (3·36/108),
        /// so the clamp joins it without a step.
        /// </summary>
        static float Soft(float x) { if (x > 3f) return 1f; if (x < -3f) return -1f; float x2 = x * x; return x * (27f + x2) / (27f + 9f * x2); }

        void OnDestroy()
        {
            MasterStage.HoldVoiceLevel = false;
            AudioBus.SetWorldThin(1f);   // the world comes back whatever ended the walk
            // Only the live instance clears the shared state.
            if (Instance == this) { Instance = null; Shambles = 0; }
        }

        /// <summary>The beheadings' shambles, 0 quiet at the border to 1 as the gates rise.</summary>
        public static float Shambles { get; private set; }
    }
}
