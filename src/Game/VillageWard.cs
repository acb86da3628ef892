using UnityEngine;
using System.Collections.Generic;
using PathwayToMiririx.Accessibility;
using PathwayToMiririx.Audio;
using PathwayToMiririx.Scenes;

namespace PathwayToMiririx.Game
{
    /// <summary>
    /// The village's fence is magic: touch it, and it sends you back.
    ///
    /// The palisade ring (<c>PalisadeWall</c>) never hurts you when touched; it
    /// just returns you to the beginning of the forest and takes 500 points.
    /// </summary>
    public static class VillageWard
    {
        /// <summary>Points the fence takes on each trespass.</summary>
        public const int TRESPASS_POINTS = 500;

        // The directions the fling's sound can take, relative to the listener's head.
        static readonly (Vector3 a, Vector3 b)[] Falls =
        {
            // a = where the sound starts; b = where the fall ends.
            (new Vector3(-0.8f, 0.3f, 0.2f), new Vector3(-3.5f, -1.4f, 0.4f)), // left post
            (new Vector3( 0.8f, 0.3f, 0.2f), new Vector3( 3.5f, -1.4f, 0.4f)), // right post
            (new Vector3(0f, 0.3f, 0.9f),    new Vector3(0f, -1.4f, 3.8f)),    // ahead post
            (new Vector3(0f, 3.5f, 0.3f),    new Vector3(0f, -1.5f, 0.3f)),    // above the ground
        };

        /// <summary>
        /// Starting at -10 keeps the first touch out of the cooldown: at Time.time 0 the gap is 10
        /// s, which is above the 6 s COOLDOWN.
        /// </summary>
        static float _last = -10f;
        const float START_MIN = 0.5f, START_MAX = 3.5f;
        const float COOLDOWN = 6f;

        public static bool IsFence(Collider c) =>
            c != null && c.name == "PalisadeWall";

        public static bool Touched(PlayerController player, Collider fence)
        {
            // False means the collider isn't this fence, so callers handle it as normal. True
            // means the touch was dealt with, even when nothing happened.
            if (!IsFence(fence) || player == null) return false;

            // Fences claimed by FloatingVillages go to it and skip the cooldown, fling and penalty
            // here.
            if (FloatingVillages.IsFloatingFence(fence))
            {
                FloatingVillages.FenceStruck(fence);
                return true;
            }

            // Cooldown: a flung player brushing past the fence again (or a
            // player who stops on it) must not be flung and charged again.
            if (Time.time - _last < COOLDOWN) return true;
            // Stamped before the fling. The fling lasts at most 4 s, so any touch during it, and
            // for 2 s after it, falls inside the 6 s cooldown.
            _last = Time.time;

            // The crack plays first because its length sets how long the fling takes.
            float crackSeconds = PlayCrack();

            // Start a random 0.5–3.5 m off-centre — the forest's beginning,
            // not the arrival marker itself — standing.
            float ang = Random.Range(0f, Mathf.PI * 2f);
            // The target circles the world origin on x/z and keeps the player's height. For
            // example, ang = π/2 and rad = 2 give (2, y, 0).
            float rad = Random.Range(START_MIN, START_MAX);
            Vector3 target = new Vector3(Mathf.Sin(ang) * rad, player.transform.position.y,
                                         Mathf.Cos(ang) * rad);
            // The fling takes the crack-audio length (1–4 s).
            player.SendBackTo(target, 0f, Mathf.Clamp(crackSeconds, 1f, 4f));

            // The score is floored at zero, so 300 points minus 500 leaves 0, not -200.
            Protagonist.Score = Mathf.Max(0, Protagonist.Score - TRESPASS_POINTS);
            // The spoken line says 500 itself and must change along with TRESPASS_POINTS.
            const string LINE = "Gotcha! The fence's magic sends you back to the beginning of the forest." +
                " You forfeit 500 points and must start again, but you keep everything you have gathered.";
            Debug.Log($"[VILLAGE] trespass: -{TRESPASS_POINTS} pts → score {Protagonist.Score}; back to the forest's beginning at {target}");
            Speech.SayUrgent(LINE);
            return true;
        }

        // The sting: a crack clip (or a synthesized one when none is found),
        // spawned at the listener's head.
        static AudioClip[] _clips;
        // Each crack clip paired with its "caught in midair" shout.
        static readonly Dictionary<AudioClip, AudioClip> _shouts = new();
        static float PlayCrack()
        {
            // Loaded once and cached for the rest of the run.
            if (_clips == null)
            {
                var found = new List<AudioClip>();
                // The scan stops at the first missing index. With files 1, 2 and 4, only 1 and 2
                // load.
                for (int i = 1; ; i++)
                {
                    var c = Resources.Load<AudioClip>($"Audio/SFX/Village/Village_Ward_{i}");
                    if (c == null) break;
                    // A missing shout is stored as null and filtered out when it would play.
                    _shouts[c] = Resources.Load<AudioClip>($"Audio/SFX/Village/Village_Ward_{i}_Shout");
                    found.Add(c);
                }
                // The synthesized crack has no shout entry, so it plays alone.
                if (found.Count == 0) found.Add(MakeCrack()); // assets gone — keep the sting
                _clips = found.ToArray();
            }
            // With no head found, the source stays where it was created and gets no WardFall
            // glide.
            var head = OpenAlOutput.Ears != null ? OpenAlOutput.Ears
                : Object.FindFirstObjectByType<AudioListener>()?.transform;
            var go = new GameObject("VillageWard");

            // Flung somewhere at random: left, right, ahead, or from above to below.
            int pick = Random.Range(0, Falls.Length);
            var (from, to) = Falls[pick];
            // This name list must stay in the same order as Falls.
            Debug.Log($"[VILLAGE] the fall: {new[] { "left", "right", "ahead", "above to below" }[pick]}");
            if (head != null)
            {
                // worldPositionStays is false, so `from` is read relative to the head.
                go.transform.SetParent(head, false);
                go.transform.localPosition = from;
            }

            var src = go.AddComponent<AudioSource>();
            var crack = src.clip = _clips[Random.Range(0, _clips.Length)];
            src.playOnAwake = false;
            src.spatialBlend = 1f; // positional — it plays out in the head parent
            src.rolloffMode = AudioRolloffMode.Logarithmic;
            src.minDistance = 2f;
            src.maxDistance = 30f;
            src.dopplerLevel = 0f;
            src.spatialize = true;
            src.spatializePostEffects = false;
            src.volume = 1f; // the raw clip
            var bound = go.AddComponent<BoundAudioSource>();
            bound.Bus = "SFX";
            bound.SetBaseline(1f);
            SpatialSource.Ensure(src);
            src.Play();

            // The fall glides the source from its start to its end while the clip plays.

            if (head != null)
            {
                var fall = go.AddComponent<WardFall>();
                fall.From = from;
                fall.To = to;
                // The glide lasts exactly as long as the chosen clip, so the motion ends with the
                // sound.
                fall.Seconds = crack.length;
            }
            // The extra 0.5 s keeps the tail of the clip from being cut off.
            Object.Destroy(go, crack.length + 0.5f);

            // The clip's paired shout, layered at the same instant.
            if (_shouts.TryGetValue(crack, out var shout) && shout != null)
            {
                var shoutGo = new GameObject("VillageWardShout");
                var s = shoutGo.AddComponent<AudioSource>();
                s.clip = shout;
                s.playOnAwake = false;
                // The shout is non-positional and unparented, so it sits in the player's head
                // while the crack moves.
                s.spatialBlend = 0f; // in the player's own head — caught
                var b = shoutGo.AddComponent<BoundAudioSource>();
                b.Bus = "SFX";
                b.SetBaseline(1f);
                s.Play();
                Object.Destroy(shoutGo, shout.length + 0.5f);
            }
            // The raw length is returned. The caller clamps it to 1–4 s.
            return crack.length;
        }

        // The synthesized fence crack: a dry burst (decaying noise through a
        // fast low-pass), a heavier burning whump under it, and a low thump
        // beneath. Mono 44.1 kHz, ~1.2 s — spatialized downstream.
        static AudioClip MakeCrack()
        {
            const int rate = 44100;
            // 44100 × 1.2 = 52920 samples.
            int n = Mathf.CeilToInt(rate * 1.2f);
            var d = new float[n];
            // The fixed seed makes the synthesized crack identical on every run.
            var rng = new System.Random(11);
            float lp = 0f, ph1 = 0f, ph2 = 0f, ph3 = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)rate;
                // the bright dry burst, low-passed to go woody and tail off
                float noise = (float)rng.NextDouble() * 2f - 1f;
                lp += 0.6f * (noise - lp);
                // exp(-40t) has the burst at about 2% of its start by 0.1 s.
                float burst = (noise - lp) * Mathf.Exp(-t * 40f) * 0.9f;
                // the fire underneath — a heavier whoosh-whump, partials
                // sweeping down from 1800 Hz
                float sweep = Mathf.Lerp(1800f, 500f, Mathf.Clamp01(t / 1.2f));
                // Phases accumulate per sample, so the 1800→500 Hz sweep stays continuous without
                // jumps.
                ph1 += 2f * Mathf.PI * sweep / rate;
                ph2 += 2f * Mathf.PI * sweep * 1.51f / rate;
                ph3 += 2f * Mathf.PI * sweep * 2.02f / rate;
                // the crackle's flicker of the log on fire
                float flicker = 0.6f + 0.4f * Mathf.Sin(2f * Mathf.PI * 13f * t);
                float fire = (Mathf.Sin(ph1) + 0.6f * Mathf.Sin(ph2) +
                              0.4f * Mathf.Sin(ph3)) * flicker *
                             Mathf.Exp(-t * 3.2f) * 0.25f;
                // a low thump laid beneath
                float thump = Mathf.Sin(2f * Mathf.PI * 70f * t) *
                              Mathf.Exp(-t * 9f) * 0.6f;
                // The three layers can sum past ±1, so the clamp keeps samples in range.
                d[i] = Mathf.Clamp(burst + fire + thump, -1f, 1f);
            }
            var clip = AudioClip.Create("VillageWard_Synth", n, 1, rate, false);
            clip.SetData(d, 0);
            return clip;
        }
    }

    /// <summary>
    /// The fence's magic flinging you away: the source's local position glides
    /// from its start to its destination while the clip plays out, parented to
    /// the listener's head.
    /// </summary>
    sealed class WardFall : MonoBehaviour
    {
        public Vector3 From, To;
        public float Seconds = 1f;
        float _t;
        void Update()
        {
            _t += Time.deltaTime;
            // a flung player SPEEDS UP as gravity takes over, so the fall eases in
            float k = Mathf.Clamp01(_t / Mathf.Max(0.1f, Seconds));
            transform.localPosition = Vector3.Lerp(From, To, k * k);
        }
    }
}
