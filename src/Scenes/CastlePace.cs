using PathwayToMiririx.Accessibility;
using PathwayToMiririx.Audio;
using PathwayToMiririx.Game;
using UnityEngine;

namespace PathwayToMiririx.Scenes
{
    /// <summary>
    /// Chooses one of three values by the player's GamePace setting.
    /// </summary>
    public static class CastlePace
    {
        /// <summary>
        /// Gentle and Relaxed are named. Every other level gets the fast value.
        /// </summary>
        public static float Pick(float gentle, float relaxed, float fast)
            => GamePace.Current switch
            {
                GamePace.Level.Gentle => gentle,
                GamePace.Level.Relaxed => relaxed,
                _ => fast,
            };
    }

    /// A creature in the loot chamber that RUNS from the player, a little
    /// faster than the player walks.
    ///
    /// It stays on a fixed RECTANGULAR CIRCUIT near the wall it walks:
    /// a) half the time it circles anticlockwise, the other half clockwise.
    /// b) when the player rushes it from close by and it is heading toward
    ///    them, it turns away; a player standing ahead of it on the lap makes
    ///    it turn too, held back by a cooldown.
    /// c) it always keeps moving - finishing a lap it simply turns and goes
    ///    back the other way rather than ever waiting at a corner.
    ///
    /// The catch takes the player close, facing it, and having just stepped
    /// up to it.
    ///
    /// Moves only while the scene's LocaterConductor has its label active.
    public sealed class RatThief : MonoBehaviour
    {
        const float CATCH_RADIUS = 2.0f;   // how close counts as within reach
        const float CATCH_CONE = 40f;      // how well centred the player's view must be

        /// <summary>
        /// From 3.8 to 4.8 m/s, depending on the pace setting.
        /// </summary>
        static float SPEED => CastlePace.Pick(3.8f, 4.2f, 4.8f);

        Circuit _lap;
        float _inset;                      // lap half-width, half the room less a margin
        float _nextSqueak;
        bool _caught;
        Transform _player;
        StarterItemTrigger _pickup;
        AudioSource _voice;
        AudioClip _squeak;
        /// <summary>
        /// Static, so the squeaks load on the first rat's Configure and every later rat shares
        /// them.
        /// </summary>
        static AudioClip[] _squeaks;   // recorded squeaks, loaded once
        AudioSource _scurry;           // the recorded scurrying, looping while it moves

        AudioClip Squeak()
            => (_squeaks == null || _squeaks.Length == 0)
                ? _squeak
                : _squeaks[Random.Range(0, _squeaks.Length)];
        public void Configure(float halfExtent, float wallMargin, Vector3 centre, LocaterConductor conductor, string label)
        {
            _centre = new Vector3(centre.x, 0, centre.z);
            _conductor = conductor;
            _label = label;
            Configure(halfExtent, wallMargin);
        }

        /// Which of the conductor's labels this rat answers to; it moves only
        /// while that one is active.
        string _label = "Gold";
        Vector3 _centre;
        LocaterConductor _conductor;

        /// <summary>
        /// Called on its own, this keeps _centre at the world origin, the "Gold" label and no
        /// conductor. The five-argument overload sets those first.
        /// </summary>
        public void Configure(float halfExtent, float wallMargin)
        {
            // halfExtent 6 and wallMargin 1 give an inset of 4.5, which makes a 36 m lap.
            _inset = halfExtent - wallMargin - 0.5f;
            _pickup = GetComponent<StarterItemTrigger>();
            var sphere = GetComponent<SphereCollider>();
            if (sphere != null) sphere.enabled = false;   // StarterItemTrigger owns the prompt
            _voice = ChamberCatch.MakeSource(transform, 0.6f);   // quieter squeak
            _squeak = MakeSqueak();
            if (_squeaks == null)
            {
                var list = new System.Collections.Generic.List<AudioClip>();
                // Rat_Squeak_1, _2, ... until the first one that is missing.
                for (int n = 1; ; n++)
                {
                    // Stops at the first gap, so if _3 is missing then _4 onward are never loaded.
                    // An empty list falls back to the synthesised squeak.
                    var clip = Resources.Load<AudioClip>($"Audio/Creatures/Rat/Rat_Squeak_{n}");
                    if (clip == null) break;
                    list.Add(clip);
                }
                _squeaks = list.ToArray();
            }
            var scurry = Resources.Load<AudioClip>("Audio/Creatures/Rat/Rat_Scurry_1");
            if (scurry != null)
            {
                _scurry = ChamberCatch.MakeSource(transform, 0.5f);
                _scurry.clip = scurry;
                _scurry.loop = true;
                // A random start point, so several rats' scurry loops do not line up.
                _scurry.time = Random.Range(0f, scurry.length * 0.9f);
            }
            _lap = new Circuit { Centre = _centre, Inset = _inset, Name = "rat " + _label };
            _lap.StartNear(transform.position);
        }

        void Update()
        {
            // Without a conductor given, the scene is searched every frame. With none found at
            // all, the rat is always active.
            var conductor = _conductor != null ? _conductor : FindFirstObjectByType<LocaterConductor>();
            bool active = !_caught && (conductor == null || conductor.IsActive(_label));
            // The loop is toggled only when activity changes, so it is never restarted every
            // frame.
            if (_scurry != null && active != _scurry.isPlaying)
            {
                if (active) _scurry.Play(); else _scurry.Stop();
            }
            if (!active) return;
            if (_player == null) _player = ChamberCatch.Player();
            float y = transform.position.y;
            if (_player != null)
            {
                // The rush test applies within VeerDistance + 2 m (5.5 to 6.5 m). The shy test is
                // tried only when that fails, and only after its cooldown.
                if (ChamberCatch.FlatDistance(_player, transform.position) < Circuit.VeerDistance + 2f && ChamberCatch.Rushing(_player))
                    _lap.AwayFrom(_player.position, transform.position, y);
                else if (_lap.MayShy(Circuit.ShyCooldown) && ChamberCatch.PlayerAheadWithin(_player, transform.position, _lap.Heading(y), Circuit.VeerDistance))
                    _lap.Turn("shies from you ahead");
            }
            _lap.Advance(SPEED * Time.deltaTime);
            // The rat is placed on the lap point each frame, keeping its own height.
            transform.position = _lap.Point(_lap.Pos, y);

            if (Time.time >= _nextSqueak)
            {
                _nextSqueak = Time.time + Random.Range(1.5f, 3f);
                // This pitch carries over until the catch sets its own.
                _voice.pitch = Random.Range(0.9f, 1.15f);   // each squeak a touch different
                _voice.PlayOneShot(Squeak());
            }

            if (_player == null) _player = ChamberCatch.Player();
            if (_player == null) return;

            // The catch: close, centred in the view, and the player having
            // taken a real step within the last STILL_SECONDS.
            if (ChamberCatch.FlatDistance(_player, transform.position) > CATCH_RADIUS) return;
            if (!ChamberCatch.Facing(_player, transform.position, CATCH_CONE)) return;
            // A player standing still beside it never catches it. A real step within STILL_SECONDS
            // is needed.
            if (!ChamberCatch.PlayerMoving(_player)) return;

            // If the pickup refuses, the rat keeps running and the catch is retried on every frame
            // the conditions hold.
            if (_pickup != null && _pickup.TryPickup())
            {
                _caught = true;  // stops this rat moving / squeaking from now on
                _voice.pitch = 0.8f;
                _voice.PlayOneShot(Squeak());
                if (_scurry != null) _scurry.Stop();
            }
        }

        /// A quick high squeak for the thief, synthesised to a buffer.
        static AudioClip MakeSqueak()
        {
            // 0.22 s at 44100 Hz is 9702 mono samples.
            int samples = Mathf.CeilToInt(0.22f * 44100);
            var data = new float[samples];
            for (int i = 0; i < samples; i++)
            {
                float t = i / 44100f;
                // Two short chirps, the second starting at 0.12 s, each with a
                // fast attack and decay, and silence between them.
                float local = t < 0.10f ? t : t - 0.12f;
                if (local < 0f) { data[i] = 0f; continue; }
                // The attack rises with a 2.5 ms time constant (1/400) and decays with about 33 ms
                // (1/30), so each chirp is a short blip.
                float env = Mathf.Exp(-30f * local) * (1f - Mathf.Exp(-400f * local));
                // The pitch swings between 1800 and 4600 Hz, 18 times a second.
                float f = 3200f + 1400f * Mathf.Sin(2f * Mathf.PI * 18f * local); // high, quivering
                data[i] = Mathf.Sin(2f * Mathf.PI * f * local) * env * 0.5f;
            }
            var clip = AudioClip.Create("RatSqueak_Synth", samples, 1, 44100, false);
            clip.SetData(data, 0);
            return clip;
        }
    }

    /// A hound in the chest room that carries the bow round a lap of the room.
    /// a) it greets the player once, when they first come within its lap.
    /// b) it trots the lap, and bolts away for a moment when the player rushes
    ///    it within WATCH_RADIUS.
    /// c) it shies from a player standing ahead of it on the lap.
    /// It gives up the bow to a player who comes up close and faces it.
    /// Moves only while the scene's LocaterConductor has its label active.
    public sealed class BowHound : MonoBehaviour
    {
        const float ALERT_RADIUS = 7f;     // how close it picks the player up from
        bool _alerted;                     // call/growl stir, once per spell in range
        const float TAKE_RADIUS = 2f;      // how close counts as within reach
        const float TAKE_CONE = 40f;       // how well centred the player's view must be
        /// <summary>
        /// Twice the rat's allowance, so a brisker walk still reads as calm to the hound.
        /// </summary>
        const int HOUND_CALM_STEPS = 4;    // steps a second it still reads as calm
        /// <summary>
        /// Caps a step at 0.325 m even at the 6.5 m/s bolt. Below 20 fps the hound falls behind its
        /// nominal pace.
        /// </summary>
        const float MAX_STEP_DT = 0.05f;   // longest frame it may move through at once

        // The lap pace (TROT), and the pace of a bolt away from a rushing
        // player (BOLT).
        static float WATCH_RADIUS => CastlePace.Pick(4f, 5f, 6f);
        static float TROT => CastlePace.Pick(2.8f, 3.2f, 3.6f);
        static float BOLT => CastlePace.Pick(5.4f, 5.9f, 6.5f);
        // The pace the gallop clip matches at its normal rate.
        const float GALLOP_NATURAL = 2.5f;
        // How long a bolt lasts.
        static float BOLT_SECONDS => CastlePace.Pick(2.5f, 2.8f, 3f);

        Circuit _lap;
        float _half;               // lap half-width
        Transform _player;
        StarterItemTrigger _pickup;
        AudioSource _voice;
        AudioSource _pantSrc;     // the recorded panting, looping while it moves
        AudioSource _padSrc;      // the recorded pads, looping while it moves
        AudioClip _growlSoft;     // stirred by the player
        AudioClip _growlHard;     // bolting
        AudioClip _greetRec;      // the hound's call
        AudioClip _pantRec;       // the stride, looped
        AudioClip _padRec;        // the feet, looped
        AudioClip _yelpRec;       // once, when the hound is taken from
        bool _greeted;             // the greeting, once per encounter
        bool _taken;               // the bow is gone: the hound stops for good
        /// <summary>
        /// Set in the past so the hound is not bolting at the start.
        /// </summary>
        float _boltUntil = -1f;
        public void Configure(float halfExtent, float wallMargin, Vector3 centre, LocaterConductor conductor, string label)
        {
            _centre = new Vector3(centre.x, 0, centre.z);
            _conductor = conductor;
            _label = label;
            Configure(halfExtent, wallMargin);
        }

        /// Which of the conductor's labels this hound answers to.
        string _label = "Bow";
        Vector3 _centre;
        LocaterConductor _conductor;
        public void Configure(float halfExtent, float wallMargin)
        {
            // No extra 0.5 m margin here, unlike the rat: 6 - 1 gives a 5 m half-width, which
            // makes a 40 m lap.
            _half = halfExtent - wallMargin;   // the lap sits just off the wall
            _lap = new Circuit { Centre = _centre, Inset = _half, Name = "hound " + _label };
            _lap.StartNear(transform.position);
            _pickup = GetComponent<StarterItemTrigger>();
            var sphere = GetComponent<SphereCollider>();
            if (sphere != null) sphere.enabled = false;
            _voice = ChamberCatch.MakeSource(transform, 0.8f);
            _growlSoft = MakeGrowl(0.6f, 0.35f);
            _growlHard = MakeGrowl(1.0f, 0.8f);

            // The hound's own voice where it has one: the greeting, the feet,
            // the yelp. A missing call falls back to the synthesised growl, so
            // none of these are hard requirements.
            _greetRec = Resources.Load<AudioClip>("Audio/Enemies/Hound/Hound_Greet");
            _padRec = Resources.Load<AudioClip>("Audio/Enemies/Hound/Hound_Pad");
            _yelpRec = Resources.Load<AudioClip>("Audio/Enemies/Hound/Hound_Yelp");
            // Null when the clip is missing. UpdateLoop and the stop on capture both skip a null
            // source.
            _padSrc = BuildHoundLoopSource("HoundPad", _padRec, 1.0f);

            // Swap the bow's locator loop on this object for the hound's bark
            // loop, where one ships.
            var barkLoop = Resources.Load<AudioClip>("Audio/Enemies/Hound/Hound_Bark_Loop");
            int swapped = 0;
            // Includes inactive children. Only sources whose clip name starts with the bow's
            // locator prefix are swapped.
            if (barkLoop != null)
                foreach (var src in GetComponentsInChildren<AudioSource>(true))
                    if (src.clip != null && src.clip.name.StartsWith("Bow_Arrow_Locater"))
                    { src.clip = barkLoop; swapped++; }
            // Also reports MISSING when the bark clip exists but no source matched the prefix.
            Debug.Log($"[HOUND] {_label}: barking {(swapped > 0 ? "replaces the bow's drag" : "MISSING")}");
            BuildHoundVisual();
        }

        AnimatedModel _houndModel;

        /// One whine when the bow is taken, at the spot the hound was
        /// standing; the object removes itself after the clip.
        void Yelp()
        {
            if (_yelpRec == null) return;
            var go = new GameObject("HoundYelp");
            // Not parented to the hound, so the whine stays where the bow was taken and removes
            // itself 0.5 s after the clip ends.
            go.transform.position = transform.position + Vector3.up * 0.4f;
            var src = ChamberCatch.MakeSource(go.transform, 0.8f);
            src.PlayOneShot(_yelpRec);
            Destroy(go, _yelpRec.length + 0.5f);
            Debug.Log("[HOUND] yelps as the bow is taken");
        }

        /// A looping source at the hound's centre, with its own rolloff and
        /// level rather than ChamberCatch's MakeSource settings.
        AudioSource BuildHoundLoopSource(string name, AudioClip clip, float baseline)
        {
            if (clip == null) return null;
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            go.transform.localPosition = new Vector3(0, 0.3f, 0);
            var src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.loop = true;
            src.playOnAwake = false;
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Logarithmic;
            src.minDistance = 1.5f;
            src.maxDistance = 20f;
            // No Doppler, so the loop keeps its pitch as the hound moves.
            src.dopplerLevel = 0f;
            src.spatialize = true;
            src.spatializePostEffects = false;
            src.volume = baseline;
            var bound = go.AddComponent<PathwayToMiririx.Audio.BoundAudioSource>();
            bound.Bus = "SFX";
            bound.SetBaseline(baseline);
            SpatialSource.Ensure(src);
            // A random start point, so two hound loops never begin in step.
            src.time = Random.Range(0f, clip.length);   // never two loops in sync
            return src;
        }

        void BuildHoundVisual()
        {
            var model = AnimatedModel.BuildCreature(gameObject, "Creatures/Husky.gltf", 180f);
            if (model != null)
            {
                // Husky scaled down and tinted cool grey.
                model.SetScale(0.33f);
                model.Tint("", new Color(0.62f, 0.6f, 0.58f));
                // Feet on the floor.
                model.SetOffset(new Vector3(0, -1f, -0.75f));
                model.Play("Walk", 0f);
                _houndModel = model;
            }
            else
            {
                // Fallback low body.
                var body = GameObject.CreatePrimitive(PrimitiveType.Cube);
                body.name = "Hound";
                body.transform.SetParent(transform, false);
                body.transform.localPosition = new Vector3(0, -0.7f, -0.75f);
                body.transform.localScale = new Vector3(0.45f, 0.4f, 1.0f);
                body.GetComponent<MeshRenderer>().material.color = new Color(0.45f, 0.38f, 0.3f);
                // The fallback body has its collider removed, so it never blocks the player or
                // touches triggers.
                Destroy(body.GetComponent<Collider>());
            }
        }

        void Update()
        {
            if (_taken) return;
            // Only moves while the conductor has this hound's label active.
            var conductor = _conductor != null ? _conductor : FindFirstObjectByType<LocaterConductor>();
            if (conductor != null && !conductor.IsActive(_label))
            {
                UpdateLoop(_pantSrc, false);
                UpdateLoop(_padSrc, false);
                return;
            }
            if (_player == null) _player = ChamberCatch.Player();

            // The greeting, once, when the player first comes within its lap.
            if (!_greeted && _player != null)
            {
                var pp = new Vector3(_player.position.x, 0f, _player.position.z);
                var c = new Vector3(_centre.x, 0f, _centre.z);
                // The test is radial: half-width 5 greets within 5.5 m of the centre, while the
                // lap's corners (about 7.1 m) lie outside that circle.
                if ((pp - c).magnitude < _half + 0.5f)
                {
                    _greeted = true;
                    if (_voice != null && _greetRec != null) _voice.PlayOneShot(_greetRec);
                }
            }

            // While bolting it neither shies nor reacts again.
            bool bolting = Time.time < _boltUntil;
            float y = transform.position.y;
            if (_player != null && !bolting
                && _lap.MayShy(Circuit.ShyCooldown)
                && ChamberCatch.PlayerAheadWithin(_player, transform.position, _lap.Heading(y), Circuit.VeerDistance))
                _lap.Turn("shies from you ahead");
            Vector3 from = transform.position;
            // Trot normally, bolt for a moment after a rush; the step is capped
            // so a long frame cannot throw it far along the lap.
            float speed = bolting ? BOLT : TROT;
            _lap.Advance(speed * Mathf.Min(Time.deltaTime, MAX_STEP_DT));

            var target = _lap.Point(_lap.Pos, y);
            var step = target - from;
            step.y = 0;
            // 1e-6 is 1 mm squared. Smaller moves leave the facing unchanged.
            bool moving = step.sqrMagnitude > 1e-6f;
            transform.position = target;
            // Face the way it moves.
            if (moving) transform.rotation = Quaternion.LookRotation(step.normalized, Vector3.up);

            // The gallop clip's rate follows the pace.
            _houndModel?.Play("Gallop", 0.2f,
                Mathf.Clamp(speed / GALLOP_NATURAL, 0.8f, 2.6f));

            // Panting and pad loops play only while it moves.
            UpdateLoop(_pantSrc, moving);
            UpdateLoop(_padSrc, moving);

            if (_player == null) return;
            float d = ChamberCatch.FlatDistance(_player, transform.position);
            // Within ALERT_RADIUS, the first rush stirs it; leaving the radius
            // resets that.
            bool anyMotion = ChamberCatch.Rushing(_player, HOUND_CALM_STEPS);
            // Leaving ALERT_RADIUS re-arms the stir, so coming back and rushing it stirs it again.
            if (d > ALERT_RADIUS) _alerted = false;
            else if (anyMotion && !_alerted)
            {
                _alerted = true;
                // Its own call where it has one, else the soft growl.
                if (_greetRec != null) _voice.PlayOneShot(_greetRec, 0.6f);
                else _voice.PlayOneShot(_growlSoft);
                Speech.Say("The old hound lifts its head.");
            }

            // While bolting there is neither a new bolt nor a catch.
            if (bolting) return;

            // WATCH_RADIUS (4 to 6 m) lies inside ALERT_RADIUS (7 m), so a close rush both stirs
            // it and sets it bolting in the same frame.
            if (anyMotion && d <= WATCH_RADIUS)
            {
                Bolt();
                return;
            }

            // Close enough, facing it, and a real step taken within STILL_SECONDS.
            if (d > TAKE_RADIUS) return;
            if (!ChamberCatch.Facing(_player, transform.position, TAKE_CONE)) return;
            // Together with the bolt above, this means the hound is taken only by a player who
            // stepped within STILL_SECONDS without rushing.
            if (!ChamberCatch.PlayerMoving(_player)) return;

            if (_pickup != null && _pickup.TryPickup())
            {
                _taken = true;           // the hound stops for good
                _houndModel?.Play("Idle_2_HeadLow", 0.3f);   // head kept low
                Yelp();                  // and gives up with a whine
                if (_pantSrc != null && _pantSrc.isPlaying) _pantSrc.Stop();
                if (_padSrc != null && _padSrc.isPlaying) _padSrc.Stop();
            }
        }

        /// <summary>
        /// Starts or stops only on a change, so a playing loop is never restarted.
        /// </summary>
        static void UpdateLoop(AudioSource src, bool shouldPlay)
        {
            if (src == null) return;
            if (shouldPlay && !src.isPlaying) src.Play();
            else if (!shouldPlay && src.isPlaying) src.Stop();
        }

        void Bolt()
        {
            // Howls while it runs.
            _voice.PlayOneShot(_greetRec != null ? _greetRec : _growlHard);
            Speech.SayUrgent("The hound bolts away with the bow.");

            // Turn away from the player if it was heading toward them.
            if (_player != null) _lap.AwayFrom(_player.position, transform.position, transform.position.y);
            // AwayFrom turns only when the player is ahead. Any turn also restarts the shy
            // cooldown.
            _boltUntil = Time.time + BOLT_SECONDS;
            // Cleared so the next rush after the bolt stirs it again.
            _alerted = false;
        }



        /// Low synthesized growl: a sawtooth under a sine envelope, plus noise.
        static AudioClip MakeGrowl(float dur, float level)
        {
            // At 44100 Hz a 0.6 s growl is 26460 samples.
            int samples = Mathf.CeilToInt(dur * 44100);
            var data = new float[samples];
            for (int i = 0; i < samples; i++)
            {
            float t = i / 44100f;
                // A half-sine that is zero at both ends, so the growl starts and stops without a
                // click.
                float env = Mathf.Sin(Mathf.PI * (t / dur));
            // Low sawtooth for rumble
                float baseFreq = 75f + 12f * Mathf.Sin(7f * Mathf.PI * 2f * t);
                float p = (baseFreq * t) % 1f;
                float wave = (2f * p - 1f) * 0.5f;
                float noise = Random.Range(-1f, 1f) * 0.25f;
                data[i] = (wave + noise) * env * level;
            }
            var clip = AudioClip.Create("HoundGrowl_Synth", samples, 1, 44100, false);
            clip.SetData(data, 0);
            return clip;
        }
    }
}
