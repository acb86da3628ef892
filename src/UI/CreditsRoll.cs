/*
 * Reads the credits file once into cards, then shows them one at a time over black while a queue
 * feeds the current card's title and lines to speech. Show adds the component, loads, and calls
 * Next for the first card. Each Update fades the card in, lets SpeakNextLine hand out the next
 * line, and calls Next once the card has been up for MIN_CARD_SECONDS and its queue has been
 * spoken. Finish is reached past the last card or on a key or mouse press. It stops speech,
 * destroys the host and calls the completion callback, while OnGUI draws whichever card _card
 * points to.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PathwayToMiririx.Accessibility;
using PathwayToMiririx.Audio;
using UnityEngine;

namespace PathwayToMiririx.UI
{
    /// <summary>
    /// The closing credits — Credits/CreditsRoll.txt under the data folder, card by card,
    /// over black. A '#' line is a card's title and a blank line ends the card. Presenter
    /// lines speak in the presenter voice; everything else goes through the utility voice,
    /// or the screen reader when no recording exists. A card holds the screen until its
    /// lines are spoken.
    /// </summary>
    public sealed class CreditsRoll : MonoBehaviour
    {
        private const float MIN_CARD_SECONDS = 4f;
        private const float FADE = 0.6f;
        private const float LINE_GAP = 0.35f;
        /// <summary>
        /// Estimated speaking time per character for screen-reader lines, whose progress
        /// NarratorBusy cannot see; a 20-character line waits 0.35 + 20 × 0.075 = 1.85 seconds
        /// before the next line.
        /// </summary>
        private const float SECONDS_PER_CHAR = 0.075f;

        /// <summary>
        /// Earliest unscaled time the next line may start; Update also waits for it before moving
        /// on to the next card.
        /// </summary>
        private float _nextLineAt;
        private float _cardAt;
        private float _alpha;
        private Action _done;
        private Texture2D _px;
        private bool _finishing;

        private readonly Queue<string> _toSay = new Queue<string>();
        private readonly List<(string Title, List<string> Lines)> _cards = new List<(string, List<string>)>();
        /// <summary>
        /// Starts before the first card; Next increments it to 0, and OnGUI draws nothing while it
        /// is -1.
        /// </summary>
        private int _card = -1;

        public static void Show(Action onDone)
        {
            GameObject host = new GameObject("[CreditsRoll]");
            CreditsRoll roll = host.AddComponent<CreditsRoll>();
            roll._done = onDone;
            // Load must fill _cards before Next; with no file or no cards, Next goes straight to
            // Finish, which destroys the host and calls onDone during Show itself.
            roll.Load();
            roll.Next();
        }

        private void Load()
        {
            string path = Path.Combine(Application.dataPath, "Credits", "CreditsRoll.txt");
            if (!File.Exists(path))
            {
                Debug.LogWarning("[CREDITS] missing " + path);
                return;
            }
            (string Title, List<string> Lines) card = (null, new List<string>());
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0)
                {
                    // Runs of blank lines add no empty cards, since a card is kept only once it
                    // has a title or a line.
                    if (card.Title != null || card.Lines.Count > 0)
                    {
                        _cards.Add(card);
                    }
                    card = (null, new List<string>());
                    continue;
                }
                if (line.StartsWith("#"))
                {
                    // A later '#' line in the same card replaces its title; a bare '#' gives an
                    // empty title, which Next does not queue but OnGUI still reserves heading
                    // space for.
                    card.Title = line.TrimStart('#').Trim();
                }
                else
                {
                    card.Lines.Add(line);
                }
            }
            if (card.Title != null || card.Lines.Count > 0)
            {
                _cards.Add(card);
            }
            Debug.Log($"[CREDITS] {_cards.Count} cards");
        }

        private void Next()
        {
            _card++;
            if (_card >= _cards.Count)
            {
                Finish();
                return;
            }
            _cardAt = Time.unscaledTime;
            var (title, lines) = _cards[_card];
            _toSay.Clear();
            if (!string.IsNullOrEmpty(title))
            {
                _toSay.Enqueue(title);
            }
            foreach (string l in lines)
            {
                _toSay.Enqueue(l);
            }
        }

        /// <summary>
        /// Screen-reader speech through Speech is not checked here, which is why that route waits
        /// on a length estimate instead.
        /// </summary>
        private static bool NarratorBusy =>
            UtilityVoice.IsSpeaking || DramaticVoice.IsSpeaking("presenter");

        private void SpeakNextLine()
        {
            // At most one line is handed out per call, and only when no narrator is speaking and
            // the previous line's gap has passed.
            if (_toSay.Count == 0 || NarratorBusy || Time.unscaledTime < _nextLineAt)
            {
                return;
            }
            string line = _toSay.Dequeue();
            if (DramaticVoice.HasPresenterLine(line))
            {
                // presenter lines speak in the presenter's own voice
                DramaticVoice.Presenter(line);
                _nextLineAt = Time.unscaledTime + LINE_GAP;
            }
            else if (UtilityVoice.TryPlay(line, false))
            {
                _nextLineAt = Time.unscaledTime + LINE_GAP;
            }
            else
            {
                Speech.SayForced(line);
                _nextLineAt = Time.unscaledTime + LINE_GAP + line.Length * SECONDS_PER_CHAR;
            }
            Debug.Log("[CREDITS] line: " + line);
        }

        private void Finish()
        {
            if (_finishing)
            {
                return;
            }
            _finishing = true;
            Speech.Stop();
            DramaticVoice.Stop("presenter");
            Destroy(gameObject);
            _done?.Invoke();
        }

        private void Update()
        {
            if (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.Return) ||
                Input.GetKeyDown(KeyCode.KeypadEnter) ||
                Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1))
            {
                Finish();
                return;
            }
            float age = Time.unscaledTime - _cardAt;
            // Fades in over FADE seconds: 0.3 seconds into a card gives alpha 0.5.
            _alpha = Mathf.Clamp01(age / FADE);
            SpeakNextLine();
            bool read = _toSay.Count == 0 && !NarratorBusy &&
                        Time.unscaledTime >= _nextLineAt;
            // Both must hold: a card of two short recorded lines that ends after 1.5 seconds still
            // stays until 4 seconds have passed.
            if (age >= MIN_CARD_SECONDS && read)
            {
                Next();
            }
        }

        private void OnGUI()
        {
            if (_card < 0 || _card >= _cards.Count)
            {
                return;
            }
            if (_px == null)
            {
                _px = new Texture2D(1, 1);
                _px.SetPixel(0, 0, Color.white);
                _px.Apply();
            }
            GUI.color = Color.black;
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), _px);
            GUI.color = Color.white;

            var (title, lines) = _cards[_card];
            // Scales against a 1080-pixel screen: 720 gives 0.667, clamped up to 0.7, and 2160
            // gives 2.
            float s = Mathf.Clamp(Screen.height / 1080f, 0.7f, 2f);
            // Height of the text block, used to centre it: a title and three lines at scale 1 take
            // 70 + 3 × 46 = 208, so on a 1080 screen y starts at 436.
            float block = (title != null ? 70f : 0f) * s + lines.Count * 46f * s;
            float y = (Screen.height - block) * 0.5f;

            // Only the title and body colors carry the fade; the backdrop and the hint stay fully
            // opaque.
            Color gold = new Color(0.95f, 0.78f, 0.35f, _alpha);
            Color text = new Color(0.95f, 0.92f, 0.85f, _alpha);
            if (title != null)
            {
                var headStyle = new GUIStyle(GUI.skin.label)
                {
                    fontSize = Mathf.RoundToInt(40 * s),
                    alignment = TextAnchor.MiddleCenter,
                    normal = { textColor = gold }
                };
                GUI.color = Color.white;
                GUI.Label(new Rect(0, y, Screen.width, 60 * s), title, headStyle);
                y += 70f * s;
            }
            var bodyStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = Mathf.RoundToInt(28 * s),
                alignment = TextAnchor.MiddleCenter,
                normal = { textColor = text }
            };
            foreach (string line in lines)
            {
                GUI.Label(new Rect(0, y, Screen.width, 44 * s), line, bodyStyle);
                y += 46f * s;
            }

            var hint = new GUIStyle(GUI.skin.label)
            {
                fontSize = Mathf.RoundToInt(16 * s),
                alignment = TextAnchor.LowerCenter,
                normal = { textColor = new Color(0.6f, 0.58f, 0.55f) }
            };
            GUI.Label(new Rect(0, Screen.height - 50f * s, Screen.width, 30f * s),
                "Enter or Escape to leave the credits", hint);
        }
    }
}
