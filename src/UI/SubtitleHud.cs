using System;
using System.Collections.Generic;
using PathwayToMiririx.Accessibility;
using PathwayToMiririx.Audio;
using UnityEngine;

namespace PathwayToMiririx.UI;

/// <summary>
/// Captions for speech. Every spoken line becomes a caption panel along the bottom of the screen,
/// above the HUD's bottom rows, fading out once its lifetime is over. Lines on a named channel are
/// prefixed with the channel's display name and drawn in its colour; narration is drawn plainly in
/// light cream text.
///
/// A short line lives a minimum plus 50ms per character, capped at 8s. A longer line is split into
/// pages shown one after another, paced by its length, so the player can follow even with TTS off.
/// </summary>
public sealed class SubtitleHud : MonoBehaviour
{
    private const int MaxVisibleLines = 3;
    private const int PageChars = 95;        // the most characters on one caption page
    private const float CharsPerSecond = 14f;  // pacing for a line split into pages
    private const float BasePolite = 3.5f;
    private const float BaseUrgent = 4.5f;
    private const float SecondsPerChar = 0.05f;
    private const float MaxLifetime = 8f;
    private const float FadeSeconds = 0.6f;

    private struct Line
    {
        public string Text;
        public string Channel;
        public bool Urgent;
        public float BornRealtime;
        public float Lifetime;
    }

    // Off when the game is launched with -nosubs.
    public static bool Enabled = Array.IndexOf(Environment.GetCommandLineArgs(), "-nosubs") < 0;

    private static readonly Color NarrationColor = new Color(0.92f, 0.87f, 0.75f, 1f);
    private static readonly Color BackdropColor = new Color(0f, 0f, 0f, 0.55f);

    private readonly List<Line> _lines = new();
    private Texture2D _backdropTex;
    private static SubtitleHud _instance;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void Bootstrap()
    {
        var go = new GameObject("[SubtitleHud]") { hideFlags = HideFlags.HideAndDontSave };
        DontDestroyOnLoad(go);
        go.AddComponent<SubtitleHud>();
    }

    /// <summary>
    /// Drops every caption right now.
    /// </summary>
    public static void ClearAll()
    {
        if (_instance != null) _instance._lines.Clear();
    }

    private void Awake()
    {
        // ClearAll does nothing until this has run.
        _instance = this;
    }

    private void OnEnable()
    {
        Speech.TextSpoken += OnTextSpoken;
        Speech.Silenced += OnSilenced;
    }

    private void OnDisable()
    {
        Speech.TextSpoken -= OnTextSpoken;
        Speech.Silenced -= OnSilenced;
    }

    private void OnSilenced()
    {
        float now = Time.realtimeSinceStartup;
        _lines.RemoveAll(l => l.BornRealtime > now);
        for (int i = 0; i < _lines.Count; i++)
        {
            var line = _lines[i];
            line.Lifetime = Mathf.Min(line.Lifetime, now - line.BornRealtime);
            _lines[i] = line;
        }
    }

    private void OnTextSpoken(string text, bool urgent, string channel, float minLifetimeSeconds)
    {
        if (!Enabled) return;
        if (string.IsNullOrWhiteSpace(text)) return;

        float now = Time.realtimeSinceStartup;
        // A new line discards the unshown pages of an earlier long line.
        _lines.RemoveAll(l => l.BornRealtime > now);

        float duration = urgent ? BaseUrgent : BasePolite;
        var pages = Pages(text.Trim());
        if (pages.Count == 1)
        {
            // Base plus 50ms a character, capped at 8s: 40 polite characters give 3.5 + 2 = 5.5s.
            // The caller's minimum can still exceed the cap.
            float len = Mathf.Clamp(duration + text.Length * SecondsPerChar, duration, MaxLifetime);
            _lines.Add(new Line
            {
                Text = text, Channel = channel ?? "", Urgent = urgent,
                BornRealtime = now, Lifetime = Mathf.Max(len, minLifetimeSeconds),
            });
        }
        else
        {
            // A 190-character line gets 190 / 14 + 1 = 14.6s, shared among its pages by length.
            float total = Mathf.Max(text.Length / CharsPerSecond + 1f, minLifetimeSeconds);
            int chars = 0;
            foreach (string p in pages) chars += p.Length;
            float born = now;
            for (int k = 0; k < pages.Count; k++)
            {
                float len = total * pages[k].Length / chars;
                // Every page but the last ends 0.3s before the next is born, so its 0.6s fade
                // overlaps the next page's start. The last page lasts at least the base duration.
                bool last = k == pages.Count - 1;
                _lines.Add(new Line
                {
                    Text = pages[k], Channel = channel ?? "", Urgent = urgent,
                    BornRealtime = born, Lifetime = last ? Mathf.Max(len, duration) : len - 0.3f,
                });
                // Later pages are born in the future and stay hidden until then.
                born += len;
            }
        }

        // Keep no more than MaxVisibleLines showing.
        int visible = 0;
        // Only born lines count. Unborn pages sit only at the end of the list, so index 0 is
        // always the oldest shown line.
        foreach (var l in _lines) if (l.BornRealtime <= now) visible++;
        while (visible > MaxVisibleLines) { _lines.RemoveAt(0); visible--; }
    }

    // A line within one page is one caption. A longer one is cut at sentence ends, then within an
    // overlong sentence at a comma followed by a space, else at a space, and the parts are
    // regrouped into pages of at most PageChars characters.
    private static List<string> Pages(string text)
    {
        var pages = new List<string>();
        if (text.Length <= PageChars) { pages.Add(text); return pages; }

        var parts = new List<string>();
        // The lookbehind keeps the punctuation on the sentence it ends and consumes the whitespace
        // after it.
        foreach (string part in System.Text.RegularExpressions.Regex.Split(text, @"(?<=[.!?…])\s+"))
        {
            if (part.Length <= PageChars) { parts.Add(part); continue; }
            string rest = part;
            while (rest.Length > PageChars)
            {
                int at = rest.LastIndexOf(", ", PageChars, StringComparison.Ordinal);
                // A comma before index 31 would leave too short a page, so fall back to the last
                // space.
                if (at < 31) at = rest.LastIndexOf(' ', PageChars);
                // With no usable space, cut hard at PageChars. A comma cut keeps the comma on the
                // first piece.
                if (at <= 0) at = PageChars;
                else at += rest[at] == ',' ? 1 : 0;
                parts.Add(rest.Substring(0, at).Trim());
                rest = rest.Substring(at).Trim();
            }
            if (rest.Length > 0) parts.Add(rest);
        }

        string cur = "";
        foreach (string part in parts)
        {
            // Greedy regrouping: parts are joined by single spaces while the page fits, and a part
            // is never split here.
            if (cur.Length == 0) cur = part;
            else if (cur.Length + 1 + part.Length <= PageChars) cur += " " + part;
            else { pages.Add(cur); cur = part; }
        }
        if (cur.Length > 0) pages.Add(cur);
        return pages;
    }

    private void Update()
    {
        if (_lines.Count == 0) return;
        float now = Time.realtimeSinceStartup;
        for (int i = _lines.Count - 1; i >= 0; i--)
        {
            var line = _lines[i];
            float age = now - line.BornRealtime;
            if (age > line.Lifetime + FadeSeconds)
                _lines.RemoveAt(i);
        }
    }

    private void OnGUI()
    {
        if (!Enabled || _lines.Count == 0) return;

        EnsureBackdrop();
        float now = Time.realtimeSinceStartup;
        float screenW = Screen.width;
        float screenH = Screen.height;

        // Caption area sits above the buttons at the bottom of the screen, with gutters at the sides.
        float panelW = Mathf.Min(880f, screenW - 60f);
        float panelX = (screenW - panelW) / 2f;

        var style = new GUIStyle(GUI.skin.label)
        {
            fontSize = 22,
            wordWrap = true,
            fontStyle = FontStyle.Bold,
        };

        // Measure every line first so the panel height is right, and newer lines stack under older.
        var heights = new float[_lines.Count];
        // Starts at -6 so n panels count only n - 1 gaps.
        float totalH = -6f;
        for (int i = 0; i < _lines.Count; i++)
        {
            if (_lines[i].BornRealtime > now) continue;
            // The 20 of padding and the width less 36 match the text rect's insets below.
            float h = Mathf.Max(22f, style.CalcHeight(new GUIContent(RenderText(_lines[i])), panelW - 36f));
            heights[i] = h + 20f;
            totalH += heights[i] + 6f;
        }

        // Clear of the HUD's bottom rows.
        float bottomMargin = Mathf.Max(36f, screenH * 0.06f, StatusHud.BottomReserve);

        // Panels stack down from here, so the newest ends at the bottom.
        float cursorTop = screenH - bottomMargin - totalH;
        for (int i = 0; i < _lines.Count; i++)
        {
            var line = _lines[i];
            if (line.BornRealtime > now) continue;

            float age = now - line.BornRealtime;
            float alpha = 1f;
            if (age > line.Lifetime)
            {
                // Halfway through the 0.6s fade, alpha is 0.5.
                float fade = (age - line.Lifetime) / FadeSeconds;
                alpha = Mathf.Clamp01(1f - fade);
            }

            float h = heights[i];
            // A fully faded line still holds its space until Update removes it, so the lines above
            // don't jump.
            if (alpha <= 0f)
            {
                cursorTop += h + 6f;
                continue;
            }

            Color tint = ColorForChannel(line.Channel);
            tint.a = alpha;
            Color back = BackdropColor;
            back.a = BackdropColor.a * alpha;

            var panel = new Rect(panelX, cursorTop, panelW, h);
            GUI.color = back;
            GUI.DrawTexture(panel, _backdropTex);
            GUI.color = Color.white;

            var labelStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 22,
                alignment = TextAnchor.MiddleCenter,
                wordWrap = true,
                fontStyle = line.Urgent ? FontStyle.Bold : FontStyle.Normal,
                normal = { textColor = tint },
            };
            // A soft shadow behind the text: the same string a pixel down-right in black.
            Color shadow = new(0f, 0f, 0f, 0.55f * alpha);
            var shadowStyle = new GUIStyle(labelStyle) { normal = { textColor = shadow } };
            var textRect = new Rect(panelX + 18f, cursorTop + 10f, panelW - 36f, h - 20f);
            // The shadow is drawn first, so the text draws over it.
            GUI.Label(new Rect(textRect.x + 1f, textRect.y + 1f, textRect.width, textRect.height), RenderText(line), shadowStyle);
            GUI.Label(textRect, RenderText(line), labelStyle);

            cursorTop += h + 6f;
        }

        GUI.color = Color.white;
    }

    private static string RenderText(Line line)
    {
        // A named channel prefixes its display name; otherwise the text is shown as it is.
        if (string.IsNullOrEmpty(line.Channel)) return line.Text;
        var info = DramaticChannel.Get(line.Channel);
        if (!string.IsNullOrEmpty(info.DisplayName))
            return $"{info.DisplayName}: {line.Text}";
        // A channel without a display name shows no prefix but keeps its colour.
        return line.Text;
    }

    private static Color ColorForChannel(string channel)
    {
        if (string.IsNullOrEmpty(channel)) return NarrationColor;
        return DramaticChannel.Get(channel).Color;
    }

    private void EnsureBackdrop()
    {
        if (_backdropTex != null) return;
        _backdropTex = new Texture2D(1, 1);
        _backdropTex.SetPixel(0, 0, Color.white);
        _backdropTex.Apply();
    }

}
