using System;

namespace UnityEngine
{
    // The stereo master bus, run by AudioEngine on the mixer thread over each
    // finished block: a slow leveler, three gently compressed bands, and a peak
    // limiter that keeps the output under full scale.
    public sealed class MasterStage
    {
        // Off, AudioEngine uses its plain safety limiter instead.
        public static bool On = true;
        // While set (the head chant), the leveler's gain stays where it is.
        public static volatile bool HoldVoiceLevel;
        // The perceived level of the volume buses in dB (AudioBus). The leveler's target moves
        // with it, so turning the buses down is not levelled back up.
        public static volatile float VolumeShiftDb;

        private const float Rate = 48000f;
        // Leveler: the world (the key) is brought towards -22 dBFS, by at most 9 dB down or
        // 6 dB up. Below -55 dBFS it is silence, and nothing is learnt from it.
        private const float TargetDb = -22f, MaxCutDb = -9f, MaxBoostDb = 6f, GateDb = -55f;
        // Limiter ceiling, about -0.3 dBFS.
        private const float Ceiling = 0.966f;

        private float _levelDb = float.NaN, _gainDb, _gainLin = 1f;

        // Bands: low under 200 Hz, mid up to 4 kHz, high above; each has a stereo-linked
        // envelope and a 2:1 compressor above its threshold.
        private static readonly float[] Thresh = { -18f, -20f, -24f };
        private const float Ratio = 2f;
        private readonly float _aLow = 1f - MathF.Exp(-2f * MathF.PI * 200f / Rate);
        private readonly float _aHigh = 1f - MathF.Exp(-2f * MathF.PI * 4000f / Rate);
        private readonly float _att = 1f - MathF.Exp(-1f / (Rate * 0.005f));
        private readonly float _rel = 1f - MathF.Exp(-1f / (Rate * 0.15f));
        private readonly float[] _lp1 = new float[2], _lp2 = new float[2], _env = new float[3];
        private readonly float[] _band = new float[6], _bandGain = new float[3];
        private readonly double[] _cutSum = new double[3];
        private long _bandN;

        // Limiter: the gain drops at once to put a peak on the ceiling and recovers over 80 ms.
        private readonly float _limRel = 1f - MathF.Exp(-1f / (Rate * 0.08f));
        private float _lim = 1f;
        private long _limN, _limOn;

        public float LevelerDb => _gainDb;
        // Deepest limiter cut since the last reset, in dB (0 or below).
        public float DeepestCutDb { get; set; }

        public void Process(float[] mix, float[] key, int frames, bool quietLong)
        {
            Level(mix, key, frames, quietLong);
            Bands(mix, frames);
            Limit(mix, frames);
        }

        private void Level(float[] mix, float[] key, int frames, bool quietLong)
        {
            double p = 0;
            for (int i = 0; i < frames * 2; i++) p += key[i] * key[i];
            float keyDb = 10f * MathF.Log10((float)(p / (frames * 2)) + 1e-12f);
            float dt = frames / Rate;
            float g0 = _gainLin;
            if (!HoldVoiceLevel && keyDb > GateDb)
            {
                // The level follows a rise within about a second and a fall over three.
                if (float.IsNaN(_levelDb)) _levelDb = keyDb;
                else _levelDb += (keyDb - _levelDb) * (1f - MathF.Exp(-dt / (keyDb > _levelDb ? 1f : 3f)));
                float want = Math.Clamp(TargetDb + VolumeShiftDb - _levelDb, MaxCutDb, MaxBoostDb);
                // After two seconds without speech the leveler relaxes to half its correction,
                // so the world breathes again while nobody talks.
                if (quietLong) want *= 0.5f;
                _gainDb += (want - _gainDb) * (1f - MathF.Exp(-dt / 2f));
                _gainLin = MathF.Pow(10f, _gainDb / 20f);
            }
            // The gain glides across the block from the last block's value.
            float step = (_gainLin - g0) / frames;
            for (int n = 0; n < frames; n++)
            {
                float g = g0 + step * (n + 1);
                mix[n * 2] *= g;
                mix[n * 2 + 1] *= g;
            }
        }

        private void Bands(float[] mix, int frames)
        {
            for (int n = 0; n < frames; n++)
            {
                for (int c = 0; c < 2; c++)
                {
                    // Low = a one-pole low-pass; what is left is split again at 4 kHz. The three
                    // bands add back to the input exactly.
                    float x = mix[n * 2 + c];
                    _lp1[c] += _aLow * (x - _lp1[c]);
                    float rest = x - _lp1[c];
                    _lp2[c] += _aHigh * (rest - _lp2[c]);
                    _band[c] = _lp1[c];
                    _band[2 + c] = _lp2[c];
                    _band[4 + c] = rest - _lp2[c];
                }
                for (int b = 0; b < 3; b++)
                {
                    float e = Math.Max(Math.Abs(_band[b * 2]), Math.Abs(_band[b * 2 + 1]));
                    _env[b] += (e - _env[b]) * (e > _env[b] ? _att : _rel);
                    float over = 20f * MathF.Log10(_env[b] + 1e-9f) - Thresh[b];
                    float cut = over > 0f ? -over * (1f - 1f / Ratio) : 0f;
                    _cutSum[b] -= cut;
                    _bandGain[b] = cut < 0f ? MathF.Pow(10f, cut / 20f) : 1f;
                }
                for (int c = 0; c < 2; c++)
                    mix[n * 2 + c] = _band[c] * _bandGain[0] + _band[2 + c] * _bandGain[1] + _band[4 + c] * _bandGain[2];
            }
            _bandN += frames;
            // Tiny filter states are zeroed so silence never runs on denormal numbers.
            for (int i = 0; i < 3; i++) if (_env[i] < 1e-12f) _env[i] = 0f;
            for (int c = 0; c < 2; c++) { if (Math.Abs(_lp1[c]) < 1e-15f) _lp1[c] = 0f; if (Math.Abs(_lp2[c]) < 1e-15f) _lp2[c] = 0f; }
        }

        private void Limit(float[] mix, int frames)
        {
            float deepest = 1f;
            for (int n = 0; n < frames; n++)
            {
                float pk = Math.Max(Math.Abs(mix[n * 2]), Math.Abs(mix[n * 2 + 1]));
                if (pk * _lim > Ceiling) _lim = Ceiling / pk;
                mix[n * 2] *= _lim;
                mix[n * 2 + 1] *= _lim;
                if (_lim < 0.999f) _limOn++;
                if (_lim < deepest) deepest = _lim;
                _lim += (1f - _lim) * _limRel;
            }
            _limN += frames;
            float db = 20f * MathF.Log10(Math.Max(deepest, 1e-4f));
            if (db < DeepestCutDb) DeepestCutDb = db;
        }

        // Average cut of each band since the last read. Reset on read.
        public string TakeBands()
        {
            double n = Math.Max(1, _bandN);
            string s = $"bands cut low {_cutSum[0] / n:0.0} / mid {_cutSum[1] / n:0.0} / high {_cutSum[2] / n:0.0} dB";
            _cutSum[0] = _cutSum[1] = _cutSum[2] = 0;
            _bandN = 0;
            return s;
        }

        // Share of samples the limiter was cutting since the last read. Reset on read.
        public string TakeLimShare()
        {
            string s = $"limiting {100.0 * _limOn / Math.Max(1, _limN):0}% of the time";
            _limN = _limOn = 0;
            return s;
        }
    }
}
