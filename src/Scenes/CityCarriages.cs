using UnityEngine;

namespace PathwayToMiririx.Scenes;

// Periodic carriage rolls along the inner-road lattice. Takes are Carriage_Roll_1..4;
// each carriage is a looping spatial source driven down a lane, with BoundAudioSource
// fade-ins and fade-outs per drive.
public sealed class CityCarriages : MonoBehaviour
{
    private const int MAX_OUT = 3;
    private const float VOL = 0.8f;
    private const float MIN_D = 5f;
    private const float MAX_D = 70f;

    public float Half = 250f;
    public float Grid = 50f;

    private AudioClip[] _rolls;
    private float _nextAt;
    private readonly System.Collections.Generic.List<GameObject> _out = new();

    void Start()
    {
        var list = new System.Collections.Generic.List<AudioClip>();
        for (int i = 1; i <= 4; i++)
        {
            var c = Resources.Load<AudioClip>($"Audio/Ambiance/City/Carriage_Roll_{i}");
            if (c != null)
                list.Add(c);
        }
        _rolls = list.ToArray();
        _nextAt = Time.time + Random.Range(3f, 10f);
        Debug.Log($"[CITY] carriages: {_rolls.Length} rolling takes");
    }

    // 15-45s roll periods; occupancy cap 3.
    void Update()
    {
        // Nothing ever launches when no roll take loaded.
        if (_rolls.Length == 0 || Time.time < _nextAt)
            return;
        // Destroyed carriages compare equal to null in Unity, so pruning them frees slots under
        // the cap.
        _out.RemoveAll(g => g == null);
        // The next slot is booked before the cap check, so a full road waits a whole period
        // instead of retrying every frame.
        _nextAt = Time.time + Random.Range(15f, 45f);
        if (_out.Count >= MAX_OUT)
            return;
        _out.Add(Launch());
    }

    private GameObject Launch()
    {
        // a lane on the inner-road lattice, anywhere along it, rolling either way
        int lines = Mathf.FloorToInt(Half * 2f / Grid) - 1;
        // With Half 250 and Grid 50 there are 9 lanes at -200..200 in steps of 50; the outer edges
        // at ±250 are never picked.
        float line = -Half + Grid * Random.Range(1, lines + 1);
        bool ns = Random.value < 0.5f;
        float len = Random.Range(120f, 220f);
        // This keeps the whole span inside ±(Half - 20), e.g. len 220 gives from in -230..10.
        float from = Random.Range(-Half + 20f, Half - 20f - len);
        int sign = Random.value < 0.5f ? 1 : -1;
        // Rolling backwards starts at the far end, so the same span is covered.
        if (sign < 0)
            from += len;

        // t is distance travelled along the lane; the carriage runs 1.5 off the line at height
        // 1.2.
        System.Func<float, Vector3> P = t =>
            ns ? new Vector3(line + 1.5f, 1.2f, from + sign * t)
            : new Vector3(from + sign * t, 1.2f, line + 1.5f);

        var go = new GameObject("Carriage");
        go.transform.SetParent(transform, false);
        go.transform.position = P(0);
        go.transform.rotation = Quaternion.LookRotation((P(1) - P(0)).normalized, Vector3.up);

        // wagon prop at ground level, scaled to a ~3.2u footprint
        var bb = Models.Size("Village/Prop_Wagon");
        if (bb != Vector3.zero)
            Models.Spawn("Village/Prop_Wagon", go.transform, new Vector3(0f, -1.2f, 0f),
                         0f, 3.2f / Mathf.Max(0.1f, Mathf.Max(bb.x, bb.z)));

        var src = go.AddComponent<AudioSource>();
        src.clip = _rolls[Random.Range(0, _rolls.Length)];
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
        // Starts silent so the fade-in in Drive has no jump.
        b.SetBaseline(0f);
        src.Play();
        // A random offset keeps simultaneous carriages from sounding in step.
        src.time = Random.Range(0f, src.clip.length * 0.9f);

        float speed = Random.Range(3f, 5f); // a trotting carriage
        StartCoroutine(Drive(go, b, P, len, speed));
        return go;
    }

    // Drive the lane, fading in over the first 3s and out over the last 3s, then remove the carriage.
    private System.Collections.IEnumerator Drive(GameObject go, Audio.BoundAudioSource b,
                                                 System.Func<float, Vector3> P, float len, float speed)
    {
        float dist = 0f;
        // Seconds on the lane, e.g. 160 units at 4 per second gives 40s.
        float total = len / speed;
        for (float t = 0f; t < total && go != null; t += Time.deltaTime)
        {
            dist = t * speed;
            go.transform.position = P(dist);
            float edge = Mathf.Min(1f, Mathf.Min(t / 3f, (total - t) / 3f));
            b.SetBaseline(VOL * Mathf.Max(0f, edge));
            yield return null;
        }
        if (go != null)
            Destroy(go);
    }
}
