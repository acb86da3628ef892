/*
 * Three separate behaviours that share no state. IcicleGrow scales an object from its Full size by
 * the forest's winter amount, and the scale only ever grows. FireFlicker drives a light's
 * intensity from two layers of Perlin noise. VillageShot waits 20 seconds, freezes the camera,
 * then saves one screenshot from each of six set positions around Site.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PathwayToMiririx.Scenes
{
	internal sealed class IcicleGrow : MonoBehaviour
	{
		public Vector3 Full;
		float _shown = -1f;
		void Update()
		{
			// _shown starts at -1, so the first frame uses the winter amount alone; after that the
			// max keeps icicles at their largest size when winter recedes.
			var a = Mathf.Max(Game.ForestWeather.WinterAmount, _shown < 0 ? 0f : _shown);
			if (Mathf.Approximately(a, _shown)) return;
			_shown = a;
			// Width and depth never drop below 20% of Full, while height can reach near zero, so
			// low winter leaves flat stubs.
			transform.localScale = new Vector3(Full.x * Mathf.Max(0.2f, a), Full.y * Mathf.Max(0.001f, a), Full.z * Mathf.Max(0.2f, a));
		}
	}

	internal sealed class FireFlicker : MonoBehaviour
	{
		public Light Light;
		float _seed;
		/// <summary>
		/// A per-instance seed keeps separate fires from flickering in step.
		/// </summary>
		void Awake() { _seed = UnityEngine.Random.Range(0f, 100f); }
		void Update()
		{
			if (Light == null) return;
			var wob = Mathf.PerlinNoise(_seed, Time.time * 0.6f);
			var flick = Mathf.PerlinNoise(_seed + 7f, Time.time * 7f);
			// With noise between 0 and 1, intensity stays between 0.8 and 1.65.
			Light.intensity = 0.8f + 0.5f * wob + 0.35f * flick;
		}
	}

	internal sealed class VillageShot : MonoBehaviour
	{
		public Vector3 Site;
		IEnumerator Start()
		{
			yield return new WaitForSeconds(20f);
			var cam = Camera.main != null ? Camera.main : FindFirstObjectByType<Camera>();
			if (cam == null) yield break;
			// stop everything moving the camera so the shots are still
			foreach (var mb in cam.GetComponents<MonoBehaviour>()) mb.enabled = false;
			var desk = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
			var args = Environment.GetCommandLineArgs();
			var i = Array.IndexOf(args, "-villageshot");
			// The argument after -villageshot sets the output folder, unless it begins with a
			// dash.
			if (i >= 0 && i + 1 < args.Length && !args[i + 1].StartsWith("-")) desk = args[i + 1];
			var dir = new Vector3(Site.x, 0f, Site.z).normalized; // toward it from the map centre
			var eye = 1.6f; // eye height
			var shots = new[]
			{
				// distant view from the map centre
				(new Vector3(0f, eye, 0f), "Miririx Village Far.png"),
				// ~22 m out
				(Site - dir * 22f + Vector3.up * eye, "Miririx Village Near.png"),
				// ~40 m out
				(Site - dir * 40f + Vector3.up * eye, "Miririx Village Mid.png"),
				// ~30 m out
				(Site - dir * 30f + Vector3.up * eye, "Miririx Village 30m.png"),
				// from above, 16 m out
				(Site - dir * 16f + Vector3.up * 14f, "Miririx Village Above.png"),
				// 4 m short of the site, at eye height
				(Site - dir * 4f + Vector3.up * eye, "Miririx Village Inside.png"),
			};
			foreach (var (pos, name) in shots)
			{
				for (var f = 0; f < 3; f++)
				{
					cam.transform.position = pos;
					// Shots from above 5 m aim at the site's base, the Inside shot at 2.5 m, and
					// the others at 6 m.
					cam.transform.LookAt(Site + Vector3.up * (pos.y > 5f ? 0f : (name.Contains("Inside") ? 2.5f : 6f)));
					yield return new WaitForEndOfFrame();
				}
				ScreenCapture.CaptureScreenshot(Path.Combine(desk, name));
				yield return new WaitForSeconds(0.5f);
			}
			Debug.Log("[VILLAGES] shots saved");
		}
	}
}
