using System;
using System.Collections.Generic;
using UnityEngine;

namespace PathwayToMiririx.Audio
{
    /// <summary>
    /// Logical audio buses with per-bus volume percentages.
    /// Values live in dictionaries; consumers read GetLinearMultiplier() on each play.
    /// </summary>
    public static class AudioBus
    {
        public const string Music = "Music";
        public const string SFX = "SFX";
        public const string Environment = "Environment";
        public const string Voice = "Voice";

        /// <summary>
        /// Only these four keys ever exist: the setters ignore any other bus name, and the getters
        /// fall back to 50 percent and unmuted.
        /// </summary>
        private static readonly Dictionary<string, int> _percent = new Dictionary<string, int>
        {
            { Music, 50 },
            { SFX, 50 },
            { Environment, 50 },
            { Voice, 50 }
        };
        private static readonly Dictionary<string, bool> _muted = new Dictionary<string, bool>
        {
            { Music, false },
            { SFX, false },
            { Environment, false },
            { Voice, false }
        };

        public const int DefaultPercent = 50;
        public const int StepPercent = 10;

        // Per-bus dB offset applied on top of the volume curve.
        // Defaults: Music +5.5, SFX -4, Environment -5, Voice 0.
        // Use -trimmusic, -trimsfx, -trimenv, -trimvoice on the launch line.
        private static readonly Dictionary<string, float> _trimDb = new Dictionary<string, float>
        {
            { Music,       TrimArg("-trimmusic", +5.5f) },
            { SFX,         TrimArg("-trimsfx",   -4.0f) },
            { Environment, TrimArg("-trimenv",   -5.0f) },
            { Voice,       TrimArg("-trimvoice",  0.0f) },
        };

        /// <summary>
        /// Reads the value after the flag with the invariant culture, so "-trimsfx -4.5" parses the
        /// same on every locale. A missing flag, a flag given last or an unparsable value gives the
        /// default. Read once, when the class first loads.
        /// </summary>
        private static float TrimArg(string name, float def)
        {
            var args = System.Environment.GetCommandLineArgs();
            int idx = Array.IndexOf(args, name);
            if (idx < 0 || idx + 1 >= args.Length) return def;
            if (float.TryParse(args[idx + 1], System.Globalization.NumberStyles.Float,
                               System.Globalization.CultureInfo.InvariantCulture, out var v)) return v;
            return def;
        }

        /// <summary>Fires when a bus volume percentage changes. (bus, newMasterMultiplier)</summary>
        public static event Action<string, float> VolumeChanged;

        /// <summary>Fires when the world-thinning fraction changes.</summary>
        public static event Action WorldThinChanged;

        /// <summary>
        /// Master world-thinning fraction, clamped to 0..1.
        /// </summary>
        public static float WorldThin { get; private set; } = 1f;

        public static void SetWorldThin(float f)
        {
            f = Mathf.Clamp01(f);
            const float dead = 0.01f;
            // Changes under 0.01 are dropped and not kept, so tiny steps never add up. A move to
            // exactly 1 always goes through, so full level is always reached.
            if (Mathf.Abs(f - WorldThin) < dead && !(f == 1f && WorldThin != 1f)) return;
            WorldThin = f;
            WorldThinChanged?.Invoke();
        }

        static readonly bool NoWide = Array.IndexOf(System.Environment.GetCommandLineArgs(), "-nowide") >= 0;
        const float WideningFactor = 1.26f;
        /// <summary>Stereo width for a bus: SFX and Environment are widened unless -nowide is given.</summary>
        public static float WidthFor(string bus)
            => (NoWide || (bus != SFX && bus != Environment)) ? 1f : WideningFactor;

        /// <summary>Buses that take the thinning duck (everything but Voice).</summary>
        public static bool Thins(string bus) => bus == SFX || bus == Environment || bus == Music;

        /// <summary>Fires when a bus mute state changes. (bus, newMasterMultiplier)</summary>
        public static event Action<string, float> MutedChanged;

        public static int GetPercent(string bus)
        {
            return _percent.TryGetValue(bus, out var v) ? v : DefaultPercent;
        }

        public static bool IsMuted(string bus)
        {
            return _muted.TryGetValue(bus, out var v) && v;
        }

        /// <summary>
        /// Compute the linear multiplier for a bus from its percentage, mute state,
        /// per-bus trim and attention-focus duck. Muted or 0% → 0.
        /// </summary>
        public static float GetLinearMultiplier(string bus)
        {
            if (IsMuted(bus)) return 0f;
            int pct = GetPercent(bus);
            if (pct <= 0) return 0f;
            // Exponential curve: 0.5 * 10^(0.24 * (pct-50)/20)
            // Gives 50% → 0.5 linear, 75% → 1.0, 100% → 2.0.
            float baseline = ((float)pct - DefaultPercent) / 20.0f;
            float linear = 0.5f * Mathf.Pow(10f, (0.24f * baseline - 0f));
            // Apply the per-bus dB trim on top.
            float trim = _trimDb.TryGetValue(bus, out var td) ? td : 0f;
            float focus = AttentionFocus.Ducks(bus) ? AttentionFocus.Factor : 1f;
            // Trim turns dB into gain: Music +5.5 dB gives about ×1.88 and SFX -4 dB about ×0.63.
            // Music at 50 percent comes out near 0.94 before the focus factor.
            return linear * Mathf.Pow(10f, trim / 20f) * focus;
        }

        public static void SetMuted(string bus, bool muted)
        {
            if (!_muted.ContainsKey(bus)) return;
            if (_muted[bus] == muted) return;
            _muted[bus] = muted;
            // Mute leaves the master shift alone, and the saved settings hold percentages only.
            MutedChanged?.Invoke(bus, GetLinearMultiplier(bus));
        }

        public static void SetPercent(string bus, int percent)
        {
            percent = Mathf.Clamp(percent, 0, 100);
            if (!_percent.ContainsKey(bus)) return;
            if (_percent[bus] == percent) return;
            _percent[bus] = percent;
            // Runs before the event, so handlers already see the new master shift. An unknown bus
            // or an unchanged value returns earlier with no event.
            UpdateMasterShift();
            VolumeChanged?.Invoke(bus, GetLinearMultiplier(bus));
        }

        /// <summary>Sets the master stage's volume shift from the average
        /// squared level of all groups, in dB, floored at -30 dB.</summary>
        static void UpdateMasterShift()
        {
            double perceivedSum = 0;
            int groups = 0;
            foreach (var p in _percent.Values)
            {
                groups++;
                // A zero group still counts in the divisor. All four at 50 give 0 dB. One at 100
                // with the rest at 50 gives about +6.7 dB. All at zero give the -30 dB floor. Mute
                // and trim play no part.
                if (p <= 0) continue; // zero group adds nothing
                double linear = Mathf.Pow(10f, 0.24f * (p - DefaultPercent) / 20f);
                perceivedSum += linear * linear;
            }
            float dB = groups == 0 || perceivedSum <= 0
                ? -30f
                : (float)(10.0 * Math.Log10(perceivedSum / groups));
            MasterStage.VolumeShiftDb = Mathf.Max(-30f, dB);
        }

        public static void Adjust(string bus, int delta)
        {
            SetPercent(bus, GetPercent(bus) + delta);
        }
    }
}
