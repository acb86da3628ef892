using UnityEngine;

namespace PathwayToMiririx.Audio;

/// <summary>
/// Moves a source steadily around its parent, either on a horizontal circle (with a drifting
/// height) or on a vertical circle offset sideways by <see cref="LateralOffset"/>. Radius,
/// height and speed wander on low-frequency Perlin curves seeded per source, and the direction
/// of travel eases into a reversal at random intervals.
/// </summary>
internal sealed class FloatAround : MonoBehaviour
{
    public FloatMode Mode = FloatMode.Horizontal;
    public float LateralOffset;                        // Vertical mode only: fixed x offset of the circle

    public float MinRadius = 3.5f, MaxRadius = 8f;
    public float MinHeight = -1.2f, MaxHeight = 3f;   // Horizontal
    public float MinSpeed = 8f, MaxSpeed = 22f;       // degrees/sec around the circle
    public float MinTurnGap = 30f, MaxTurnGap = 80f;  // seconds before it slows and reverses
    public float Direction = 1f;                      // +1/-1, starting direction
    public float StartAngle = float.NaN;              // NaN: uniform on the circle

    float _seed, _angle, _dir, _targetDir, _nextTurn;

    void Start()
    {
        _seed = Random.Range(0f, 100f);
        _angle = float.IsNaN(StartAngle) ? Random.Range(0f, 360f) : StartAngle;
        // Any Direction of zero or more counts as +1; a negative one counts as -1.
        _dir = _targetDir = Direction >= 0 ? 1f : -1f;
        // A MinTurnGap of zero or less turns reversals off.
        _nextTurn = MinTurnGap > 0f ? Time.time + Random.Range(MinTurnGap, MaxTurnGap) : float.PositiveInfinity;
        Place(Time.time);
    }

    void Update()
    {
        float t = Time.time;
        if (t >= _nextTurn) { _targetDir = -_targetDir; _nextTurn = t + Random.Range(MinTurnGap, MaxTurnGap); }
        // _dir moves 0.5 per second, so a reversal from +1 to -1 takes 4 s, slowing to a stop
        // before it speeds up the other way.
        _dir = Mathf.MoveTowards(_dir, _targetDir, Time.deltaTime / 2f);
        // The speed tracks across its span on a low-frequency Perlin curve seeded per source.
        var sp = Mathf.Lerp(MinSpeed, MaxSpeed, Mathf.PerlinNoise(_seed, t * 0.05f));
        _angle += _dir * sp * Time.deltaTime;
        Place(t);
    }

    void Place(float t)
    {
        float ar = _angle * Mathf.Deg2Rad;
        // Lerp clamps its factor to 0-1, so radius, height and speed stay within their bounds. The
        // seed offsets of 10 and 20 keep the three curves apart.
        float r = Mathf.Lerp(MinRadius, MaxRadius, Mathf.PerlinNoise(_seed + 10, t * 0.04f));
        if (Mode == FloatMode.Horizontal)
        {
            float h = Mathf.Lerp(MinHeight, MaxHeight, Mathf.PerlinNoise(_seed + 20, t * 0.035f));
            // Angle 0 lies on local +z and 90° on +x, so at 90° the source sits at (r, h, 0).
            transform.localPosition = new Vector3(Mathf.Sin(ar) * r, h, Mathf.Cos(ar) * r);
        }
        else
        {
            // Vertical circle in the y-z plane, pushed out along x by LateralOffset.
            transform.localPosition = new Vector3(LateralOffset, Mathf.Sin(ar) * r, Mathf.Cos(ar) * r);
        }
    }

    public enum FloatMode { Horizontal, Vertical }
}
