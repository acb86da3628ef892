/*
 * Builds a looping, misty particle cloud with a point light on a child object, then lets a
 * SpiritChant's Level set how densely it emits and how bright the light is. If the material fails
 * to load, nothing is built, and Update stays idle because the particle system is never set. When
 * the -wispshot argument is given, a coroutine also saves two desktop screenshots, logs renderers
 * whose materials cannot draw, and moves the camera to frame the wisp.
 */
using UnityEngine;

namespace PathwayToMiririx.Audio
{
    internal sealed class SpiritWisp : MonoBehaviour
    {
        public SpiritChant Chant;
        private static readonly Color Mist = new(0.75f, 0.85f, 1f);

        private UnityEngine.ParticleSystem _ps;
        private UnityEngine.ParticleSystem.EmissionModule _emit;
        private Light _light;

        private void Start()
        {
            var mat = Resources.Load<Material>("Visual/SpiritWisp");
            if (mat == null)
            {
                Debug.LogWarning("[SPIRIT] wisp material missing; spirit unseen");
                return;
            }
            var go = new GameObject("Wisp");
            go.transform.SetParent(transform, false);
            _ps = go.AddComponent<UnityEngine.ParticleSystem>();
            // Stopped and cleared right after being added, so it starts, through Play, only once
            // every module below is set.
            _ps.Stop(true, UnityEngine.ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = _ps.main;
            main.loop = true;
            main.startLifetime = new UnityEngine.ParticleSystem.MinMaxCurve(3f, 5f);
            main.startSpeed = new UnityEngine.ParticleSystem.MinMaxCurve(0.05f, 0.3f);
            main.startSize = new UnityEngine.ParticleSystem.MinMaxCurve(2f, 4f);
            main.startRotation = new UnityEngine.ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            // This alpha is multiplied by the colour-over-lifetime alpha, so a particle is at most
            // 0.35 opaque.
            main.startColor = new Color(Mist.r, Mist.g, Mist.b, 0.35f);
            // World space leaves emitted particles where they were born when the parent moves.
            main.simulationSpace = UnityEngine.ParticleSystemSimulationSpace.World;
            // At the top rate of 9 per second and the longest life of 5 s, about 45 particles live
            // at once, well under this cap.
            main.maxParticles = 120;

            _emit = _ps.emission;
            // This is only a starting rate, because Update overwrites it every frame from the
            // chant.
            _emit.rateOverTime = 6f;

            var shape = _ps.shape;
            shape.shapeType = UnityEngine.ParticleSystemShapeType.Sphere;
            shape.radius = 1.2f;

            var col = _ps.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            // Each particle fades in to full alpha by 30% of its life and fades back to zero at
            // its end.
            grad.SetKeys(
                new[] { new GradientColorKey(Mist, 0f), new GradientColorKey(Mist, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.3f), new GradientAlphaKey(0f, 1f) });
            col.color = grad;

            var size = _ps.sizeOverLifetime;
            size.enabled = true;
            // The start size of 2 to 4 is scaled from 0.7 at birth to 1.4 at death.
            size.size = new UnityEngine.ParticleSystem.MinMaxCurve(1f,
                AnimationCurve.Linear(0f, 0.7f, 1f, 1.4f));

            var noise = _ps.noise;
            noise.enabled = true;
            noise.strength = 0.4f;
            noise.frequency = 0.3f;
            noise.scrollSpeed = 0.2f;

            var r = go.GetComponent<UnityEngine.ParticleSystemRenderer>();
            r.sharedMaterial = mat;
            r.renderMode = UnityEngine.ParticleSystemRenderMode.Billboard;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;

            _ps.Play();

            _light = go.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.color = Mist;
            _light.range = 14f;
            _light.intensity = 0.6f;
            _light.shadows = LightShadows.None;

            if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-wispshot") >= 0)
                StartCoroutine(Shot());
        }

        private System.Collections.IEnumerator Shot()
        {
            yield return new WaitForSeconds(6f);
            var cam = Camera.main != null ? Camera.main : Object.FindFirstObjectByType<Camera>();
            if (cam == null)
            {
                Debug.LogWarning("[SPIRIT] wisp shot: no camera");
                yield break;
            }
            UnityEngine.ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop),
                "Miririx Forest Shot.png"));
            yield return new WaitForSeconds(0.5f);
            // which renderers came out pink: a material without a supported shader
            // can draw nothing but the error shader
            var broken = new System.Text.StringBuilder();
            foreach (var r in Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None))
            {
                foreach (var m in r.sharedMaterials)
                    if (m == null || m.shader == null || !m.shader.isSupported
                        || m.shader.name.Contains("Error"))
                        broken.Append($"{r.name}({(m == null ? "no material" : m.shader?.name)}) ");
            }
            Debug.Log("[SPIRIT] renderers with a broken shader: " + (broken.Length == 0 ? "none" : broken.ToString()));
            // Camera scripts are disabled so they cannot move the camera away from the placement
            // below.
            foreach (var mb in cam.GetComponents<MonoBehaviour>())
                mb.enabled = false;
            // The placement is set again on two frames, waiting for the end of each, before the
            // second capture is requested.
            for (var i = 0; i < 2; i++)
            {
                // Puts the camera 4 units below and 9 behind the wisp in world space, looking up
                // at it.
                cam.transform.position = transform.position + new Vector3(0f, -4f, -9f);
                cam.transform.LookAt(transform.position);
                yield return new WaitForEndOfFrame();
            }
            var path = System.IO.Path.Combine(System.Environment.GetFolderPath(
                System.Environment.SpecialFolder.Desktop), "Miririx Wisp Shot.png");
            UnityEngine.ScreenCapture.CaptureScreenshot(path);
            Debug.Log("[SPIRIT] wisp shot saved to " + path);
        }

        private void Update()
        {
            if (_ps == null)
                return;
            // Level 0 to 1 maps emission from 1.5 to 9 per second and light intensity from 0.25 to
            // 1.1. Level 0.5 gives 5.25 and 0.675, and with no Chant both stay at their maximum.
            var a = Chant != null ? Chant.Level : 1f;
            _emit.rateOverTime = Mathf.Lerp(1.5f, 9f, a);
            if (_light != null)
                _light.intensity = Mathf.Lerp(0.25f, 1.1f, a);
        }
    }
}
