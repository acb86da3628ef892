using System;
using System.Collections.Generic;
using UnityEngine;

namespace PathwayToMiririx.Game
{
    /// <summary>
    /// The net. Swinging it covers the ground in front of you. Canopy
    /// dwellers and small monkeys in that ground are caught in it.
    /// A catch is heard on the side it was made; a miss is only the
    /// swing.
    /// </summary>
    public static class Net
    {
        /// <summary>
        /// Carried in the pack. Reset with the run; set when it is taken
        /// from the hound.
        /// </summary>
        public static bool Has;

        /// <summary>
        /// Metres it covers ahead.
        /// </summary>
        const float CATCH_REACH = 2.8f;

        /// <summary>
        /// Degrees either side of where you are pointed. 180 is all
        /// the way round.
        /// </summary>
        const float CATCH_HALF_ARC = 70f;

        /// <summary>
        /// How far above you it still reaches, for things in the canopy.
        /// </summary>
        const float MAX_HEIGHT_ABOVE = 3f;

        /// <summary>
        /// Seconds between your swings.
        /// </summary>
        const float COOLDOWN = 0.6f;

        /// <summary>
        /// Metres within which a live creature makes a swing count.
        /// </summary>
        const float NET_NOTICE = 12f;

        /// <summary>
        /// Starts at -10 so the first swing is never held back by the cooldown while Time.time is
        /// still near zero.
        /// </summary>
        static float _last = -10f;
        static AudioSource _src;
        static int _missCycle;

        /// <summary>
        /// Starts each new forest run empty.
        /// </summary>
        public static void ResetForNewGame()
        {
            // NetHound.Spawn returns null while this is set, so clearing it is what lets the hound
            // appear again on the next run.
            Has = false;
        }

        /// <summary>
        /// A swing that is always heard straight ahead, whichever side
        /// the catch is on.
        /// </summary>
        public static void SwingFront(Transform player)
        {
            Swing(player, front: true);
        }

        public static void Swing(Transform player)
        {
            Swing(player, false);
        }

        static void Swing(Transform player, bool front)
        {
            if (!Has || player == null)
            {
                return;
            }

            if (Time.time - _last < COOLDOWN)
            {
                return;
            }

            // Stamped only after the cooldown check passes, so a refused press does not push the
            // next swing back. A swing that goes through counts whether it catches or not.
            _last = Time.time;

            // Counted however it goes, hit or miss, as long as something
            // alive is near enough.
            bool threat = false;
            // Compared as squares: 12 m becomes 144, so no square root is needed per creature. Any
            // live enemy counts here, not only the ones that can be netted.
            foreach (ForestEnemyBase f in ForestEnemyBase.Live)
            {
                if (f != null && !f.IsDead
                    && (f.transform.position - player.position).sqrMagnitude
                        < NET_NOTICE * NET_NOTICE)
                {
                    threat = true;
                    break;
                }
            }

            if (threat)
            {
                PlayerStats.OnPlayerSwing();
            }

            List<ForestEnemyBase> caught = new List<ForestEnemyBase>();

            // The cone: in front of you, within reach, not too high.
            Vector3 ahead = player.forward;
            // Flattened, so looking up or down does not tilt the cone.
            ahead.y = 0f;
            ahead.Normalize();

            foreach (ForestEnemyBase e in ForestEnemyBase.Live)
            {
                if (e == null || e.IsDead)
                {
                    continue;
                }

                // Only the things that can be netted.
                if (!(e is CanopyDweller || e is SmallMonkey))
                {
                    continue;
                }

                Vector3 to = e.transform.position - player.position;

                // Only height above is limited. Anything below you passes this test however far
                // down it is.
                if (to.y > MAX_HEIGHT_ABOVE)
                {
                    continue;
                }

                // Reach is measured flat, after the height test. Something 2 m ahead and 2.5 m up
                // counts as 2 m away and is caught.
                to.y = 0f;

                if (to.magnitude > CATCH_REACH)
                {
                    continue;
                }

                // Within 0.3 m the flat direction is too short to trust for an angle, so anything
                // that close is caught whichever side it is on.
                if (to.magnitude > 0.3f
                    && Vector3.Angle(ahead, to) > CATCH_HALF_ARC)
                {
                    continue;
                }

                caught.Add(e);
            }

            // The side is where the catch was, on average; a miss goes
            // round the three sides in turn.
            Side from;

            if (caught.Count > 0)
            {
                float x = 0f;
                foreach (ForestEnemyBase e in caught)
                {
                    // Local x is in metres: negative is to your left, positive to your right.
                    // Catches at -1.0 and +0.2 average to -0.4, which is past -0.35, so the side
                    // is Left.
                    x += player.InverseTransformPoint(e.transform.position).x;
                }

                x /= caught.Count;

                from = x < -0.35f
                    ? Side.Left
                    : x > 0.35f
                        ? Side.Right
                        : Side.Front;
            }
            else
            {
                // The cast relies on the enum order: Left, Right and Front are 0, 1 and 2.
                // Successive misses go Left, Right, Front, and then round again.
                from = (Side)(_missCycle++ % 3);
            }

            // An ordered swing is always heard in front.
            if (front)
            {
                from = Side.Front;
            }

            PlaySide("Net_Swing", from, MakeSwish, 0.9f);

            if (caught.Count == 0)
            {
                // A miss is a sound and nothing in it.
                return;
            }

            float delay = 0.18f;
            // The catch follows 0.18 s after the swing, on the same side, so the two are not heard
            // together.
            PlaySide("Net_Catch", from, MakeCatch, 1f, delay);

            if (caught.Count == 0)
            {
                return;
            }

            // Everything caught is finished off, and the catch is said.
            foreach (ForestEnemyBase e in caught)
            {
                e.ApplyDamage(999);
            }

            PathwayToMiririx.Accessibility.Speech.SaySubtitled(
                "Caught.",
                caught.Count == 1
                    ? "Caught in the net."
                    : $"{caught.Count} caught in the net.");
        }

        enum Side
        {
            Left,
            Right,
            Front
        }

        /// <summary>
        /// One clip per stem and side, kept for the rest of the session. Loading and synthesis run
        /// once for each key.
        /// </summary>
        static readonly Dictionary<string, AudioClip> _sideClips =
            new Dictionary<string, AudioClip>();

        static void PlaySide(
            string stem, Side side, Func<AudioClip> synth,
            float volume, float delay = 0f)
        {
            // A recording for the side first; falls back to the stem's
            // own set, and then to the synth.
            string key = $"{stem}_{side}";
            if (!_sideClips.TryGetValue(key, out AudioClip clip))
            {
                clip = Resources.Load<AudioClip>($"Audio/SFX/Net/{key}");
                if (clip == null)
                {
                    // Only the first clip of the stem's numbered set is used, and it is then kept
                    // for this side.
                    clip = Load(stem, synth())[0];
                }

                _sideClips[key] = clip;
            }

            // Placed at your ear, off to one side, at the world's
            // loudness, which is what every other sound in it does.
            Transform ears = PathwayToMiririx.Audio.OpenAlOutput.Ears
                != null
                ? PathwayToMiririx.Audio.OpenAlOutput.Ears
                : UnityEngine.Object.FindFirstObjectByType<AudioListener>()?.transform;

            // With no listener there is nothing to place the sound against, so it is not played.
            if (ears == null || clip == null)
            {
                return;
            }

            Vector3 local = side switch
            {
                Side.Left => new Vector3(-1f, 0f, 0.5f),
                Side.Right => new Vector3(1f, 0f, 0.5f),
                _ => new Vector3(0f, 0f, 1f),
            };

            GameObject o = new GameObject("Net_" + key);
            o.transform.position = ears.TransformPoint(local);

            AudioSource src = o.AddComponent<AudioSource>();
            src.clip = clip;
            src.playOnAwake = false;
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Logarithmic;
            src.minDistance = 1.5f;
            src.maxDistance = 12f;
            // The listener can turn or move while this plays. Doppler is off, so that never bends
            // the pitch.
            src.dopplerLevel = 0f;
            src.spatialize = true;
            src.spatializePostEffects = false;
            src.volume = volume;

            // Bound to the SFX bus slider and joined to the spatial group.
            PathwayToMiririx.Audio.BoundAudioSource bs =
                o.AddComponent<
                    PathwayToMiririx.Audio.BoundAudioSource>();
            bs.Bus = "SFX";
            bs.SetBaseline(volume);
            PathwayToMiririx.Audio.SpatialSource.Ensure(src);

            if (delay > 0f)
            {
                src.PlayDelayed(delay);
            }
            else
            {
                src.Play();
            }

            // The delay, the whole clip, and half a second more. A 0.18 s delay with the 0.9 s
            // synthesized catch gives 1.58 s.
            UnityEngine.Object.Destroy(o, delay + clip.length + 0.5f);
        }

        static void Play(AudioClip[] clips, float volume, float delay = 0f)
        {
            if (clips == null || clips.Length == 0)
            {
                return;
            }

            if (_src == null)
            {
                GameObject o = new GameObject("[NetSfx]");
                UnityEngine.Object.DontDestroyOnLoad(o);
                _src = o.AddComponent<AudioSource>();
                _src.spatialBlend = 0f;
                _src.playOnAwake = false;
                PathwayToMiririx.Audio.BoundAudioSource bs =
                    o.AddComponent<
                        PathwayToMiririx.Audio.BoundAudioSource>();
                bs.Bus = "SFX";
                bs.SetBaseline(1f);
            }

            AudioClip c = clips[UnityEngine.Random.Range(0, clips.Length)];

            if (delay <= 0f)
            {
                _src.PlayOneShot(c, volume);
                return;
            }

            GameObject o2 = new GameObject("NetCatchSfx");
            AudioSource src = o2.AddComponent<AudioSource>();
            src.spatialBlend = 0f;
            src.playOnAwake = false;
            src.clip = c;
            src.volume = volume
                * PathwayToMiririx.Audio.AudioBus.GetLinearMultiplier("SFX");
            src.PlayDelayed(delay);

            UnityEngine.Object.Destroy(o2, delay + c.length + 0.3f);
        }

        static AudioClip[] Load(string stem, AudioClip synth)
        {
            List<AudioClip> list = new List<AudioClip>();

            // The first missing number ends the set.
            for (int i = 1; ; i++)
            {
                AudioClip c = Resources.Load<AudioClip>(
                    $"Audio/SFX/Net/{stem}_{i}");

                if (c == null)
                {
                    break;
                }

                list.Add(c);
            }

            if (list.Count == 0)
            {
                list.Add(synth);
            }

            return list.ToArray();
        }

        /// <summary>
        /// The air going past it: filtered noise that swells and
        /// brightens as it goes. There is no impact in it.
        /// </summary>
        static AudioClip MakeSwish()
        {
            // 0.45 s at 44.1 kHz is 19845 samples.
            int n = Mathf.CeilToInt(0.45f * 44100);
            float[] s = new float[n];
            System.Random r = new System.Random(3);
            float f = 0f;

            for (int i = 0; i < n; i++)
            {
                float t = (float)i / n;
                // A squared-sine envelope: silent at both ends, loudest in the middle.
                float env = Mathf.Sin(Mathf.PI * t) * Mathf.Sin(Mathf.PI * t);
                float cut = Mathf.Lerp(0.05f, 0.35f, t);
                // A one-pole low-pass on white noise. Its coefficient rises from 0.05 to 0.35, so
                // more of the highs get through as the swing goes on.
                f += cut * ((float)(r.NextDouble() * 2.0 - 1.0) - f);
                s[i] = f * env * 0.8f;
            }

            AudioClip c = AudioClip.Create("NetSwish_Synth", n, 1, 44100, false);
            c.SetData(s, 0);
            return c;
        }

        /// <summary>
        /// The net closing over something: a low 90 Hz knock and then
        /// weighted cord rustling down. You do not hear hitting
        /// anything; you hear it gathered up.
        /// </summary>
        static AudioClip MakeCatch()
        {
            int n = Mathf.CeilToInt(0.9f * 44100);
            float[] s = new float[n];
            System.Random r = new System.Random(5);
            float f = 0f;

            for (int i = 0; i < n; i++)
            {
                // Here t is in seconds; in the swish it runs from 0 to 1.
                float t = i / 44100f;
                // The knock falls by e^-18 per second, to about 17% after 0.1 s.
                float clink = Mathf.Sin(2f * Mathf.PI * 90f * t)
                    * Mathf.Exp(-t * 18f) * 0.8f;
                f += 0.08f * ((float)(r.NextDouble() * 2.0 - 1.0) - f);
                // The cord noise is pulsed 22 times a second and falls by e^-3.5 per second, so
                // about 4% is left at 0.9 s.
                float cord = f * (0.5f + 0.5f * Mathf.Sin(2f * Mathf.PI * 22f * t))
                    * Mathf.Exp(-t * 3.5f) * 1.6f;
                // Knock and cord together can pass ±1, so the sum is clamped.
                s[i] = Mathf.Clamp(clink + cord, -1f, 1f);
            }

            AudioClip c = AudioClip.Create("NetCatch_Synth", n, 1, 44100, false);
            c.SetData(s, 0);
            return c;
        }
    }
}
