using System;
using System.Collections.Generic;
using UnityEngine;
using PathwayToMiririx.Accessibility;

namespace PathwayToMiririx.UI
{
    /// <summary>
    /// The accessible menu shell. The owner configures a title, the items,
    /// and the Chosen / Cancelled callbacks. The engine handles arrow-key
    /// movement, mouse hit-testing (hover follows, click confirms, right
    /// click cancels), letter jumps, the select sounds and the speech.
    ///
    /// The engine stops speech before raising Chosen, so owner speech on
    /// accept comes after the stop.
    ///
    /// While at least one menu is open, Input.PointerUiActive reports true.
    ///
    /// Ctrl silences speech once both Ctrl keys are released.
    /// </summary>
    public sealed class AccessibleMenu : MonoBehaviour
    {
        /// <summary>
        /// A menu row. Parts, when set, replace Label and Status in speech only; the drawn row
        /// always uses Label and Status.
        /// </summary>
        public struct Item
        {
            public string Id;
            public string Label;
            /// <summary>First-letter jump; KeyCode.None means index-only.</summary>
            public KeyCode Letter;
            public bool Enabled;
            /// <summary>End-state appended after the label.</summary>
            public string Status;
            /// <summary>
            /// Speech segments, spoken individually. When set, Label/Status
            /// are not spoken — they remain the sighted display.
            /// </summary>
            public string[] Parts;

            /// <summary>
            /// A null status becomes "", and Parts stays null, so the row speaks its label (plus
            /// status).
            /// </summary>
            public static Item Make(string id, string label, KeyCode letter,
                bool enabled = true, string status = "")
            {
                return new Item
                {
                    Id = id, Label = label, Letter = letter,
                    Enabled = enabled, Status = status ?? "",
                };
            }
        }

        public string Title = "";
        public string Subtitle = "";
        public string Hint =
            "Arrow keys or letter to choose  ·  Enter confirms  ·  Esc closes  ·  Ctrl silences speech";
        public List<Item> Items { get; private set; } = new List<Item>();

        public int TitleSize = 44;
        public int SubtitleSize = 18;
        public int ItemSize = 26;
        public int HintSize = 15;

        public Color BgColor = new Color(0.035f, 0.02f, 0.028f, 1f);
        public Color BgDimColor = new Color(0f, 0f, 0f, 0.78f);
        public Color TitleColor = new Color(0.90f, 0.70f, 0.30f, 1f);
        public Color SubtitleColor = new Color(0.80f, 0.55f, 0.28f, 1f);
        public Color SelectedColor = new Color(0.90f, 0.70f, 0.30f, 1f);
        public Color UnselectedColor = new Color(0.75f, 0.70f, 0.62f, 1f);
        public Color DisabledColor = new Color(0.50f, 0.47f, 0.42f, 1f);
        public Color HintColor = new Color(0.55f, 0.48f, 0.4f, 1f);

        /// <summary>Bind Input.PointerUiActive once, before the scene loads —
        /// the callback is static, not per-menu.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void HookPointer()
        {
            // The lambda reads AnyOpen on each call, so this single static binding covers every
            // menu instance.
            Input.PointerUiActive = () => AnyOpen;
        }

        public int Index { get; private set; }

        public bool IsOpen { get { return _isOpen; } }

        public event Action<string> Chosen;
        public event Action Cancelled;

        public void Configure(string title, string subtitle, List<Item> items,
            int? titleSize = null, int? itemSize = null, string hint = null, bool? useDimBg = null)
        {
            Title = title;
            Subtitle = subtitle;
            // A null list becomes an empty one, so every later Items.Count check is safe.
            Items = items ?? new List<Item>();
            if (titleSize.HasValue) TitleSize = titleSize.Value;
            if (itemSize.HasValue) ItemSize = itemSize.Value;
            if (hint != null) Hint = hint;
            if (useDimBg.HasValue) UseDimBg = useDimBg.Value;
        }

        public void Open() { Open(0); }

        public void Open(int startIndex)
        {
            // An empty list pins Index to 0; every read of Items[Index] first checks Count.
            Index = Items.Count == 0 ? 0 : Mathf.Clamp(startIndex, 0, Items.Count - 1);
            _isOpen = true;
            // A HashSet, so opening an open menu twice adds no duplicate, and one Close removes
            // it.
            _openMenus.Add(this);
            _openedFrame = Time.frameCount;
            // Taking the current pointer as the baseline means a pointer already resting on a row
            // does not grab the highlight until it moves.
            _lastMouse = Input.mousePosition;
            SpeakIntro();
        }

        /// <summary>Like Open, but says nothing.</summary>
        public void OpenSilently(int startIndex)
        {
            Index = Items.Count == 0 ? 0 : Mathf.Clamp(startIndex, 0, Items.Count - 1);
            _isOpen = true;
            _openMenus.Add(this);
            _openedFrame = Time.frameCount;
            _lastMouse = Input.mousePosition;
        }

        public void Close()
        {
            // Close raises no Cancelled; only Esc or right click (CancelMenu) does.
            _isOpen = false;
            _openMenus.Remove(this);
        }

        /// <summary>Swap the item list under an open menu. The
        /// highlight is clamped to the new count.</summary>
        public void RefreshItems(List<Item> newItems = null)
        {
            if (newItems != null) Items = newItems;
            if (Items.Count == 0) { Index = 0; return; }
            Index = Mathf.Clamp(Index, 0, Items.Count - 1);
        }

        // All open menus. AnyOpen drops closed or destroyed ones before
        // counting.
        private static readonly HashSet<AccessibleMenu> _openMenus = new HashSet<AccessibleMenu>();

        public static bool AnyOpen
        {
            get
            {
                // The "== null" test uses Unity's overloaded equality, which also catches
                // destroyed menus. This getter prunes the set as it reads it.
                _openMenus.RemoveWhere(m => m == null || !m._isOpen);
                return _openMenus.Count > 0;
            }
        }

        private int _openedFrame = -1;

        private void Update()
        {
            if (!_isOpen) return;
            // Input for the opened frame was decided while the menu was closed
            // — processing it now would let one press both open and act here.
            if (Time.frameCount == _openedFrame) return;

            // Ctrl silences speech: armed on the press, fired once both Ctrl
            // keys are up.
            if (Input.GetKeyDown(KeyCode.LeftControl)
                || Input.GetKeyDown(KeyCode.RightControl))
                _ctrlSoloPending = true;
            // Fires on a later frame than the press, since the pressed key still reads as held on
            // its own press frame.
            if (_ctrlSoloPending
                && !Input.GetKey(KeyCode.LeftControl)
                && !Input.GetKey(KeyCode.RightControl))
            {
                Speech.Stop();
                _ctrlSoloPending = false;
            }

            // The mouse is checked first; when it confirms or cancels, the keyboard gets nothing
            // this frame.
            if (HandleMouse()) return;  // a click has already decided the frame

            if (Input.GetKeyDown(KeyCode.DownArrow)) { MoveHighlight(1); return; }
            if (Input.GetKeyDown(KeyCode.UpArrow)) { MoveHighlight(-1); return; }
            if (Input.GetKeyDown(KeyCode.Return)
                || Input.GetKeyDown(KeyCode.KeypadEnter)) { ConfirmHighlight(); return; }
            if (Input.GetKeyDown(KeyCode.Escape)) { CancelMenu(); return; }

            MaybeJumpByLetter();
        }

        // True when the mouse has decided this frame (row confirmed, or right
        // clicked) — the keyboard must not act in the same frame.
        private bool HandleMouse()
        {
            // Hovering a row snaps the highlight to it and speaks it. Mouse
            // y is flipped into the y-down space the rows were drawn in.
            Vector3 mouse = Input.mousePosition;
            // Example: with a 1080-pixel-high screen, mouse.y 900 becomes designY 180.
            float designY = Screen.height - mouse.y;
            int hover = -1;
            // Bands come from the last OnGUI. The Items.Count bound covers a list that
            // RefreshItems shrank since that draw.
            for (int i = 0; i < _rowBands.Count && i < Items.Count; i++)
            {
                var band = _rowBands[i];
                if (designY >= band.top && designY < band.bottom) { hover = i; break; }
            }
            // Movement must exceed 2 pixels (squared distance 4). Jitter and a still pointer then
            // never override keyboard navigation.
            bool mouseMoved = (mouse - _lastMouse).sqrMagnitude > 4f;
            _lastMouse = mouse;
            if (mouseMoved && hover >= 0 && hover != Index)
            {
                Index = hover;
                Audio.UiSfx.PlayNav();
                SpeakRow(Items[Index]);
            }

            // Left click confirms the row under the pointer only; a click over
            // empty space confirms nothing. Right click cancels anywhere.
            bool confirmed = false;
            // A click confirms the row under the pointer even without movement, and it moves the
            // highlight there first.
            if (Input.GetMouseButtonDown(0) && hover >= 0)
            {
                Index = hover;
                ConfirmHighlight();
                confirmed = true;
            }
            if (!confirmed && Input.GetMouseButtonDown(1))
            {
                CancelMenu();
                return true;
            }
            return confirmed;
        }

        private void MoveHighlight(int delta)
        {
            if (Items.Count == 0) return;
            // This wraps both ways, because C# % keeps the sign. Example: Index 0, delta -1, 5
            // items gives ((-1 % 5) + 5) % 5 = 4.
            Index = ((Index + delta) % Items.Count + Items.Count) % Items.Count;
            Audio.UiSfx.PlayNav();
            SpeakRow(Items[Index]);
        }

        private void MaybeJumpByLetter()
        {
            // Letter jumps must not steal Alt-chorded keys.
            if (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)) return;
            // The first row with a matching letter wins, so a later row sharing that letter is
            // unreachable by letter. Disabled rows can be jumped to.
            for (int i = 0; i < Items.Count; i++)
            {
                KeyCode letter = Items[i].Letter;
                if (letter == KeyCode.None || !Input.GetKeyDown(letter)) continue;
                Index = i;
                Audio.UiSfx.PlayNav();
                SpeakRow(Items[i]);
                return;
            }
        }

        private void ConfirmHighlight()
        {
            if (Items.Count == 0) return;
            Item item = Items[Index];
            // A disabled row speaks and stays put. Chosen is not raised and the menu stays open.
            if (!item.Enabled)
            {
                Audio.UiSfx.PlayUnavailable();
                Speech.SayMenuParts(new[] { item.Label, "Not available." },
                    item.Label + ", not available.", urgent: true);
                return;
            }
            Audio.UiSfx.PlayConfirm();
            // Stop BEFORE the owner handler: the handler usually opens the
            // next menu, whose speech must not be cut.
            Speech.Stop();
            // Chosen leaves the menu open; closing or reopening is the owner's job.
            Chosen?.Invoke(item.Id);
        }

        private void CancelMenu()
        {
            // Close runs before the handler, so a handler that reopens this same menu leaves it
            // open.
            Close();
            Cancelled?.Invoke();
        }

        private void SpeakIntro()
        {
            if (Items.Count == 0)
            {
                Speech.SayMenuParts(
                    string.IsNullOrEmpty(Title) ? new[] { "Empty." } : new[] { Title, "Empty." },
                    string.IsNullOrEmpty(Title) ? "Empty." : Title + ". Empty.", urgent: true);
                Audio.UiSfx.PlayUnavailable();
                return;
            }
            string rowText = RowSpeechText(Items[Index]);
            // This is the highlighted row, which is not necessarily the first.
            Item first = Items[Index];
            string subtitleText;
            if (first.Parts != null)
            {
                var parts = new List<string>();
                if (!string.IsNullOrEmpty(Title)) parts.Add(Title);
                parts.AddRange(first.Parts);
                parts.Add(MENU_HINT);
                // With Parts, the segments speak the Parts, but this joined string still uses the
                // Label-based row text.
                subtitleText = string.IsNullOrEmpty(Title)
                    ? rowText + "  " + MENU_HINT
                    : Title + ". " + rowText + "  " + MENU_HINT;
                Speech.SayMenuParts(parts.ToArray(), subtitleText);
            }
            else
            {
                subtitleText = string.IsNullOrEmpty(Title)
                    ? rowText + "  " + MENU_HINT
                    : Title + ". " + rowText + "  " + MENU_HINT;
                Speech.SayMenuParts(
                    string.IsNullOrEmpty(Title)
                        ? new[] { rowText, MENU_HINT }
                        : new[] { Title, rowText, MENU_HINT },
                    subtitleText);
            }
        }

        private void SpeakRow(Item item)
        {
            if (item.Parts != null) Speech.SayMenuParts(item.Parts, RowSpeechText(item));
            else Speech.SayMenu(RowSpeechText(item));
        }

        /// <summary>
        /// This spoken hint is separate from the drawn Hint, so Configure's hint argument changes
        /// only the bottom strip.
        /// </summary>
        private const string MENU_HINT =
            "Arrow keys or letter to choose. Enter to confirm. Escape closes.";

        private string RowSpeechText(Item item)
        {
            // Disabled takes precedence over Status.
            if (!item.Enabled) return item.Label + ", unavailable";
            if (!string.IsNullOrEmpty(item.Status)) return item.Label + ", " + item.Status;
            return item.Label;
        }

        /// <summary>Shared visual shell: full-screen backdrop, centred
        /// title/subtitle, item rows where the selected carries a leading
        /// "▶" chevron, and a bottom hint strip at HintSize.</summary>
        private void OnGUI()
        {
            if (!_isOpen) return;
            // The backdrop colour is baked into the texture on the first draw. Changing UseDimBg
            // or the colours later does not affect this instance.
            EnsureBg();
            GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), _bgTex);

            // Layout example on a 1080-high screen with no subtitle: title at 162, first row at
            // 162 + 44 + 12 + 24 = 242, with band [237, 273). The next row is at 278.
            float y = Screen.height * 0.15f;
            DrawCentered(Title, y, TitleSize, TitleColor);
            y += TitleSize + 12f;
            if (!string.IsNullOrEmpty(Subtitle))
            {
                DrawWrappedCentered(Subtitle, y, SubtitleSize, SubtitleColor,
                    Mathf.Min(720, Screen.width - 80));
                // Three lines are reserved, matching the wrapped label's height in
                // DrawWrappedCentered.
                y += SubtitleSize * 3f;
            }
            y += 24f;

            // Rebuilt on every OnGUI call, including the several calls per frame, so the bands
            // always match the latest layout.
            _rowBands.Clear();
            for (int i = 0; i < Items.Count; i++)
            {
                Item item = Items[i];
                bool selected = (i == Index);
                Color color = selected ? SelectedColor
                    : (item.Enabled ? UnselectedColor : DisabledColor);
                DrawCentered(RowDisplayText(item, selected), y, ItemSize, color);
                // The same band the mouse hit-tests against (y-down).
                _rowBands.Add((y - 5f, y + ItemSize + 5f));
                y += ItemSize + 10f;
            }

            DrawCentered(Hint, Screen.height - 40, HintSize, HintColor);
        }

        private string RowDisplayText(Item item, bool selected)
        {
            // Blank padding stands in for the chevron on unselected rows.
            string prefix = selected ? "▶  " : "     ";
            string info = "";
            if (!item.Enabled) info = "   ·   unavailable";
            else if (!string.IsNullOrEmpty(item.Status)) info = "   ·   " + item.Status;
            return prefix + item.Label + info;
        }

        private void EnsureBg()
        {
            if (_bgTex != null) return;
            _bgTex = new Texture2D(1, 1);
            _bgTex.SetPixel(0, 0, UseDimBg ? BgDimColor : BgColor);
            _bgTex.Apply();
        }

        private static void DrawCentered(string text, float y, int size, Color color)
        {
            var style = new GUIStyle(GUI.skin.label)
            {
                fontSize = size,
                alignment = TextAnchor.UpperCenter,
                normal = { textColor = color },
                richText = false,
            };
            GUI.Label(new Rect(0f, y, Screen.width, size + 8), text, style);
        }

        private static void DrawWrappedCentered(string text, float y, int size, Color color,
            float width)
        {
            var style = new GUIStyle(GUI.skin.label)
            {
                fontSize = size,
                alignment = TextAnchor.UpperCenter,
                wordWrap = true,
                normal = { textColor = color },
            };
            GUI.Label(new Rect((Screen.width - width) * 0.5f, y, width, size * 3f), text, style);
        }

        public bool UseDimBg;
        private bool _isOpen;
        private Vector3 _lastMouse;
        private Texture2D _bgTex;
        // Row hit bands [top, bottom) in pixels (y-down), rebuilt each OnGUI.
        private readonly List<(float top, float bottom)> _rowBands
            = new List<(float top, float bottom)>();
        private bool _ctrlSoloPending;
    }
}
