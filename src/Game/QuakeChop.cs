using System;
using UnityEngine;

namespace PathwayToMiririx.Game;

/// <summary>
/// Chops the quake's audio into pulses that quicken toward its end: 0.375 s notes in the first
/// quarter of the quake, then 0.1875, 0.09375 and 0.046875 s in the last quarter.
///
/// <para>
/// Each note is open for its first half and silent for the second, with <see cref="EDGE"/>-second
/// ramps at both edges of the open half so the cuts don't click.
/// </para>
/// </summary>
[RequireComponent(typeof(AudioSource))]
public sealed class QuakeChop : MonoBehaviour
{
    const double BEAT = 0.375;             // note length in the quake's first quarter, s
    const double EDGE = 0.003;             // ramp length at each edge of a pulse, s

    /// <summary>
    /// Static, so one Arm sizes the chop for every QuakeChop source at once.
    /// </summary>
    static double _window = 22;            // length of the quake, s
    
    /// <summary>
    /// This is the quake's end as an absolute DSP sample count at 48 kHz; 0 means disarmed. Every
    /// sample count here assumes a 48 kHz output rate.
    /// </summary>
    static long _endSample;

    /// <summary>
    /// Size the chop to the actual quake, in s, and arm it to end that long from now.
    /// </summary>
    public static void Arm(float quakeSeconds)
    {
        // The four stretches in Gain scale with this length.
        _window = Math.Max(1, quakeSeconds);
        // _window is floored at 1 s, but the end time uses the raw length. Arm(22) gives stretches
        // of 5.5 s.
        _endSample = (long)(AudioSettings.dspTime * 48000) + (long)(quakeSeconds * 48000f);
        Debug.Log($"[CHOP] armed: the whole {quakeSeconds:0.00} s quake, four stretches of {quakeSeconds / 4f:0.00} s, ending at dsp {_endSample / 48000.0:F3}");
    }
    public static void Disarm()
    {
        _endSample = 0L;
    }
    public static double EndDsp => _endSample / 48000.0;
    public static void Add(AudioSource src)
    {
        if (src.GetComponent<QuakeChop>() == null)
        {
            src.gameObject.AddComponent<QuakeChop>();
        }
    }

    // Gain for a point r seconds before the quake's end: 1 outside the quake, otherwise the
    // chop envelope.
    public static float Gain(double r)
    {
        // With W = 22, r up to 5.5 uses 0.046875 s notes, up to 11 uses 0.09375, up to 16.5 uses
        // 0.1875, and above that 0.375. Each stretch halves the note length.
        double W = _window;
        if (r <= 0 || r > W)
        {
            return 1;
        }

        // Note length by time remaining: the last quarter is fastest, the first slowest.
        double sub = r <= W * 0.25 ? 0.046875f
            : r <= W * 0.5 ? 0.09375f
            : r <= W * 0.75 ? 0.1875f : BEAT;

        double rel = r / sub;
        // Note boundaries sit on whole multiples of sub before the end, so the last pulse closes
        // exactly at the end. At a boundary inPart equals sub and wraps to 0.
        double inPart = (1 - (rel - Math.Floor(rel))) * sub;
        if (inPart >= sub)
        {
            inPart -= sub;
        }
        double half = sub * 0.5;
        // Gain rises over the first 3 ms of the open half and falls over its last 3 ms. A 0.046875
        // s note has a 23.4 ms open half.
        return inPart < half ? (float)(Math.Min(1.0, inPart / EDGE) * Math.Min(1.0, (half - inPart) / EDGE)) : 0f;
    }

    private void OnAudioFilterRead(float[] data, int channels)
    {
        // The end is read once so a Disarm during this buffer cannot mix old and new values.
        long end = _endSample;
        if (end == 0L)
        {
            return;
        }
        int frames = data.Length / channels;
        long buffStart = (long)(AudioSettings.dspTime * 48000);
        const double Sr = 48000;
        double endIn = (end - buffStart) / Sr;
        // The whole buffer is skipped when even its last frame is earlier than the chop window, or
        // the end has passed.
        if ((end - buffStart - frames) / Sr > _window || endIn <= 0)
        {
            return;
        }
        for (int i = 0; i < frames; i++)
        {
            // r shrinks as i advances, because later frames are closer to the end.
            float g = Gain((end - buffStart - i) / Sr);
            if (g >= 1)
            {
                continue;
            }
            for (int c = 0; c < channels; c++)
            {
                data[i * channels + c] *= g;
            }
        }
    }
}

/// <summary>
/// Treble for the quake: a +3 dB RBJ high shelf at 3 kHz.
/// </summary>
[RequireComponent(typeof(AudioSource))]
public sealed class QuakeTreble : MonoBehaviour
{
    const double F0 = 3000;
    const double GAIN_DB = 3.0;
    // RBJ high shelf at F0, slope S = 1. Stateful biquad run in the audio filter callback.
    static readonly double B0;
    static readonly double B1;
    static readonly double B2;
    static readonly double A1;
    static readonly double A2;
    /// <summary>
    /// Filter history belongs to each component, so each source filters on its own. Channels past 8
    /// pass through unchanged.
    /// </summary>
    readonly double[] _x1 = new double[8], _x2 = new double[8], _y1 = new double[8], _y2 = new double[8];
    /// <summary>
    /// Coefficients are computed once for 48 kHz and normalized by a0. A = 10^(3/40) ≈ 1.189, and
    /// w0 = 2π·3000/48000 ≈ 0.393 rad.
    /// </summary>
    static QuakeTreble()
    {
        double A = Math.Pow(10, GAIN_DB / 40);
        double w0 = 2 * Math.PI * F0 / 48000;
        double cos = Math.Cos(w0), sin = Math.Sin(w0);
        double al = sin / 2 * Math.Sqrt(2);
        double beta = 2 * Math.Sqrt(A) * al;
        double a0 = A + 1 - ((A - 1) * cos) + beta;
        B0 = A * (A + 1 + ((A - 1) * cos) + beta) / a0;
        B1 = -2 * A * (A - 1 + ((A + 1) * cos)) / a0;
        B2 = A * (A + 1 + ((A - 1) * cos) - beta) / a0;
        A1 = 2 * (A - 1 - ((A + 1) * cos)) / a0;
        A2 = (A + 1 - ((A - 1) * cos) - beta) / a0;
    }
    public static void Add(GameObject go)
    {
        if (go != null && go.GetComponent<QuakeTreble>() == null)
        {
            go.AddComponent<QuakeTreble>();
        }
    }

    private void OnAudioFilterRead(float[] data, int channels)
    {
        // interleaved: per-channel state, so every channel is run (capped at the state arrays).
        int chs = Math.Min(channels, 8);
        // A trailing partial frame is left unfiltered.
        for (int i = 0; i + channels <= data.Length; i += channels)
        {
            for (int c = 0; c < chs; c++)
            {
                double x0 = data[i + c];
                double y0 = B0 * x0 + B1 * _x1[c] + B2 * _x2[c] - A1 * _y1[c] - A2 * _y2[c];
                _x2[c] = _x1[c]; _x1[c] = x0;
                _y2[c] = _y1[c]; _y1[c] = y0;
                data[i + c] = (float)y0;
            }
        }
    }
}

/// <summary>
/// Edge for the quake, two filters in series:
/// <list type="bullet">
/// <item>3.5 kHz, +4 dB, RBJ peaking Q 0.9</item>
/// <item>7 kHz, +3 dB, RBJ high shelf S=1</item>
/// </list>
/// Both stateful biquads in OnAudioFilterRead. The peak runs before the shelf.
/// </summary>
public sealed class QuakeEdge : MonoBehaviour
{
    // state: 8 slots per channel (DF1 x1,x2,y1,y2 per filter, shifted on run)
    readonly double[] _s = new double[64];
    static QuakeEdge.Bq PeakEq(double f0, double q, double db)
    {
        double A = Math.Pow(10, db / 40);
        double w = 2 * Math.PI * f0 / 48000;
        double co = Math.Cos(w);
        double al = Math.Sin(w) / (2 * q);
        double a0 = 1 + (al / A);
        return new QuakeEdge.Bq
        {
            B0 = (1 + (al * A)) / a0, B1 = -2 * co / a0, B2 = (1 - (al * A)) / a0, A1 = -2 * co / a0, A2 = (1 - (al / A)) / a0
        };
    }
    static QuakeEdge.Bq HighShelf(double f0, double db)
    {
        double A = Math.Pow(10, db / 40);
        double w = 2 * Math.PI * f0 / 48000;
        double co = Math.Cos(w);
        // RBJ high-shelf with S = 1 (slope param, not Q in the general sense).
        double al = Math.Sin(w) / 2 * Math.Sqrt(2);
        double beta = 2 * Math.Sqrt(A) * al;
        double a0 = A + 1 - ((A - 1) * co) + beta;
        return new QuakeEdge.Bq
        {
            B0 = A * (A + 1 + ((A - 1) * co) + beta) / a0,
            B1 = -2 * A * (A - 1 + ((A + 1) * co)) / a0,
            B2 = A * (A + 1 + ((A - 1) * co) - beta) / a0,
            A1 = 2 * (A - 1 - ((A + 1) * co)) / a0,
            A2 = (A + 1 - ((A - 1) * co) - beta) / a0
        };
    }
    public static void Add(GameObject go)
    {
        if (go != null && go.GetComponent<QuakeEdge>() == null)
        {
            go.AddComponent<QuakeEdge>();
        }
    }
    /// <summary>
    /// Slots k to k+3 hold x1, x2, y1, y2. The peak uses c*8 and the shelf c*8+4, giving 8 channels
    /// × 8 = 64.
    /// </summary>
    double Run(in QuakeEdge.Bq f, int k, double x)
    {
        double y = f.B0 * x + f.B1 * _s[k] + f.B2 * _s[k + 1] - f.A1 * _s[k + 2] - f.A2 * _s[k + 3];
        _s[k + 1] = _s[k]; _s[k] = x;
        _s[k + 3] = _s[k + 2]; _s[k + 2] = y;
        return y;
    }

    struct Bq
    {
        public double B0, B1, B2, A1, A2;
    }
    static readonly QuakeEdge.Bq Peak = PeakEq(3500, 0.9, 4);
    static readonly QuakeEdge.Bq Shelf = HighShelf(7000, 3);
    private void OnAudioFilterRead(float[] data, int channels)
    {
        int chs = Math.Min(channels, 8);
        for (int i = 0; i + channels <= data.Length; i += channels)
        {
            for (int c = 0; c < chs; c++)
            {
                // The peak's output feeds the shelf, so the peak always runs first.
                data[i + c] = (float)this.Run(Shelf, (c * 8) + 4, this.Run(Peak, c * 8, data[i + c]));
            }
        }
    }
}

/// <summary>
/// Turns on reflections-first rendering for a stationary ambience: sets
/// <c>ReflectFirst</c> on the object's Steam Audio voice, if it has one.
/// </summary>
public static class QuakeReflect
{
    public static void Mark(GameObject go)
    {
        // A null object, or one without a voice, is left untouched.
        var voice = go != null ? go.GetComponent<PathwayToMiririx.Audio.SteamAudio.SteamAudioVoice>() : null;
        if (voice != null)
        {
            voice.ReflectFirst = true;
        }
    }
}
