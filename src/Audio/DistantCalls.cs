using UnityEngine;

namespace PathwayToMiririx.Audio;

/// <summary>
/// Distant calls: now and then plays one clip, drawn at random from <see cref="Clips"/>,
/// from a random point on a ring 40-65 m around the listener and a few metres above it.
/// The same clip is not played twice running when there is a choice.
/// </summary>
internal sealed class DistantCalls : MonoBehaviour
{
    /// <summary>Every call is logged when the game runs with -selftest.</summary>
    static readonly bool Log = System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-selftest") >= 0;

    /// <summary>The source the calls play from; it moves with this object.</summary>
    public AudioSource Source;

    /// <summary>The recordings to draw from at random.</summary>
    public AudioClip[] Clips;

    public float GapMin = 50f;     // s, shortest wait between calls
    public float GapMax = 120f;    // s, longest wait between calls
    public float FirstMin = 25f;   // and the wait for the first one,
    public float FirstMax = 60f;   // uniform random in these bounds

    private Transform _ears;
    private AudioClip _last;
    private float _nextAt;

    void Start()
    {
        _nextAt = Time.time + Random.Range(FirstMin, FirstMax);
    }

    void Update()
    {
        if (Source == null || Clips == null || Clips.Length == 0 || Time.time < _nextAt) return;

        // The listener is wherever OpenAlOutput.Ears put the player's ears, else the scene's AudioListener.
        if (_ears == null)
            _ears = OpenAlOutput.Ears != null
                ? OpenAlOutput.Ears
                : Object.FindFirstObjectByType<AudioListener>()?.transform;
        // With no listener yet, _nextAt is left unchanged, so the check repeats every frame and
        // the call fires as soon as a listener turns up.
        if (_ears == null) return;

        // A fresh call each time, and not the one just played when there is the choice.
        AudioClip clip;
        // Caps the redraws at eight, so a list holding the same clip in every slot still ends
        // instead of looping forever.
        int guard = 0;
        do clip = Clips[Random.Range(0, Clips.Length)];
        while (clip == _last && Clips.Length > 1 && ++guard < 8);
        _last = clip;

        // Random place on a ring 40-65 m out, 1-4 m above the listener.
        float ang = Random.Range(0f, 2f * Mathf.PI);
        float dist = Random.Range(40f, 65f);
        // The position is set once per call, so the call stays at that spot while the listener
        // moves.
        transform.position = _ears.position + new Vector3(Mathf.Cos(ang) * dist, Random.Range(1f, 4f), Mathf.Sin(ang) * dist);

        Source.clip = clip;
        Source.pitch = Random.Range(0.95f, 1.03f);   // slight pitch variation
        Source.Play();
        if (Log) Debug.Log($"[EVIL] howl: {clip.name} at {dist:0} m");
        _nextAt = Time.time + Random.Range(GapMin, GapMax) + (GapMin < 40f ? 0f : clip.length / Source.pitch);
    }
}
