/*
 * Shows a title card for a scene when its name has a chapter title: a full-screen backdrop, an
 * optional picture and the gold title. Boot creates a card for the scene active at start and for
 * every later scene load. Each card owns its own GameObject. Its OnGUI waits while LoadingCue is
 * active, then starts its clock, holds at full strength, fades out and destroys itself.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using PathwayToMiririx.Accessibility;

namespace PathwayToMiririx.UI
{
    /// <summary>
    /// A dark card with the chapter's name, shown when a titled scene loads,
    /// then faded away after a short hold. Visual only, so no sound.
    /// </summary>
    public sealed class ChapterCard : MonoBehaviour
    {
        /// <summary>
        /// Full strength for HOLD seconds, then a linear fade over FADE seconds: at age 2.45 s,
        /// shown is 1 - 0.45 / 0.9 = 0.5.
        /// </summary>
        private const float HOLD = 2f, FADE = 0.9f;
        private static readonly Color Bg = new Color(0.035f, 0.02f, 0.028f, 1f);
        private static readonly Color Gold = new Color(0.9f, 0.7f, 0.3f, 1f);

        private string _title;
        private Texture2D _picture;
        private float _start;
        /// <summary>
        /// One backdrop texture is shared by all cards; it is built on the first draw and kept.
        /// </summary>
        private static Texture2D _bgTex;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            // sceneLoaded covers scenes loaded later, and the direct call below covers the scene
            // already active when Boot runs.
            SceneManager.sceneLoaded += (scene, mode) => Show(scene.name);
            Show(SceneManager.GetActiveScene().name);
        }

        private static void Show(string scene)
        {
            string title = TitleFor(scene);
            // Scenes with no title get no card.
            if (title == null) return;
            var go = new GameObject("ChapterCard");
            var card = go.AddComponent<ChapterCard>();
            card._title = title;
            // A missing picture never silences the title.
            card._picture = Resources.Load<Texture2D>("Visual/Chapter_" + scene);
            // -1 marks the clock as not started; OnGUI sets it on the first draw after the loading
            // cue is gone.
            card._start = -1;
            Debug.Log($"[CHAPTER] {title}" + (card._picture != null ? "" : " (name only)"));
        }

        private static string TitleFor(string scene)
        {
            switch (scene)
            {
                case "Castle":
                    return "The Castle";
                case "NormalForest":
                    return "The Forest";
                case "Cave":
                    return "The Cave";
                case "EvilForest":
                    return "The Evil Forest";
            }
            return null;
        }

        private void OnGUI()
        {
            // While the loading cue draws, the card's clock does not start —
            // the hold begins once the cue retires.
            if (LoadingCue.Active) return;
            // Unscaled time keeps the card advancing even when Time.timeScale is zero.
            if (_start < 0) _start = Time.unscaledTime;
            float age = Time.unscaledTime - _start;
            float shown = age < HOLD ? 1f : 1f - (age - HOLD) / FADE;
            if (shown <= 0f)
            {
                Destroy(gameObject);
                return;
            }
            if (_bgTex == null)
            {
                _bgTex = new Texture2D(1, 1);
                _bgTex.SetPixel(0, 0, Bg);
                _bgTex.Apply();
            }
            var prev = GUI.color;
            // The alpha in GUI.color fades the backdrop and the picture, and the label's text
            // colour carries the same alpha; prev is restored at the end so later GUI drawing is
            // not tinted.
            GUI.color = new Color(1, 1, 1, shown);
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), _bgTex);
            // Sizes scale to a 1080-tall design space.
            float s = Screen.height / 1080f;
            float top = Screen.height * 0.5f;
            if (_picture != null)
            {
                float h = 400f * s;
                // The width follows the picture's aspect ratio.
                float w = h * _picture.width / _picture.height;
                // The picture and title are centred as one block: at 1080 tall, s = 1, h = 400,
                // top = (1080 - 400 - 90) / 2 = 295, and the title then sits at 721; without a
                // picture, the title sits at 540 - 40 = 500.
                top = (Screen.height - h - 90f * s) * 0.5f;
                GUI.DrawTexture(new Rect((Screen.width - w) * 0.5f, top, w, h), _picture);
                top += h + 26f * s;
            }
            else top -= 40f * s;
            var style = new GUIStyle(GUI.skin.label)
            {
                fontSize = Mathf.RoundToInt(48f * s),
                alignment = TextAnchor.UpperCenter,
                normal = { textColor = new Color(Gold.r, Gold.g, Gold.b, shown) },
            };
            GUI.Label(new Rect(0, top, Screen.width, 70f * s), _title, style);
            GUI.color = prev;
        }
    }
}
