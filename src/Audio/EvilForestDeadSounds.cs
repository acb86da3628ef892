using System.Collections.Generic;
using UnityEngine;

namespace PathwayToMiririx.Audio;

/// <summary>
/// "Evil Forest" dead-things sounds: now and then plays a random clip from the
/// Resources folder (cracking twigs, rustling grass, breaking branches) as a one-shot
/// source placed on a ring around the player. Clips named "Near_*" play closer
/// (6-14 m), the rest 15-45 m out; mono clips are fully 3D, others play flat.
/// </summary>
public sealed class EvilForestDeadSounds : MonoBehaviour
{
    /// <summary>Resources.LoadAll folder under Resources/.</summary>
    public const string FOLDER = "Audio/Ambiance/EvilForest";

    const float GAP_MIN = 14f, GAP_MAX = 40f;
    const float FIRST_MIN = 8f, FIRST_MAX = 18f;
    const float VOLUME = 0.7f;

    readonly List<AudioClip> _clips = new List<AudioClip>();
    AudioClip _last;  // the one just played, so it is not picked again straight away
    float _nextAt;
    Transform _player;

    /// <summary>Creates the component on a new child of <paramref name="parent"/>.</summary>
    public static EvilForestDeadSounds Attach(Transform parent)
    {
        var go = new GameObject("EvilForestDeadSounds");
        go.transform.SetParent(parent, false);
        return go.AddComponent<EvilForestDeadSounds>();
    }

    void Start()
    {
        // Loaded once; an empty folder leaves the pool empty and Update then does nothing for
        // good.
        _clips.AddRange(Resources.LoadAll<AudioClip>(FOLDER));   // Update() picks from the pool at random each time
        _nextAt = Time.time + Random.Range(FIRST_MIN, FIRST_MAX);
        Debug.Log($"[EVIL] dead-things sounds: {_clips.Count} recording(s) in {FOLDER}");
    }

    void Update()
    {
        if (_clips.Count == 0 || Time.time < _nextAt) return;
        if (_player == null)
        {
            var p = GameObject.FindGameObjectWithTag("Player");
            // Until a Player-tagged object exists the lookup repeats every frame, and the first
            // sound plays as soon as it appears.
            if (p == null) return;
            _player = p.transform;
        }

        // A random clip, not the one just played when there is the choice.
        AudioClip clip; int guard = 0;
        do clip = _clips[Random.Range(0, _clips.Count)];
        while (clip == _last && _clips.Count > 1 && ++guard < 8);
        _last = clip;
        // Close clips are named "Near_*"; the others keep the 15-45 m ring.
        var near = clip.name.StartsWith("Near_", System.StringComparison.OrdinalIgnoreCase);
        float dist = near ? Random.Range(6f, 14f) : Random.Range(15f, 45f);
        float ang = Random.Range(0f, 360f) * Mathf.Deg2Rad;
        // About 40% of sounds come from 5-10 m up, the rest from 0.3-2 m above the player.
        var at = _player.position + new Vector3(Mathf.Cos(ang) * dist,
            Random.value < 0.4f ? Random.Range(5f, 10f) : Random.Range(0.3f, 2f),
            Mathf.Sin(ang) * dist);

        var go = new GameObject("DeadSound_" + clip.name);
        go.transform.SetParent(transform, false);
        // Set after parenting, so this is a world position, and the sound stays at that spot while
        // the player moves on.
        go.transform.position = at;
        var src = go.AddComponent<AudioSource>();
        src.clip = clip;
        src.spatialBlend = clip.channels == 1 ? 1f : 0f;   // mono clips are fully 3D
        src.rolloffMode = AudioRolloffMode.Logarithmic;
        src.minDistance = 4f;
        src.maxDistance = 70f;
        src.volume = VOLUME;
        src.dopplerLevel = 0f;
        src.playOnAwake = false;
        // Stereo clips get neither spatialization nor SpatialSource, which matches their flat
        // blend.
        src.spatialize = clip.channels == 1;
        src.spatializePostEffects = false;
        if (clip.channels == 1) SpatialSource.Ensure(src);
        var bound = go.AddComponent<BoundAudioSource>();
        bound.Bus = "Environment";
        bound.SetBaseline(VOLUME);

        src.Play();
        // A new source plays at pitch 1, so the object is removed half a second after the clip
        // ends.
        Destroy(go, clip.length + 0.5f);
        // The gap starts after the clip ends, so one-shots never overlap: the next begins at least
        // 14 s after this one finishes.
        _nextAt = Time.time + clip.length + Random.Range(GAP_MIN, GAP_MAX);
    }
}
