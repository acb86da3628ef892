/*
 * Places a distant cone-shaped volcano and, on a random timer, erupts lava, flame and smoke
 * particles from its crater, followed by a delayed spatial boom. Build creates the object, gives
 * it its mesh and material, and records the crater point. Start then loads the boom clip, lights a
 * standing crater glow and schedules the first eruption. Update fires Erupt whenever that time
 * passes. Erupt hands each particle system to a StopAfter coroutine and the sound to Boom, which
 * waits out the sound's travel time. Particles and Colour are setup helpers shared by every
 * particle system here.
 */
using System.Collections;
using UnityEngine;
using PathwayToMiririx.Audio;

namespace PathwayToMiririx.Scenes;

/// <summary>North-west, a way beyond the mountains, a volcano erupts now and then: lava,
/// flame, smoke, and a deep boom a while after the light, as long as the sound takes to
/// cross the distance.</summary>
public sealed class Volcano : MonoBehaviour
{
    public const float BEARING = 315f;   // north-west, in degrees
    /// <summary>
    /// Horizontal distance from the parent in metres. Erupt also uses it as the boom distance when
    /// no listener is found.
    /// </summary>
    private const float DISTANCE = 330f;
    /// <summary>
    /// Peak height of the mesh. The crater point sits 6 m below it, at 94 m.
    /// </summary>
    private const float HEIGHT = 100f;
    private const float BASE_RADIUS = 165f;
    private const float CRATER_RADIUS = 26f;
    private const float FIRST_MIN = 20f, FIRST_MAX = 45f;
    private const float GAP_MIN = 50f, GAP_MAX = 130f;
    /// <summary>
    /// Metres per second; the boom delay is distance divided by this.
    /// </summary>
    private const float SPEED_OF_SOUND = 343f;
    private const string BOOM = "Audio/Ambiance/Volcano/Volcano_Distant_1";

    private Vector3 _crater;
    private float _nextAt;
    private AudioClip _boom;

    /// <summary>
    /// Build is the only place in this code that sets _crater. Unity calls Start only after this
    /// method returns, so CraterGlow in Start already sees the crater point.
    /// </summary>
    public static Volcano Build(Transform parent)
    {
        float bearing = BEARING * Mathf.Deg2Rad;
        // For 315 degrees, sin is about -0.707 and cos about +0.707. That puts the volcano about
        // 233 m along -x and 233 m along +z from the parent.
        Vector3 pos = new Vector3(Mathf.Sin(bearing) * DISTANCE, 0f, Mathf.Cos(bearing) * DISTANCE);
        var go = new GameObject("Volcano");
        go.transform.SetParent(parent, false);
        go.transform.localPosition = pos;
        go.AddComponent<MeshFilter>().mesh = ConeMesh();
        var mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterial = Resources.Load<Material>("Visual/DistantLand");
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        mr.receiveShadows = false;
        mr.drawDistance = -1f;
        var v = go.AddComponent<Volcano>();
        // Uses the world position, since it is taken after parenting, and every eruption and the
        // boom are placed at this point.
        v._crater = go.transform.position + Vector3.up * (HEIGHT - 6f);
        Debug.Log($"[VOLCANO] north-west at {go.transform.position}, crater {v._crater.y:0} m up");
        return v;
    }

    void Start()
    {
        _boom = Resources.Load<AudioClip>(BOOM);
        // The first eruption comes 20 to 45 s after Start. The -volcanonow flag below overrides
        // this to 3 s for testing.
        _nextAt = Time.time + UnityEngine.Random.Range(FIRST_MIN, FIRST_MAX);
        CraterGlow();
        if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-volcanonow") >= 0)
            _nextAt = Time.time + 3f;
    }

    void Update()
    {
        if (Time.time < _nextAt) return;
        // The next time is scheduled from this eruption's start. Each eruption object is destroyed
        // after 32 s and the gap is at least 50 s, so two eruptions never overlap.
        _nextAt = Time.time + UnityEngine.Random.Range(GAP_MIN, GAP_MAX);
        Erupt();
    }

    private void Erupt()
    {
        var erupt = new GameObject("Eruption");
        erupt.transform.SetParent(transform, false);
        erupt.transform.position = _crater;
        // Cone and sphere emitters fire along local +z, and this rotation turns +z to point up.
        erupt.transform.rotation = Quaternion.Euler(-90f, 0f, 0f);   // spray straight up

        // Lava and rock: a fat jet that arcs back down, glowing from yellow to molten dark.
        var lava = Particles(erupt.transform, "Lava", "Visual/VillageGlow");
        var main = lava.main;
        main.startLifetime = new ParticleSystem.MinMaxCurve(4f, 6.5f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(20f, 30f);
        main.startSize = new ParticleSystem.MinMaxCurve(4f, 9f);
        // Full gravity pulls the 20 to 30 m/s jet back down within its 4 to 6.5 s lifetime.
        main.gravityModifier = new ParticleSystem.MinMaxCurve(1f);
        // At 120 per second over 1.4 to 2.4 s of emission, this cap of 220 can limit the lava near
        // the end of a long burst.
        main.maxParticles = 220;
        var emission = lava.emission;
        emission.rateOverTime = 120;
        var shape = lava.shape;
        shape.shapeType = ParticleSystemShapeType.Cone;
        shape.angle = 20f;
        shape.radius = CRATER_RADIUS * 0.4f;
        Colour(lava, new[] { new Color(1f, 0.95f, 0.55f), new Color(1f, 0.55f, 0.12f), new Color(0.75f, 0.12f, 0.04f) }, 1f);
        lava.Play();

        // Orange flame at the mouth: quick, bright and short-lived.
        var flame = Particles(erupt.transform, "Flash", "Visual/VillageHaze");
        main = flame.main;
        main.startLifetime = new ParticleSystem.MinMaxCurve(2f, 3.5f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(6f, 14f);
        main.startSize = new ParticleSystem.MinMaxCurve(140f, 220f);
        main.maxParticles = 12;
        emission = flame.emission;
        // About eight flashes are emitted in the single second before StopAfter halts the flame.
        emission.rateOverTime = 8;
        shape = flame.shape;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = 20f;
        Colour(flame, new[] { new Color(1f, 0.6f, 0.25f), new Color(0.9f, 0.3f, 0.1f), new Color(0.5f, 0.1f, 0.05f) }, 0.65f);
        flame.Play();

        // Smoke: a dark plume that climbs and spreads above the spray.
        var smoke = Particles(erupt.transform, "Smoke", "Visual/BlackSmoke");
        main = smoke.main;
        main.startLifetime = new ParticleSystem.MinMaxCurve(14f, 22f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(6f, 11f);
        main.startSize = new ParticleSystem.MinMaxCurve(30f, 55f);
        main.maxParticles = 60;
        emission = smoke.emission;
        emission.rateOverTime = 6;
        shape = smoke.shape;
        shape.shapeType = ParticleSystemShapeType.Cone;
        shape.angle = 14f;
        shape.radius = CRATER_RADIUS;
        var size = smoke.sizeOverLifetime;
        size.enabled = true;
        size.size = new ParticleSystem.MinMaxCurve(1f,
            AnimationCurve.Linear(0f, 0.6f, 1f, 2.6f));
        Colour(smoke, new[] { new Color(0.35f, 0.22f, 0.16f), new Color(0.2f, 0.19f, 0.18f), new Color(0.15f, 0.15f, 0.15f) }, 0.75f);
        smoke.Play();

        StartCoroutine(StopAfter(lava, UnityEngine.Random.Range(1.4f, 2.4f)));
        StartCoroutine(StopAfter(flame, 1.0f));
        StartCoroutine(StopAfter(smoke, 6f));
        // The last smoke is emitted at 6 s and lives up to 22 s, which ends by 28 s. All particles
        // are gone before the 32 s destroy.
        UnityEngine.Object.Destroy(erupt, 32f);

        // The light is now; the boom arrives after the distance divided by the speed of sound.
        var ears = OpenAlOutput.Ears != null ? OpenAlOutput.Ears
                   : UnityEngine.Object.FindFirstObjectByType<AudioListener>()?.transform;
        // For example, a listener 343 m from the crater hears the boom about 1.0 s after the
        // flash.
        float distance = ears != null ? Vector3.Distance(ears.position, _crater) : DISTANCE;
        StartCoroutine(Boom(distance / SPEED_OF_SOUND));
        Debug.Log($"[VOLCANO] erupts; the boom arrives in {distance / SPEED_OF_SOUND:0.0} s");
    }

    private IEnumerator Boom(float delay)
    {
        yield return new WaitForSeconds(delay);
        // A missing clip skips only the sound; the particle eruption is already playing.
        if (_boom == null) yield break;
        var g = new GameObject("VolcanoBoom") { transform = { position = _crater } };
        var src = g.AddComponent<AudioSource>();
        src.clip = _boom;
        src.spatialBlend = 1f;
        src.rolloffMode = AudioRolloffMode.Logarithmic;
        // Inside 600 m the logarithmic rolloff does not lower the volume, so the boom stays at
        // full level over the usual distances of a few hundred metres.
        src.minDistance = 600f;
        src.maxDistance = 3000f;
        src.pitch = Random.Range(0.88f, 1.06f);
        src.dopplerLevel = 0f;
        src.playOnAwake = false;
        src.spatialize = true;
        src.spatializePostEffects = false;
        SpatialSource.Ensure(src);
        var bound = g.AddComponent<BoundAudioSource>();
        bound.Bus = "Environment";
        bound.SetBaseline(0.85f);
        src.Play();
        // Dividing by the pitch allows for the longer play time at low pitch. A 10 s clip at pitch
        // 0.88 lasts about 11.4 s.
        UnityEngine.Object.Destroy(g, _boom.length / src.pitch + 1f);
    }

    private void CraterGlow()
    {
        // A low red glow over the crater between eruptions, as though the mountain is awake.
        var go = new GameObject("CraterGlow");
        go.transform.SetParent(transform, false);
        go.transform.position = _crater + Vector3.up * 8f;
        var ps = Particles(go.transform, "Glow", "Visual/VillageHaze");
        var main = ps.main;
        main.startLifetime = new ParticleSystem.MinMaxCurve(4f, 6f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.5f, 2f);
        main.startSize = new ParticleSystem.MinMaxCurve(45f, 70f);
        main.maxParticles = 10;
        var emission = ps.emission;
        // At 1.6 per second with 4 to 6 s lifetimes, about 6 to 10 glows are alive at once, within
        // the cap of 10. This system is never stopped.
        emission.rateOverTime = 1.6f;
        var shape = ps.shape;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = 10f;
        Colour(ps, new[] { new Color(0.9f, 0.3f, 0.08f), new Color(0.7f, 0.18f, 0.05f), new Color(0.5f, 0.1f, 0.03f) }, 0.30f);
        ps.Play();
    }

    private static ParticleSystem Particles(Transform parent, string name, string material)
    {
        var g = new GameObject(name);
        g.transform.SetParent(parent, false);
        var ps = g.AddComponent<ParticleSystem>();
        // A newly added system plays at once, so it is stopped and cleared here. It then starts
        // only when the caller calls Play after configuring it.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var r = g.GetComponent<ParticleSystemRenderer>();
        r.sharedMaterial = Resources.Load<Material>(material);
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        r.receiveShadows = false;
        var main = ps.main;
        // In world space, particles already emitted stay where they are if the parent moves.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
        return ps;
    }

    /// <summary>
    /// The array must hold at least three colours, at the start, 40% and end of life. Alpha fades
    /// in from 0 to the peak by 8% of life, holds 70% of the peak at 60%, and reaches 0 at death.
    /// </summary>
    private static void Colour(ParticleSystem ps, Color[] c, float peakAlpha)
    {
        var col = ps.colorOverLifetime;
        col.enabled = true;
        var grad = new Gradient();
        grad.SetKeys(
            new[] { new GradientColorKey(c[0], 0f), new GradientColorKey(c[1], 0.4f), new GradientColorKey(c[2], 1f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(peakAlpha, 0.08f),
                    new GradientAlphaKey(peakAlpha * 0.7f, 0.6f), new GradientAlphaKey(0f, 1f) });
        col.color = grad;
    }

    private static IEnumerator StopAfter(ParticleSystem ps, float seconds)
    {
        yield return new WaitForSeconds(seconds);
        // A destroyed system compares equal to null in Unity, so this covers an eruption destroyed
        // before the wait ends. Stop lets live particles finish instead of clearing them.
        if (ps != null) ps.Stop();
    }

    /// <summary>A rough volcano: a broad low base tapering to a jagged crater rim. Dark, and
    /// tinted red towards the top.</summary>
    private static Mesh ConeMesh()
    {
        // The fixed seed gives the same shape on every build.
        var rng = new System.Random(20261106);
        float Jit(float a) => (float)(rng.NextDouble() * 2 - 1) * a;
        const int sides = 48, rings = 12;
        var verts = new System.Collections.Generic.List<Vector3>();
        var cols = new System.Collections.Generic.List<Color>();
        var tris = new System.Collections.Generic.List<int>();

        var noise = new float[sides];
        // Each side's radius factor is 1 plus up to 8% random jitter and a 6% wave with seven
        // lobes around the cone, giving about 0.86 to 1.14.
        for (int s = 0; s < sides; s++) noise[s] = 1f + Jit(0.08f) + 0.06f * Mathf.Sin(s * 7f / sides * Mathf.PI * 2f);

        for (int ring = 0; ring <= rings; ring++)
        {
            float t = ring / (float)rings;
            float radius = Mathf.Lerp(BASE_RADIUS, CRATER_RADIUS, Mathf.Pow(t, 0.85f));
            float y = HEIGHT * (1f - Mathf.Pow(1f - t, 1.6f));     // steep slope near the base, flattening at the rim
            for (int s = 0; s < sides; s++)
            {
                float a = s * Mathf.PI * 2f / sides;
                float r = radius * noise[s] * (1f + Jit(0.03f));
                // Height jitter is scaled by t, so it is zero on the base ring and the base stays
                // flat on the ground. The rim ring instead gets up to 7 m either way.
                float h = y + (ring == rings ? Jit(7f) : Jit(2.5f) * t);   // a jagged rim
                verts.Add(new Vector3(Mathf.Sin(a) * r, h, Mathf.Cos(a) * r));
                float facing = 0.75f + 0.25f * Mathf.Sin(a + 0.6f);
                var dark = new Color(0.028f, 0.026f, 0.022f) * facing;
                var hot = new Color(0.20f, 0.05f, 0.02f);
                // The red blend grows with t to the sixth power. At mid-height t = 0.5 it is under
                // 1%, and at the rim it reaches 60%.
                cols.Add(Color.Lerp(dark, hot, Mathf.Pow(t, 6f) * 0.6f));
            }
        }
        // A dim red centre sunk below the rim: the crater mouth.
        int inner = verts.Count;
        // The centre sits at 80 m, about 20 m below the rim at roughly 100 m. This is index 624,
        // after 13 rings of 48 vertices.
        verts.Add(new Vector3(0f, 80f, 0f));
        cols.Add(new Color(0.35f, 0.08f, 0.02f));

        for (int ring = 0; ring < rings; ring++)
            for (int s = 0; s < sides; s++)
            {
                // The modulo joins the last side back to the first, closing each band of quads
                // around the cone.
                int a = ring * sides + s, b = ring * sides + (s + 1) % sides;
                int c = a + sides, d = b + sides;
                tris.Add(a); tris.Add(c); tris.Add(b);
                tris.Add(b); tris.Add(c); tris.Add(d);
            }
        int lastRing = rings * sides;
        for (int s = 0; s < sides; s++)
        {
            // Fans the top ring into the sunken centre vertex to close the crater.
            tris.Add(lastRing + s); tris.Add(inner); tris.Add(lastRing + (s + 1) % sides);
        }

        var mesh = new Mesh { name = "Volcano" };
        // 625 vertices fit the default 16-bit index format.
        mesh.SetVertices(verts);
        mesh.SetTriangles(tris.ToArray(), 0);
        mesh.SetColors(cols);
        return mesh;
    }
}
