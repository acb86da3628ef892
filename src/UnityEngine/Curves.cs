/*
 * Defines keyframed curves and gradients. AnimationCurve keeps its keys sorted by time through
 * AddKey, and Evaluate finds the two keys around t and blends them with cubic Hermite terms.
 * Linear and SmoothTangents only set key tangents. Gradient sorts copies of its colour and alpha
 * keys in SetKeys, and Evaluate reads each list on its own before joining them into one Color.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    // ==================== AnimationCurve ============================================================
    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;

        /// <summary>
        /// Zero tangents make the curve flat at this key, so it eases in and out.
        /// </summary>
        public Keyframe(float time, float value) { this.time = time; this.value = value; inTangent = outTangent = 0f; }
        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent;
        }
    }

    // Keys sorted by time; cubic Hermite between keys from their tangents, held flat before the
    // first key and after the last.
    public class AnimationCurve
    {
        readonly List<Keyframe> _keys = new();

        /// <summary>
        /// Keys go through AddKey, so a key at a time already taken is dropped and the first one
        /// kept.
        /// </summary>
        public AnimationCurve(params Keyframe[] keys) { foreach (var k in keys) AddKey(k); }

        // A straight line from (t0, v0) to (t1, v1).
        public static AnimationCurve Linear(float t0, float v0, float t1, float v1)
        {
            // Both keys get the line's slope, which makes the Hermite blend exactly straight. For
            // 0→0 and 2→4 the slope is 2, and Evaluate(1) returns 2. If t0 equals t1, AddKey
            // refuses the second key and only one key at v0 remains.
            float s = t1 != t0 ? (v1 - v0) / (t1 - t0) : 0f;
            return new AnimationCurve(new Keyframe(t0, v0, 0f, s), new Keyframe(t1, v1, s, 0f));
        }

        public int length => _keys.Count;

        // Inserts in time order and returns the index; -1 when a key already sits at that time.
        public int AddKey(Keyframe key)
        {
            int i = 0;
            while (i < _keys.Count && _keys[i].time < key.time) i++;
            if (i < _keys.Count && _keys[i].time == key.time) return -1;
            _keys.Insert(i, key);
            return i;
        }

        public float Evaluate(float t)
        {
            int n = _keys.Count;
            // An empty curve gives 0. Values before the first key or after the last key are held
            // at the end values.
            if (n == 0) return 0f;
            if (t <= _keys[0].time) return _keys[0].value;
            if (t >= _keys[n - 1].time) return _keys[n - 1].value;
            // The scan stops at the first key whose time is not below t. It cannot run off the
            // end, because t is already below the last key's time. If t lands exactly on a key, s
            // is 1 and that key's value is returned.
            int i = 1;
            while (_keys[i].time < t) i++;
            Keyframe a = _keys[i - 1], b = _keys[i];
            // dt is positive because keys are sorted and never share a time. The tangents are
            // multiplied by dt because the basis works in s from 0 to 1.
            float dt = b.time - a.time, s = (t - a.time) / dt, s2 = s * s, s3 = s2 * s;
            return (2f * s3 - 3f * s2 + 1f) * a.value + (s3 - 2f * s2 + s) * a.outTangent * dt
                 + (-2f * s3 + 3f * s2) * b.value + (s3 - s2) * b.inTangent * dt;
        }

        // Sets both tangents of the key to one slope, blended from the slopes to its neighbours:
        // weight 0 is their average, 1 the slope from the previous key, -1 the slope to the next.
        public void SmoothTangents(int index, float weight)
        {
            // A bad index, or fewer than two keys, leaves the curve unchanged.
            if (index < 0 || index >= _keys.Count || _keys.Count < 2) return;
            Keyframe k = _keys[index];
            float? before = index > 0 ? Slope(_keys[index - 1], k) : null;
            float? after = index < _keys.Count - 1 ? Slope(k, _keys[index + 1]) : null;
            // With slopes of 2 before and 4 after, weight 0 gives 3 and weight 1 gives 2. An end
            // key has only one neighbour, so it takes that slope whatever the weight.
            float m = before.HasValue && after.HasValue
                ? (1f + weight) * 0.5f * before.Value + (1f - weight) * 0.5f * after.Value
                : before ?? after.Value;
            k.inTangent = k.outTangent = m;
            _keys[index] = k;
        }

        static float Slope(Keyframe a, Keyframe b) => b.time != a.time ? (b.value - a.value) / (b.time - a.time) : 0f;
    }

    // ==================== Gradient ==================================================================
    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color color, float time) { this.color = color; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha, time;

        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    // Colour and alpha keyed separately, each blended linearly between its keys and held at the ends.
    public class Gradient
    {
        GradientColorKey[] _colors = { new(Color.white, 0f), new(Color.white, 1f) };
        GradientAlphaKey[] _alphas = { new(1f, 0f), new(1f, 1f) };

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            // The arrays are copied, so later changes to the caller's arrays have no effect. A
            // null argument throws here.
            _colors = (GradientColorKey[])colorKeys.Clone();
            _alphas = (GradientAlphaKey[])alphaKeys.Clone();
            Array.Sort(_colors, (p, q) => p.time.CompareTo(q.time));
            Array.Sort(_alphas, (p, q) => p.time.CompareTo(q.time));
        }

        public Color Evaluate(float t)
        {
            // With no colour keys the result is white. With no alpha keys the alpha comes from the
            // chosen colour key's own alpha.
            Color c = Color.white;
            int n = _colors.Length;
            if (n > 0)
            {
                // i becomes the first key at or after t. At 0 or n the end colour is held.
                int i = 0;
                while (i < n && _colors[i].time < t) i++;
                if (i == 0) c = _colors[0].color;
                else if (i == n) c = _colors[n - 1].color;
                else
                {
                    GradientColorKey a = _colors[i - 1], b = _colors[i];
                    // With black at 0, white at 1 and t = 0.25, the result is a grey of 0.25.
                    c = Color.Lerp(a.color, b.color, Mathf.InverseLerp(a.time, b.time, t));
                }
            }
            n = _alphas.Length;
            if (n > 0)
            {
                int i = 0;
                while (i < n && _alphas[i].time < t) i++;
                if (i == 0) c.a = _alphas[0].alpha;
                else if (i == n) c.a = _alphas[n - 1].alpha;
                else
                {
                    GradientAlphaKey a = _alphas[i - 1], b = _alphas[i];
                    // Alpha is blended on its own key times, which need not match the colour keys.
                    c.a = Mathf.Lerp(a.alpha, b.alpha, Mathf.InverseLerp(a.time, b.time, t));
                }
            }
            return c;
        }
    }
}
