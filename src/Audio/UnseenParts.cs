using UnityEngine;

namespace PathwayToMiririx.Audio;

/// <summary>
/// Extra whole sounds played at random intervals, one at a time and never overlapping;
/// every emission is logged under -selftest.
/// </summary>
internal sealed class StereoNowAndThen : MonoBehaviour
{
    static readonly bool Log = System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-selftest") >= 0;

    public AudioSource Source;
    public AudioClip[] Clips;

    const float GAP_MIN = 45f, GAP_MAX = 100f;   // s after the previous one ends, every time
    private float _nextAt;

    void Start() => _nextAt = Time.time + Random.Range(20f, 50f);   // first one comes sooner than the rest

    void Update()
    {
        if (Source == null || Clips == null || Clips.Length == 0 || Time.time < _nextAt) return;
        // Unlike the other emitters, this one may play the same clip twice running.
        Source.clip = Clips[Random.Range(0, Clips.Length)];
        Source.Play();
        if (Log) Debug.Log($"[UNSEEN] stereo addition: {Source.clip.name}");
        // The wait counts from the end of the clip: a 12 s clip with a 45-100 s gap starts the
        // next one 57-112 s after this one began.
        _nextAt = Time.time + Source.clip.length + Random.Range(GAP_MIN, GAP_MAX);
    }
}

/// <summary>
/// Moan cries picked one at a time from a list (no immediate repeats when there is a choice),
/// played in sequence: each one waits until the previous has finished plus a random pause.
/// A cry is only sounded while the listener is within the source's max distance.
/// </summary>
internal sealed class MoanSpot : MonoBehaviour
{
    static readonly bool Log = System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-selftest") >= 0;

    public AudioSource Source;
    public AudioClip[] Cries;

    public float GapMin = 25f, GapMax = 60f;   // s after one finishes before the next sounds
    public float FirstMin = 5f, FirstMax = -1f;

    private Transform _ears;
    private AudioClip _last;
    private float _nextAt;

    /// <summary>
    /// A FirstMax of zero or less borrows GapMax, so the defaults put the first cry 5-60 s after
    /// Start.
    /// </summary>
    void Start() => _nextAt = Time.time + Random.Range(FirstMin, FirstMax > 0f ? FirstMax : GapMax);

    void Update()
    {
        if (Source == null || Cries == null || Cries.Length == 0 || Time.time < _nextAt) return;
        if (_ears == null)
            _ears = OpenAlOutput.Ears != null ? OpenAlOutput.Ears : Object.FindFirstObjectByType<AudioListener>()?.transform;

        // A fresh cry each time, and not the one just sounded when there is the choice.
        AudioClip cry;
        int guard = 0;
        do cry = Cries[Random.Range(0, Cries.Length)];
        while (cry == _last && Cries.Length > 1 && ++guard < 8);
        _last = cry;

        // With no listener found, the distance counts as zero and the cry sounds anyway.
        float r = (_ears != null) ? Vector3.Distance(_ears.position, transform.position) : 0f;
        // Out of range, the cry is still drawn and timed, so the schedule and the no-repeat memory
        // keep running whether or not anything is heard.
        if (r < Source.maxDistance)   // only sound it while the listener is in range
        {
            Source.clip = cry;
            Source.pitch = Random.Range(0.94f, 1.04f);
            Source.Play();
            if (Log) Debug.Log($"[UNSEEN] {name}: {cry.name} at {r:0} m");
        }

        // Next one comes after this one finishes, plus the usual pause -- sequential, never overlapping.
        _nextAt = Time.time + (cry.length / Mathf.Max(0.5f, Source.pitch)) + Random.Range(GapMin, GapMax);
    }
}
