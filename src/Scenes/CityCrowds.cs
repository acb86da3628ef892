/*
 * Places one looping 3D crowd source at each spot, and for each runs a coroutine that plays a
 * random part of its take for a while with fades, then goes quiet. Start loads up to five clips,
 * skipping missing ones, and builds the sources; each coroutine then sets its source's volume
 * through the BoundAudioSource baseline on the Environment bus.
 */
using UnityEngine;

namespace PathwayToMiririx.Scenes;

// Slow beds of crowd noise at fixed spots: takes are City_Crowd_1..5. Each spot plays one
// take in 15-35s stretches separated by 6-20s of quiet.
public sealed class CityCrowds : MonoBehaviour
{
    public Vector3[] Spots;

    private const float VOL = 0.55f;
    private const float MIN_D = 4f;
    private const float MAX_D = 40f;

    void Start()
    {
        var clips = new System.Collections.Generic.List<AudioClip>();
        for (int i = 1; i <= 5; i++)
        {
            var c = Resources.Load<AudioClip>($"Audio/Ambiance/City/City_Crowd_{i}");
            if (c != null)
                clips.Add(c);
        }
        // With no clips loaded or no spots assigned, nothing is built.
        if (clips.Count == 0 || Spots == null)
            return;
        for (int i = 0; i < Spots.Length; i++)
        {
            // Spots cycle through the takes: with 5 clips and 7 spots, spots 5 and 6 reuse takes 0
            // and 1.
            var clip = clips[i % clips.Count]; // a mix of takes across the spots
            var go = new GameObject("CityCrowd_" + i);
            go.transform.SetParent(transform, false);
            go.transform.position = Spots[i];
            var src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.loop = true;
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Logarithmic;
            src.minDistance = MIN_D;
            src.maxDistance = MAX_D;
            src.playOnAwake = false;
            src.spatialize = true;
            src.spatializePostEffects = false;
            src.dopplerLevel = 0f;
            Audio.SpatialSource.Ensure(src);
            var b = go.AddComponent<Audio.BoundAudioSource>();
            b.Bus = "Environment";
            // Starts silent so the coroutine's fade-in sets the first audible level.
            b.SetBaseline(0f);
            StartCoroutine(Comes(src, b));
        }
        Debug.Log($"[CITY] crowds: {clips.Count} takes at {Spots.Length} spots");
    }

    // Enter the square: short looping stretches on sparse gates.
    private System.Collections.IEnumerator Comes(AudioSource src, Audio.BoundAudioSource b)
    {
        // A random first delay keeps the spots from starting together.
        yield return new WaitForSeconds(Random.Range(0f, 15f));
        while (src != null)
        {
            src.Play();
            src.time = Random.Range(0f, src.clip.length * 0.8f);
            float stretch = Random.Range(15f, 35f);
            for (float t = 0f; t < stretch && src != null; t += Time.deltaTime)
            {
                // For a 20s stretch, the volume at t=1 is 0.55 × 0.4 = 0.22, it holds 0.55 in the
                // middle, and it is back at 0.22 at t=19.
                float edge = Mathf.Min(1f, Mathf.Min(t / 2.5f, (stretch - t) / 2.5f));
                b.SetBaseline(VOL * Mathf.Max(0f, edge));
                yield return null;
            }
            // Stop here if the source was destroyed during the stretch.
            if (src == null)
                yield break;
            b.SetBaseline(0f); // back to the quiet
            src.Stop();
            yield return new WaitForSeconds(Random.Range(6f, 20f));
        }
    }
}
