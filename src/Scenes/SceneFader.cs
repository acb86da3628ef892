using UnityEngine;

namespace PathwayToMiririx.Scenes
{
	/// <summary>Screen fade through a scene change. The current scene fades out
	/// to silence and black, the new scene loads, then it fades back in and the
	/// arrival line is spoken. One transition at a time; the fader object
	/// survives the scene change (its own load is what changes scenes).</summary>
	public sealed class SceneFader : MonoBehaviour
	{
		const float FADE_SECONDS = 1f;
		const float HOLD_SECONDS = 0.3f;
		/// <summary>
		/// Shared across faders and made once, on first draw.
		/// </summary>
		static Texture2D _black;
		float _alpha;
		public static bool Busy { get; private set; }

		public static void FadeToScene(string scene, string arrivalLine = null, float extraHoldSeconds = 0f)
		{
			// A request during a transition is dropped, not queued.
			if (Busy) return;
			Busy = true;
			var go = new GameObject("SceneFader");
			// Kept across the load it starts. Otherwise the coroutine would die mid-fade and Busy
			// would stay true.
			DontDestroyOnLoad(go);
			go.AddComponent<SceneFader>().StartCoroutine(go.GetComponent<SceneFader>().Run(scene, arrivalLine, extraHoldSeconds));
		}
		System.Collections.IEnumerator Run(string scene, string arrivalLine, float extraHold)
		{
			float startVolume = AudioListener.volume;
			// Uses unscaled time, so the fade still runs while Time.timeScale is 0.
			for (float t = 0f; t < FADE_SECONDS; t += Time.unscaledDeltaTime)
			{
				_alpha = t / FADE_SECONDS;
				AudioListener.volume = startVolume * (1f - _alpha);
				yield return null;
			}
			// The loop stops short of one, so full black and silence are pinned here.
			_alpha = 1f;
			AudioListener.volume = 0f;
			yield return new WaitForSecondsRealtime(HOLD_SECONDS + extraHold);
			var load = UnityEngine.SceneManagement.SceneManager.LoadSceneAsync(scene);
			while (load != null && !load.isDone) yield return null;
			yield return null; // first frame of the new scene runs faded out
			for (float t = 0f; t < FADE_SECONDS; t += Time.unscaledDeltaTime)
			{
				_alpha = 1f - t / FADE_SECONDS;
				AudioListener.volume = startVolume * (1f - _alpha);
				yield return null;
			}
			_alpha = 0f;
			AudioListener.volume = startVolume;
			if (!string.IsNullOrEmpty(arrivalLine)) Accessibility.Speech.SayUrgent(arrivalLine);
			// Cleared before destroying, so the next fade can start.
			Busy = false;
			Destroy(gameObject);
		}
		void OnGUI()
		{
			if (_alpha <= 0f) return;
			if (_black == null) { _black = new Texture2D(1, 1); _black.SetPixel(0, 0, Color.black); _black.Apply(); }
			GUI.depth = -1000; // over everything, modal or not
			// Restored so later GUI drawing is not tinted.
			var prev = GUI.color;
			GUI.color = new Color(1, 1, 1, _alpha);
			GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), _black);
			GUI.color = prev;
		}
	}
}
