/*
 * Sets up lighting and matching sound for a castle hall, an elder's chamber and a forest clearing.
 * It writes the global RenderSettings, retunes a GameObject named "Sun" and spawns child light
 * objects under a root passed in by the caller. Braziers and canopy shafts carry a BrazierFlicker,
 * which reads BaseIntensity every frame; ApplyElderChamberBrightness relies on this to rescale
 * them later without touching the Light itself. Short-lived effects, such as threat pulses and
 * sparkle rings, attach small MonoBehaviours that ramp intensity over time and then destroy their
 * own objects, and their clips are synthesised into sample arrays on the spot. Every atmosphere
 * method overwrites the shared RenderSettings, so whichever runs last decides ambient and fog.
 */
namespace PathwayToMiririx.Scenes;

using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

/// <summary>
/// Static holder whose only mutable state is the crackle clip cache in _userCrackle and
/// _userCrackleLooked.
/// </summary>
public static class SceneLighting {

    // Castle hall: damp stone fog, soft daylight and four sconces.
    public static void ApplyCastleAtmosphere(Transform sceneRoot) {
        // Dark damp stone hall fog; dim flat ambient lets the braziers carry the light.
        RenderSettings.ambientMode = AmbientMode.Flat;
        RenderSettings.ambientLight = CastleAmbient;
        RenderSettings.fog = true;
        RenderSettings.fogMode = FogMode.ExponentialSquared;
        RenderSettings.fogColor = CastleFog;
        // ExponentialSquared fog leaves exp(-(density*distance)^2) of an object visible: at 20
        // units, (0.018*20)^2 = 0.13, so about 88% still shows.
        RenderSettings.fogDensity = 0.018f;

        // Sun tinted to foggy daylight
        var sun = GameObject.Find("Sun");
        // GameObject.Find returns only active objects, so with no active "Sun" this step is
        // skipped and the sconces are still spawned.
        if (sun != null) {
            var sl = sun.GetComponent<Light>();
            if (sl != null) {
                sl.color = FoggyDaylight;
                sl.intensity = 0.32f;
                sl.shadows = LightShadows.Soft;
            }
            // The rotation is applied even when the Sun has no Light component; a pitch of 70
            // degrees points it steeply downward.
            sun.transform.rotation = Quaternion.Euler(70f, -20f, 0f);
        }
        // Simple spot sconces
        SpawnBrazier(sceneRoot, new Vector3( 0f,  2.4f,  20.3f), BrazierAmberDying, 0.55f, 7f, 0.08f, "Sconce_North");
        // Like the north sconce above, each offset is local to sceneRoot because SpawnBrazier
        // applies TransformPoint. This places one light 20.3 units out along each axis at height
        // 2.4.
        SpawnBrazier(sceneRoot, new Vector3( 0f,  2.4f, -20.3f), BrazierAmberDying, 0.55f, 7f, 0.08f, "Sconce_South");
        SpawnBrazier(sceneRoot, new Vector3( 20.3f, 2.4f, 0f), BrazierAmberDying, 0.55f, 7f, 0.08f, "Sconce_East");
        SpawnBrazier(sceneRoot, new Vector3(-20.3f, 2.4f, 0f), BrazierAmberDying, 0.55f, 7f, 0.08f, "Sconce_West");
    }

    /// <summary>
    /// Spawns the same four sconces as ApplyCastleAtmosphere, with identical offsets and settings,
    /// but leaves RenderSettings and the Sun untouched.
    /// </summary>
    public static void SpawnCastleBraziers(Transform hallRoot)
    {
        SpawnBrazier(hallRoot, new Vector3(0f, 2.4f, 20.3f), BrazierAmberDying, 0.55f, 7f, 0.08f, "Sconce_North");
        SpawnBrazier(hallRoot, new Vector3(0f, 2.4f, -20.3f), BrazierAmberDying, 0.55f, 7f, 0.08f, "Sconce_South");
        SpawnBrazier(hallRoot, new Vector3(20.3f, 2.4f, 0f), BrazierAmberDying, 0.55f, 7f, 0.08f, "Sconce_East");
        SpawnBrazier(hallRoot, new Vector3(-20.3f, 2.4f, 0f), BrazierAmberDying, 0.55f, 7f, 0.08f, "Sconce_West");
    }

    /// <summary>
    /// Places a soft spot light just outside a wall opening and aims it into the room. Any wallName
    /// other than "north" or "south" is treated as a wall on the x axis. wallOffset and
    /// alongPosition are used as world coordinates, because the result is written to position
    /// rather than localPosition.
    /// </summary>
    public static void SpawnPassageDaylight(Transform entranceContainer, string wallName,
                                            float wallOffset, float alongPosition,
                                            float openingWidth, bool isElderPassage)
    {
        var axisVertical = wallName == "north" || wallName == "south";
        // inward points from the wall back toward the origin, opposite to the sign of wallOffset.
        // Unity's Mathf.Sign returns 1 for 0, so a zero offset counts as positive.
        var inward = axisVertical
            ? new Vector3(0f, 0f, -Mathf.Sign(wallOffset))
            : new Vector3(-Mathf.Sign(wallOffset), 0f, 0f);
        // Subtracting inward*4 puts the light 4 units beyond the wall. For "north" with wallOffset
        // 20, inward.z is -1, so z = 20 + 4 = 24, at height 3.
        var pos = axisVertical
            ? new Vector3(alongPosition, 3f, wallOffset - inward.z * 4f)
            : new Vector3(wallOffset - inward.x * 4f, 3f, alongPosition);
        var go = new GameObject("Daylight_" + wallName);
        go.transform.SetParent(entranceContainer);
        go.transform.position = pos;
        // Adding a -0.25 y component before normalising tilts the beam about 14 degrees (atan
        // 0.25) below horizontal.
        go.transform.rotation = Quaternion.LookRotation(new Vector3(inward.x, -0.25f, inward.z).normalized, Vector3.up);
        var l = go.AddComponent<Light>();
        l.type = LightType.Spot;
        l.color = isElderPassage ? FoggyDaylightWarm : FoggyDaylight;
        l.intensity = isElderPassage ? 1.4f : 1.2f;
        l.range = 14f;
        l.spotAngle = 42f;
        l.innerSpotAngle = 22f;
        l.shadows = LightShadows.Soft;
    }
    /// <summary>
    /// Gives near-dark ambient, turns fog off and silences the sun, then spawns one bright centre
    /// brazier and four weaker sconces 10.5 units out, all placed relative to sceneRoot. The
    /// braziers start at full rest intensity; ApplyElderChamberBrightness scales them afterwards.
    /// </summary>
    public static void ApplyElderChamberAtmosphere(Transform sceneRoot) {
        // Near-dark chamber; only the braziers carry the light.
        RenderSettings.ambientMode = AmbientMode.Flat;
        RenderSettings.ambientLight = EldersAmbient;
        // Fog has to be switched off here because the castle and forest methods leave it on in the
        // shared RenderSettings.
        RenderSettings.fog = false;

        // Sun off — only the brazier lights highlight the space
        var sun = GameObject.Find("Sun");
        if (sun != null) {
            var sl = sun.GetComponent<Light>();
            if (sl != null) {
                // Only intensity is zeroed, so the Sun's colour, shadows and rotation keep
                // whatever an earlier method set.
                sl.intensity = 0f;
            }
        }

        // Center brazier — the one warm thing in the space.
        SpawnBrazier(sceneRoot, new Vector3(0f, 2.5f, 0f), BrazierAmber, 3.5f, 14f, 0.06f, "Brazier_Center");

        // Four small sconces around it — simple static lights, no holder geometry.
        SpawnBrazier(sceneRoot, new Vector3(0f, 3f, 10.5f), BrazierAmber, 1.2f, 6f, 0.09f, "Sconce_North");
        SpawnBrazier(sceneRoot, new Vector3(0f, 3f, -10.5f), BrazierAmber, 1.2f, 6f, 0.09f, "Sconce_South");
        SpawnBrazier(sceneRoot, new Vector3(10.5f, 3f, 0f), BrazierAmber, 1.2f, 6f, 0.09f, "Sconce_East");
        SpawnBrazier(sceneRoot, new Vector3(-10.5f, 3f, 0f), BrazierAmber, 1.2f, 6f, 0.09f, "Sconce_West");
    }

    // Forest baseline — flat ambient, ground mist, overhead sun and canopy shafts
    public static void ApplyForestBaselineAtmosphere(Transform sceneRoot, float halfExtent = 40f) {
        // Follows the castle pattern with a green-brown ambient, denser mist and a dimmer sun,
        // then adds randomly placed canopy shafts.
        RenderSettings.ambientMode = AmbientMode.Flat;
        RenderSettings.ambientLight = ForestAmbient;

        // Distance & haze — mist thins the far treeline
        RenderSettings.fog = true;
        RenderSettings.fogMode = FogMode.ExponentialSquared;
        RenderSettings.fogColor = ForestFog;
        // At density 0.06, an object 20 units away gives (0.06*20)^2 = 1.44 and exp(-1.44) ≈ 0.24
        // visible, so the treeline fades far sooner than the castle walls.
        RenderSettings.fogDensity = FOREST_FOG_DENSITY;

        // Overhead sun: broad uniform forest light.
        var sun = GameObject.Find("Sun");
        if (sun != null) {
            var sl = sun.GetComponent<Light>();
            if (sl != null) {
                sl.color = FoggyDaylight;
                sl.intensity = 0.22f;
                sl.shadows = LightShadows.Soft;
            }
            sun.transform.rotation = Quaternion.Euler(75f, -25f, 0f);
        }

        // Canopy shafts: spots aimed straight down, scattered across the clearing.
        SpawnCanopyShafts(sceneRoot, halfExtent);
    }

    /// <summary>
    /// ThreatType is the key for ThreatColour and selects the base frequency in MakeChordSwellClip;
    /// each of the five members has an entry in both.
    /// </summary>
    public enum ThreatType { Ape, Insect, Fungal, Monster, Cohort }


    /// Tall spot lights, scattered around the clearing, with a slow gentle flicker.
    private static void SpawnCanopyShafts(Transform parent, float halfExtent) {
        // Gathers all shafts under one child at the root's local origin.
        var node = new GameObject("CanopyShafts");
        node.transform.SetParent(parent);
        node.transform.localPosition = Vector3.zero;

        for (int i = 0; i < CANOPY_SHAFT_COUNT; i++)
        {
            // With the default halfExtent of 40, x and z each fall in [-37, 37], leaving a 3-unit
            // margin. These are world coordinates, because each shaft sets position.
            float sx = Random.Range(-halfExtent + 3f, halfExtent - 3f);
            float sz = Random.Range(-halfExtent + 3f, halfExtent - 3f);

            var shaft = new GameObject("Shaft_" + i);
            shaft.transform.SetParent(node.transform);
            // Mounted at height 14 with range 16, a shaft still has 2 units of reach left at y =
            // 0.
            shaft.transform.position = new Vector3(sx, CANOPY_SHAFT_HEIGHT, sz);
            shaft.transform.rotation = Quaternion.Euler(90f, 0f, 0f); // aim straight down

            var l = shaft.AddComponent<Light>();
            l.type = LightType.Spot;
            // About one shaft in five gets the warmer tint.
            l.color = Random.value < 0.2f
                ? new Color(0.88f, 0.84f, 0.70f) // occasional warmer shaft
                : FoggyDaylight;
            l.intensity = Random.Range(0.85f, 1.35f);
            l.range = CANOPY_SHAFT_RANGE;
            l.spotAngle = Random.Range(28f, 42f);
            l.innerSpotAngle = l.spotAngle * 0.5f;
            l.shadows = LightShadows.None;

            // Each shaft gets its own phase so they never blink in unison
            var flk = shaft.AddComponent<BrazierFlicker>();
            // A Wobble of 0.05 keeps each shaft within ±5% of its chosen intensity.
            // OriginalBaseIntensity is set as well, so ApplyElderChamberBrightness run on the same
            // root would scale these shafts too.
            flk.OriginalBaseIntensity = l.intensity; flk.BaseIntensity = l.intensity; flk.Wobble = 0.05f;
            flk.PhaseOffset = Random.Range(0f, 100f);
        }
    }

    /// <summary>
    /// Threat-coloured pulse light above a position, with one swelling chord per threat.
    /// </summary>
    public static SickeningPulseLight SickeningPulse(Transform sceneRoot, Vector3 worldPos, SceneLighting.ThreatType threat) {
        // The object name includes the threat, e.g. "SickeningPulse_Fungal".
        var go = new GameObject("SickeningPulse_" + threat);
        go.transform.SetParent(sceneRoot);
        // The light sits 2.5 units above worldPos, in world space.
        go.transform.position = worldPos + new Vector3(0f, 2.5f, 0f);
        var l = go.AddComponent<Light>();
        l.type = LightType.Point;
        // The dictionary indexer throws KeyNotFoundException for any value outside the five
        // declared threats.
        l.color = ThreatColour[threat];
        // The light starts dark; SickeningPulseLight ramps it to its peak over one second and
        // fades it once Release is called.
        l.intensity = 0f;
        l.range = 12f;
        l.shadows = LightShadows.None;

        var pulse = go.AddComponent<SickeningPulseLight>();
        pulse.Threat = threat;
        // The chord is parented to the pulse object, so destroying the pulse also removes a chord
        // that is still sounding.
        PlayChordSwell(go.transform, threat);
        return pulse;
    }

    /// <summary>
    /// Plays a one-shot 3D chord from a child object, which is destroyed 2.5 s later, half a second
    /// after the 2 s clip ends.
    /// </summary>
    private static void PlayChordSwell(Transform parent, SceneLighting.ThreatType threat) {
        var go = new GameObject("ChordSwell");
        go.transform.SetParent(parent);
        go.transform.localPosition = Vector3.zero;
        var src = go.AddComponent<AudioSource>();
        src.clip = MakeChordSwellClip(threat);
        src.spatialBlend = 1f;
        src.rolloffMode = AudioRolloffMode.Logarithmic;
        src.minDistance = 3f;
        src.maxDistance = 40f;
        src.volume = 0.5f;
        src.playOnAwake = false;
        src.spatialize = true;
        src.spatializePostEffects = false;
        PathwayToMiririx.Audio.SpatialSource.Ensure(src);
        src.Play();
        Object.Destroy(go, 2.5f);
    }

    private static AudioClip MakeChordSwellClip(SceneLighting.ThreatType threat) {
        // n = 88200 samples, which is 2 s of mono audio at 44.1 kHz.
        int n = Mathf.CeilToInt(2.0f * 44100f);
        var s = new float[n];
        float f1, f2;
        float baseFreq = threat switch {
            SceneLighting.ThreatType.Ape => 82f,
            SceneLighting.ThreatType.Insect => 165f,
            SceneLighting.ThreatType.Fungal => 110f,
            SceneLighting.ThreatType.Monster => 98f,
            SceneLighting.ThreatType.Cohort => 73f,
            _ => 100f
        };
        f1 = baseFreq;
        // 1.19 is close to 2^(3/12) ≈ 1.189, a minor third. For Ape this gives 82 Hz and 97.58 Hz.
        f2 = baseFreq * 1.19f; // the swell's nervous edge
        for (int i = 0; i < n; i++) {
            float t = i / 44100f;
            // The envelope rises linearly for 1.8 s, then holds at 1 for the last 0.2 s.
            float env = Mathf.Clamp01(t / 1.8f); // slow swell, no pop
            // The two amplitudes add up to at most 0.6, so samples stay inside [-1, 1] without
            // clamping.
            float osc = 0.35f * Mathf.Sin(6.28318530718f * f1 * t)
                      + 0.25f * Mathf.Sin(6.28318530718f * f2 * t);
            s[i] = osc * env;
        }
        var clip = AudioClip.Create("ChordSwell_" + threat, n, 1, 44100, false);
        clip.SetData(s, 0);
        return clip;
    }

    /// Very small point glow on an item — cues it at a glance.
    public static void AttachItemGlint(Transform item, Color tint, float intensity = 0.35f, float range = 1.8f) {
        // Parenting makes the glint follow the item; its 0.4 offset is local, so it scales with
        // the item's scale.
        var go = new GameObject("Glint");
        go.transform.SetParent(item);
        go.transform.localPosition = new Vector3(0f, 0.4f, 0f);
        var l = go.AddComponent<Light>();
        l.type = LightType.Point;
        l.color = tint;
        l.intensity = intensity;
        l.range = range;
        l.shadows = LightShadows.None;
    }

    /// <summary>
    /// Creates a named soft point light with a BrazierFlicker and a looping crackle child.
    /// </summary>
    private static void SpawnBrazier(Transform parent, Vector3 pos, Color color, float intensity, float range, float wobble, string name) {
        var go = new GameObject(name);
        go.transform.SetParent(parent);
        // pos is local to parent. For example, a root at (5,0,0) with no rotation or scale puts
        // (0,2.4,20.3) at world (5,2.4,20.3). SetParent has already kept the world position, so
        // this line sets the final placement. With a null parent, pos is used as world space.
        go.transform.position = parent != null ? parent.TransformPoint(pos) : pos;

        // The Light must be added before BrazierFlicker so that the flicker's Awake finds it and
        // caches it.
        var l = go.AddComponent<Light>();
        l.type = LightType.Point;
        l.color = color;
        l.intensity = intensity;
        l.range = range;
        l.shadows = LightShadows.Soft;

        var flicker = go.AddComponent<BrazierFlicker>();
        // Both intensities start equal; later brightness passes rescale BaseIntensity from
        // OriginalBaseIntensity.
        flicker.OriginalBaseIntensity = intensity; flicker.BaseIntensity = intensity; flicker.Wobble = wobble;
        flicker.PhaseOffset = Random.Range(0f, 100f);

        AddCrackle(go, intensity);
    }

    /// Crackle bed that travels with the brazier.
    private static AudioClip _userCrackle;
    /// <summary>
    /// _userCrackleLooked records that Resources.Load has been tried, so a missing asset is looked
    /// up only once and every later brazier goes straight to synthesis.
    /// </summary>
    private static bool _userCrackleLooked;

    private static void AddCrackle(GameObject brazier, float intensity) {
        // Recorded brazier-fire loop used as-is when present, procedural fallback otherwise.
        if (!_userCrackleLooked)
        {
            _userCrackle = Resources.Load<AudioClip>("Audio/Ambiance/Brazier_Crackle");
            _userCrackleLooked = true;
        }
        // The fallback builds a fresh 6 s clip with a new seed for each brazier, so each
        // procedural brazier sounds different.
        var clip = _userCrackle != null ? _userCrackle : MakeCrackle(Random.Range(0, 100000));

        var go = new GameObject("Crackle");
        // Passing false keeps a zero local position, so the sound sits exactly on the brazier.
        go.transform.SetParent(brazier.transform, false);
        var src = go.AddComponent<AudioSource>();
        src.clip = clip;
        src.loop = true;
        src.playOnAwake = false;
        src.spatialBlend = 1f;
        src.rolloffMode = AudioRolloffMode.Logarithmic;

        // An exact, case-sensitive match on the active scene name selects the castle's wider
        // distances and the -5 gain offset.
        bool castle = SceneManager.GetActiveScene().name == "Castle";
        src.minDistance = castle ? 6f : 1.5f;
        src.maxDistance = castle ? 45f : 30f;
        if (castle) PathwayToMiririx.Audio.SourceGain.Add(src, -5f);         // castle hall quieter
        src.dopplerLevel = 0f;
        src.pitch = Random.Range(0.85f, 1.15f);        // tiny pitch drift per brazier
        src.spatialize = true;
        src.spatializePostEffects = false;
        // For example, a castle sconce gives 0.55*0.25 = 0.14, raised to 0.35; the elder centre
        // gives 3.5*0.25 = 0.875, capped at 0.8; elder sconces give 0.3, raised to 0.35.
        float volume = Mathf.Clamp(intensity * 0.25f, 0.35f, 0.8f);
        src.volume = volume;
        PathwayToMiririx.Audio.SpatialSource.Ensure(src);
        var bound = go.AddComponent<PathwayToMiririx.Audio.BoundAudioSource>();
        bound.Bus = "Environment";
        bound.SetBaseline(volume);
        // A random start within the first 90% keeps braziers sharing a clip from playing in step.
        src.time = Random.Range(0f, clip.length * 0.9f);
        src.Play();
    }

    // Synthesise a faint continuous crackle bed: soft brown-noise low-pass + a few
    // random pops over a ~6s loop. Kept very low-amplitude: it is a bed, not a feature.
    private static AudioClip MakeCrackle(int seed) {
        // n = 264600 samples, 6 s at 44.1 kHz.
        int n = Mathf.CeilToInt(6.0f * 44100f);
        var s = new float[n];
        var rng = new System.Random(seed);
        // Smoothed noise bed (brown-ish)
        float y = 0;
        for (int i = 0; i < n; i++) {
            float white = (float)(rng.NextDouble() * 2 - 1);
            // A one-pole low-pass moves each sample 2% of the way toward new white noise, giving a
            // slowly wandering bed.
            y += 0.02f * (white - y);
            s[i] = y * 0.9f;
        }
        // Random pops scattered across the 6s.
        int pops = Mathf.RoundToInt((6f + (float)rng.NextDouble() * 8f) * 6f);
        // The count is (6 + r*8)*6 rounded, so each clip gets 36 to 84 pops.
        for (int p = 0; p < pops; p++) {
            int start = rng.Next(0, n - 2000);
            float gain = 0.2f + (float)rng.NextDouble() * 0.8f;
            float decayRate = 300f + (float)rng.NextDouble() * 900f;
            // Pops last 600 to 1799 samples (about 14 to 41 ms); the start + j < n check keeps
            // them inside the buffer.
            int len = 600 + rng.Next(0, 1200);
            for (int j = 0; j < len && start + j < n; j++) {
                float t = j / 44100f;
                float w = (float)(rng.NextDouble() * 2 - 1);
                // Each pop decays as exp(-decayRate * t), with decayRate between 300 and 1200. With
                // decayRate = 300, after 1799 samples (about 0.041 s) the factor is about 6e-6.
                s[start + j] += w * gain * Mathf.Exp(-decayRate * t);
            }
        }
        // Blend the tail into the head so the loop wraps without a seam.
        const int WRAP = 2205; // ~50 ms of overlap
        // At i = 0 the head is replaced entirely by s[n - 2205], easing back to the original head
        // by i = 2204. Because the tail is cut off afterwards, the end of the clip runs straight
        // into what was the tail, so the loop is continuous.
        for (int i = 0; i < WRAP; i++) {
            float t = (float)i / WRAP;
            s[i] = s[i] * t + s[n - WRAP + i] * (1f - t);
        }
        // The trimmed length is 264600 - 2205 = 262395 samples, about 5.95 s.
        var trimmed = new float[n - WRAP];
        System.Array.Copy(s, trimmed, n - WRAP);
        // Scaling by 0.6 and then clamping catches peaks where pops stack on the bed.
        for (int i = 0; i < trimmed.Length; i++) trimmed[i] = Mathf.Clamp(trimmed[i] * 0.6f, -1f, 1f);
        var clip = AudioClip.Create("BrazierCrackle_Synth", trimmed.Length, 1, 44100, false);
        clip.SetData(trimmed, 0);
        return clip;
    }

    // ---- Elder chamber brightness ----

    /// <summary>
    /// Raise the Elder's chamber from dim to fully lit.
    /// t: 0 = dimmest state, 1 = full chamber brightness.
    /// Scales every brazier's rest intensity (where it is above 0) and lifts
    /// the ambient light.
    /// </summary>
    public static void ApplyElderChamberBrightness(Transform sceneRoot, float t) {
        // Values of t outside [0, 1] are treated as the nearest end.
        t = Mathf.Clamp01(t);
        // For example, t = 0.5 gives 0.8, so the centre brazier's BaseIntensity becomes 2.8, which
        // BrazierFlicker applies on the next frame.
        float flameMul = Mathf.Lerp(ELDERS_DIM_MULTIPLIER, ELDERS_FULL_MULTIPLIER, t);
        // Inactive objects are skipped and keep their previous BaseIntensity; every active
        // BrazierFlicker under sceneRoot is scaled.
        foreach (var flk in sceneRoot.GetComponentsInChildren<BrazierFlicker>(false)) {
            // Scaling from the original rather than the current BaseIntensity means repeated calls
            // never compound; originals of zero or below are left untouched.
            if (flk.OriginalBaseIntensity > 0f) flk.BaseIntensity = flk.OriginalBaseIntensity * flameMul;
        }

        // At t = 0 this matches EldersAmbient, the value ApplyElderChamberAtmosphere sets.
        RenderSettings.ambientLight = Color.Lerp(EldersAmbientDim, EldersAmbientFull, t);
    }

    // ---- Sparkle of Hope — a ring of brief glints and a bright chime ---------
    public static void SparkleOfHope(Transform sceneRoot)
    {
        // 25.714285 is 360/14, so 14 glints are spaced evenly; the ±14 degree jitter is more than
        // half that spacing, so neighbours can cross.
        for (int i = 0; i < 14; i++)
        {
            // Spread around the circle so the burst reads from every side.
            float angle = i * 25.714285f + Random.Range(-14f, 14f);
            // Positions are local to sceneRoot: radius 2.5 to 8 and height 1 to 4 around its
            // origin.
            float radius = Random.Range(2.5f, 8.0f);
            float height = Random.Range(1.0f, 4.0f);
            var pos = new Vector3(Mathf.Cos(angle * Mathf.Deg2Rad) * radius, height, Mathf.Sin(angle * Mathf.Deg2Rad) * radius);
            // Delays of 0 to 0.35 s stagger the ring; each glint lasts 2.3 s after its delay.
            SpawnSparkle(sceneRoot, pos, Random.Range(0f, 0.35f));
        }

        PlaySparkleChime(sceneRoot);
    }

    // One twinkle: fade in, hold, a clean fade out.
    private static void SpawnSparkle(Transform parent, Vector3 localPos, float startDelay)
    {
        // The light starts at zero; SparkleLifecycle alone drives it from here.
        var go = new GameObject("Sparkle");
        go.transform.SetParent(parent);
        go.transform.localPosition = localPos;

        var l = go.AddComponent<Light>();
        l.type = LightType.Point;
        l.color = SparkleGold;
        l.intensity = 0f;
        l.range = 3f;
        l.shadows = LightShadows.None;

        var life = go.AddComponent<SparkleLifecycle>();
        // StartDelay is set right after AddComponent, before the first Update reads it.
        life.StartDelay = startDelay;
    }

    // Non-spatial chime, removed once it has rung out.
    private static void PlaySparkleChime(Transform parent)
    {
        var go = new GameObject("SparkleChime");
        go.transform.SetParent(parent);
        go.transform.localPosition = Vector3.zero;

        var src = go.AddComponent<AudioSource>();
        src.clip = MakeSparkleChimeClip();
        // A spatialBlend of 0 plays the chime as 2D, so the listener's position does not matter;
        // the object outlives the 2.5 s clip by 0.7 s.
        src.spatialBlend = 0f;
        src.volume = 0.45f;
        src.playOnAwake = false;
        src.Play();
        Object.Destroy(go, 3.2f);
    }

    // Rising bell partials, each struck a little later and decaying on its own.
    private static AudioClip MakeSparkleChimeClip()
    {
        // n = 110250 samples, 2.5 s.
        int n = Mathf.CeilToInt(2.5f * 44100f);
        var s = new float[n];
        float[] freqs  = { 880f, 1108.73f, 1318.51f, 1760f, 2637.02f };
        float[] onsets = { 0f, 0.14f, 0.3f, 0.52f, 0.78f };
        float[] gains  = { 0.14f, 0.12f, 0.1f, 0.08f, 0.06f };
        for (int k = 0; k < freqs.Length; k++)
        {
            // For example, onset 0.14 becomes sample 6174; the clamp keeps every start inside the
            // buffer.
            int start = Mathf.Clamp(Mathf.CeilToInt(onsets[k] * 44100f), 0, n - 1);
            for (int i = start; i < n; i++)
            {
                // t restarts at zero for each partial, so its phase and decay both begin at its
                // own onset.
                float t = (i - start) / 44100f;
                // After one second a partial is down to exp(-1.8) ≈ 0.165 of its gain.
                float env = Mathf.Exp(-1.8f * t);
                s[i] += gains[k] * Mathf.Sin(6.28318530718f * freqs[k] * t) * env;
            }
        }
        // Soft ceiling so stacked partials never clip
        for (int i = 0; i < n; i++)
        {
            if (s[i] > 0.98f) s[i] = 0.98f;
            else if (s[i] < -0.98f) s[i] = -0.98f;
        }
        var clip = AudioClip.Create("SparkleOfHopeChime", n, 1, 44100, false);
        clip.SetData(s, 0);
        return clip;
    }


    private static readonly Color BrazierAmber = new Color(1.0f, 0.52f, 0.18f);
    private static readonly Color BrazierAmberDying = new Color(1.0f, 0.55f, 0.22f);
    // Damp-stone hall — dark interior is NOT black
    private static readonly Color CastleAmbient = new Color(0.095f, 0.095f, 0.115f);
    private static readonly Color CastleFog = new Color(0.11f, 0.11f, 0.13f);

    // Forest: dark but navigable
    private static readonly Color ForestAmbient = new Color(0.075f, 0.080f, 0.065f);
    private static readonly Color ForestFog     = new Color(0.11f, 0.108f, 0.092f);
    private static readonly Color ForestTrunk      = new Color(0.28f, 0.24f, 0.20f);
    private static readonly Color ForestCanopy     = new Color(0.18f, 0.22f, 0.16f);
    private static readonly Color ForestGround      = new Color(0.20f, 0.19f, 0.15f);

    public const float FOREST_FOG_DENSITY = 0.06f;
    private const int CANOPY_SHAFT_COUNT = 18;
    private const float CANOPY_SHAFT_HEIGHT = 14f;
    private const float CANOPY_SHAFT_RANGE = 16f;
    private const float ELDERS_DIM_MULTIPLIER = 0.6f;
    private const float ELDERS_FULL_MULTIPLIER = 1f;

         /// <summary>
         /// One colour for each ThreatType; SickeningPulse looks colours up here.
         /// </summary>
         private static readonly Dictionary<ThreatType, Color> ThreatColour = new Dictionary<ThreatType, Color> {
        { ThreatType.Ape,    new Color(0.35f, 0.22f, 0.41f) },
        { ThreatType.Insect, new Color(0.35f, 0.47f, 0.22f) },
        { ThreatType.Fungal, new Color(0.65f, 0.22f, 0.43f) },
        { ThreatType.Monster,new Color(0.65f, 0.35f, 0.16f) },
        { ThreatType.Cohort, new Color(0.61f, 0.14f, 0.08f) },
    };

    // Daylight tints
    private static readonly Color FoggyDaylight     = new Color(0.85f, 0.86f, 0.80f);
    private static readonly Color FoggyDaylightWarm = new Color(0.92f, 0.82f, 0.62f);

    // Elder's chamber — dimmest-first brightness arc
    private static readonly Color EldersAmbient     = new Color(0.045f, 0.030f, 0.022f); // base: embers against full dark
    /// <summary>
    /// Equal to EldersAmbient, so brightness at t = 0 keeps the ambient the chamber started with.
    /// </summary>
    private static readonly Color EldersAmbientDim = new Color(0.045f, 0.030f, 0.022f);
    private static readonly Color EldersAmbientFull = new Color(0.13f, 0.085f, 0.055f); // full: chamber warmly visible

    private static readonly Color SparkleGold = new Color(1f, 0.92f, 0.65f);
}

/// <summary>
/// Sets Light.intensity every frame from BaseIntensity plus a two-sine wobble, so anything written
/// to the Light directly is overwritten; other code must change BaseIntensity instead.
/// </summary>
public sealed class BrazierFlicker : MonoBehaviour {
    public float BaseIntensity = 1f;
    public float OriginalBaseIntensity = 1f; // rest level the chamber brightness scales from
    public float Wobble = 0.08f;                 // fractional amplitude
    public float PhaseOffset;
    private Light _light;

    private void Awake() {
        // If the Light is added after this component, _light stays null and Update does nothing.
        _light = GetComponent<Light>();
    }

    private void Update() {
        if (_light == null) return;

        float t = Time.time + PhaseOffset;
        // The weights 0.6 and 0.4 keep wobbleAmt inside [-1, 1].
        float wobbleAmt = Mathf.Sin(t * 2.3f) * 0.6f + Mathf.Sin(t * 5.7f) * 0.4f;
        // For example, Base 0.55 with Wobble 0.08 swings between 0.506 and 0.594.
        _light.intensity = BaseIntensity * (1f + wobbleAmt * Wobble);
    }
}

/// <summary>
/// Threat-coloured light that fades in, holds until released, then fades out and removes itself.
/// </summary>
public sealed class SickeningPulseLight : MonoBehaviour {
    /// <summary>
    /// _elapsed counts from the first Update; a _releasedAt of -1 means not yet released, otherwise
    /// it holds _elapsed at the moment of release.
    /// </summary>
    private Light _light;
    private float _elapsed;
    private float _releasedAt = -1f;
    private bool _autoReleaseArmed;
    public SceneLighting.ThreatType Threat;

    private const float FadeInDuration = 1.0f;
    private const float FadeOutDuration = 3.0f;
    private const float PeakIntensity = 2.5f;
    private const float MaxHoldDuration = 45.0f;

    private void Awake() {
        _light = GetComponent<Light>();
        if (_light != null) {
            _light.intensity = 0f;
        }
    }

    /// <summary>
    /// Starts the fade-out; later calls do nothing.
    /// </summary>
    public void Release() {
        // Only the first call records a time; later calls leave the fade-out running.
        if (_releasedAt >= 0f) return;     // idempotent
        _releasedAt = _elapsed;
    }

    private void Update() {
        // Time keeps advancing even without a Light, so timing does not depend on it.
        _elapsed += Time.deltaTime;
        if (_light == null) return;

        // Last-resort limit so an untouched pulse still goes away.
        if (!_autoReleaseArmed && _elapsed > MaxHoldDuration + 1f && _releasedAt < 0f) {
            _autoReleaseArmed = true;
            Release();
        }

        if (_releasedAt < 0f) {
            // For example, at 0.5 s the intensity is 1.25, and it holds at 2.5 from 1 s until
            // release.
            float t = Mathf.Clamp01(_elapsed / FadeInDuration);
            _light.intensity = Mathf.Lerp(0f, PeakIntensity, t);
            return;
        }

        float sinceRelease = _elapsed - _releasedAt;
        if (sinceRelease >= FadeOutDuration) {
            Destroy(gameObject);
            return;
        }
        // The fade starts from PeakIntensity: 1.5 s after release the intensity is 1.25.
        _light.intensity = Mathf.Lerp(PeakIntensity, 0f, sinceRelease / FadeOutDuration);
    }
}

/// <summary>
/// Timeline: waits StartDelay, fades in over 0.4 s, holds 0.55 s, fades out over 1.35 s, then
/// destroys itself 2.3 s after the delay.
/// </summary>
public sealed class SparkleLifecycle : MonoBehaviour {
    private Light _light;
    private float _elapsed;
    public float StartDelay;

    private const float FadeInDuration = 0.4f;
    private const float HoldDuration = 0.55f;
    private const float FadeOutDuration = 1.35f;
    private const float PeakIntensity = 0.8f;

    private void Awake() {
        _light = GetComponent<Light>();
        if (_light != null) {
            _light.intensity = 0f;
        }
    }

    private void Update() {
        _elapsed += Time.deltaTime;
        float local = _elapsed - StartDelay;
        // During the delay the light stays at the zero that Awake set.
        if (local < 0f || _light == null) return;

        float totalDuration = FadeInDuration + HoldDuration + FadeOutDuration;
        if (local >= totalDuration) {
            Destroy(gameObject);
            return;
        }

        if (local < FadeInDuration) {
            _light.intensity = Mathf.Lerp(0f, PeakIntensity, local / FadeInDuration);
        } else if (local < FadeInDuration + HoldDuration) {
            _light.intensity = PeakIntensity;
        } else {
            // For example, local = 1.5 gives t = (1.5 - 0.95)/1.35 ≈ 0.407 and intensity ≈
            // 0.8*0.593 = 0.474.
            float t = (local - FadeInDuration - HoldDuration) / FadeOutDuration;
            _light.intensity = Mathf.Lerp(PeakIntensity, 0f, t);
        }
    }
}
