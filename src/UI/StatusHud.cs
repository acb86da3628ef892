using System;
using System.Collections.Generic;
using PathwayToMiririx.Accessibility;
using PathwayToMiririx.Game;
using PathwayToMiririx.Scenes;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PathwayToMiririx.UI;

/// <summary>
/// The player-facing interface during play. A status block at the top-left shows energy, score,
/// gold, what is in hand, the supply total and any spirit tools. A hotbar along the bottom holds
/// every carried weapon, the wand and every supply. A column on the right holds the action keys
/// and the picture switch.
///
/// Energy is watched as well as drawn: crossing the low and very-low thresholds is spoken.
///
/// There is no mouse pointer by default. BackQuote turns it on, and while it is on a click on a
/// button presses what that button's key does. The height the bottom rows take is published as
/// BottomReserve, so the subtitles sit above them.
/// </summary>
public sealed class StatusHud : MonoBehaviour
{
    // Thresholds: warn on crossing them, re-arm once energy recovers comfortably above.
    private const int LOW = 30;
    private const int VERY_LOW = 15;
    /// <summary>
    /// Starts at full, so a player who enters play already at or below a threshold hears the
    /// warning on the first frame in play.
    /// </summary>
    private int _lastEnergy = 100;
    private bool _warnedLow, _warnedVeryLow;

    // Hotbar layout, in reference pixels before scaling.
    private const float BtnH = 58f;
    private const float BtnGap = 6f;
    private const float SepW = 22f;
    private const float BtnMax = 132f;
    private const float VMargin = 10f;

    private Texture2D _px;
    private readonly List<(Rect rect, Action press)> _hits = new();
    private float _textScale = 1f;

    private static readonly string[] WeaponOrder =
    {
        "Sword", "Long Sword", "Magical Sword", "Elders' Sword", "Axe", "Magical Axe",
        "Bow", "Better Bow", "Magical Bow", "Lance", "Shield", "Magical Spear",
    };

    private static readonly (string id, string name)[] SupplyOrder =
    {
        ("fruit", "Fruit"), ("water", "Water"), ("plant", "Plant"), ("fungus", "Fungus"),
    };

    private static readonly Color ButtonBack = new Color(0.05f, 0.05f, 0.08f, 0.32f);
    private static readonly Color ButtonLit = new Color(0.95f, 0.8f, 0.35f, 0.45f);
    private static readonly Color ButtonEdge = new Color(1f, 1f, 1f, 0.22f);
    private static readonly Color GoldEdge = new Color(0.98f, 0.8f, 0.3f, 0.95f);
    private static readonly Color Ink = new Color(0.97f, 0.94f, 0.86f, 0.95f);
    private static readonly Color Dim = new Color(0.97f, 0.94f, 0.86f, 0.45f);

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void Bootstrap()
    {
        var go = new GameObject("[StatusHud]") { hideFlags = HideFlags.HideAndDontSave };
        DontDestroyOnLoad(go);
        go.AddComponent<StatusHud>();
    }

    // Gameplay scenes only, and only while the player exists.
    private static bool InPlay()
    {
        string s = SceneManager.GetActiveScene().name;
        if (s != "Castle" && s != "NormalForest" && s != "Cave" && s != "EvilForest"
            && s != "MiririxCity" && s != "CastleSummit" && s != "BattleCastle" && s != "BattleVillage"
            && s != "BattleHarbour")
            return false;
        return GameObject.FindGameObjectWithTag("Player") != null;
    }

    private void Update()
    {
        if (!InPlay())
        {
            // Leaving play turns the pointer off and drops the hit areas, so a click can never
            // land on a button that is no longer drawn.
            if (Input.HudPointer) Input.HudPointer = false;
            _hits.Clear();
            return;
        }

        HandlePointer();

        int e = PlayerStats.Energy;
        // Warnings fire only on a drop, never on healing, and never at zero, which the e > 0
        // checks leave silent.
        if (e < _lastEnergy)
        {
            if (e > 0 && e <= VERY_LOW && !_warnedVeryLow)
            {
                // A very-low warning also marks low as spoken, so climbing back to 20 and falling
                // again does not then say "low".
                _warnedVeryLow = _warnedLow = true;
                Speech.SayUrgent("Your energy is very low.");
            }
            else if (e > 0 && e <= LOW && !_warnedLow)
            {
                _warnedLow = true;
                Speech.SayUrgent("Your energy is low.");
            }
        }
        // Each warning re-arms only 10 above its threshold: low above 40, very low above 25. A dip
        // to 28, a rise to 35 and another dip to 29 stay silent.
        if (e > LOW + 10) _warnedLow = false;
        if (e > VERY_LOW + 10) _warnedVeryLow = false;
        _lastEnergy = e;
    }

    // The pointer: BackQuote toggles it, and a click while it is on presses the button under it.
    // Both are held back while the screen's own controls want the mouse.
    private void HandlePointer()
    {
        if (Input.GetKeyDown(KeyCode.BackQuote) && !Input.PointerUiActive())
        {
            Input.HudPointer = !Input.HudPointer;
            Debug.Log("[HUD] pointer " + (Input.HudPointer ? "on" : "off"));
            string s = Input.HudPointer
                ? "Pointer on. The buttons take clicks."
                : "Pointer off. The mouse turns you.";
            Speech.SaySubtitled(s, s);
        }
        // _hits comes from the last OnGUI pass. Only the first button whose rect contains the
        // click is pressed.
        if (!Input.HudPointer || Input.PointerUiActive() || !Input.GetMouseButtonDown(0)) return;
        var click = PointerGui();   // GUI space: origin at the top-left
        foreach (var (rect, press) in _hits)
            if (rect.Contains(click)) { Debug.Log("[HUD] button clicked"); press(); return; }
    }

    private static Vector2 PointerGui()
    {
        var p = Input.mousePosition;
        // Flip y: the mouse position counts up from the bottom, while the hit rects count down
        // from the top.
        return new Vector2(p.x, Screen.height - p.y);
    }

    private bool Hovered(Rect r) =>
        Input.HudPointer && !Input.PointerUiActive() && r.Contains(PointerGui());

    /// <summary>
    /// Any id other than the first three reads as "medicinal fungus".
    /// </summary>
    private static string SupplyWord(string id) => id switch
    {
        "fruit" => "fruit",
        "water" => "water",
        "plant" => "medicinal plant",
        _ => "medicinal fungus",
    };

    /// <summary>Height the bottom rows take on screen, so captions can sit above them.</summary>
    public static float BottomReserve { get; private set; }

    private void OnGUI()
    {
        if (!InPlay())
        {
            BottomReserve = 0f;
            return;
        }
        // One white pixel, tinted through GUI.color, draws every backdrop, edge and bar.
        if (_px == null)
        {
            _px = new Texture2D(1, 1);
            _px.SetPixel(0, 0, Color.white);
            _px.Apply();
        }
        // Scale against a 1080-pixel height: 720 gives 0.667, clamped up to 0.75; 2160 gives 2.
        float s = Mathf.Clamp(Screen.height / 1080f, 0.75f, 2f);
        // The hotbar takes 58 + 10 = 68 reference pixels from the bottom; 80 leaves a 12-pixel gap
        // above it for the captions.
        BottomReserve = 80f * s;
        // OnGUI runs for more than one event per frame, and each pass rebuilds the hit list from
        // what it draws.
        _hits.Clear();
        DrawStatus(s);
        DrawHotbar(s);
        DrawActions(s);
        GUI.color = Color.white;
    }

    // The hotbar, bottom-centre: every weapon carried, the wand if carried, then every supply with
    // its count. Each button presses what its key does, through QuickKeys. Empty supplies are
    // dimmed.
    private void DrawHotbar(float s)
    {
        var buttons = new List<(string key, string name, string sub, bool active, bool lit, bool dim, Action press)>();

        WeaponInstance held = Weapons.Active();

        foreach (var label in WeaponOrder)
        {
            WeaponInstance best = null;
            int n = 0;
            foreach (var w in Weapons.Inventory)
            {
                if (w is null || w.Label != label) continue;
                n++;
                // Prefer an infinite one of the same kind; otherwise show the one with the most uses left.
                if (best is null || w.IsInfinite || (!best.IsInfinite && w.UsesLeft > best.UsesLeft))
                    best = w;
            }
            if (best is null) continue;

            string name = label == "Elders' Sword" ? "Elders' sword" : label;
            string more = n > 1 ? $"  x{n}" : "";
            // An infinite weapon shows only the count, or nothing when there is just one.
            string sub = best.IsInfinite ? more.Trim()
                : ((Weapons.IsBowLabel(label) ? $"{best.UsesLeft} arrows" : $"{best.UsesLeft} uses") + more);
            // With the wand in hand, no weapon button is marked active.
            bool active = !Supplies.WandInHand && held is not null && held.Label == label;
            buttons.Add((QuickKeys.KeyLabelFor(label, null), name, sub, active, QuickKeys.KeyHeldFor(label, null), false,
                         () => QuickKeys.Equip(label)));
        }

        if (Supplies.HasWand)
            buttons.Add(("", "Wand", "", Supplies.WandInHand, false, false, Supplies.TakeWandInHand));

        // Supplies start here; the separator goes before this index only when something precedes
        // it.
        int supplyStart = buttons.Count;
        foreach (var (id, name) in SupplyOrder)
        {
            int count = Supplies.Count(id);
            buttons.Add((QuickKeys.KeyLabelFor(null, id), name, $"{count}", false, QuickKeys.KeyHeldFor(null, id),
                         count <= 0, () => QuickKeys.UseSupply(id, SupplyWord(id))));
        }

        float h = BtnH * s, gap = BtnGap * s, sepW = SepW * s;
        // Buttons shrink to share the width left after margins, gaps and the separator. At
        // 1920x1080 with 17 buttons: (1920 - 20 - 96 - 22) / 17 = 104.8, under the 132 cap.
        float w0 = Mathf.Min(BtnMax * s,
            (Screen.width - 20f * s - (buttons.Count - 1) * gap - sepW) / Mathf.Max(1, buttons.Count));
        // The name text shrinks with the button: 104.8 / 132 gives 0.79, never below 0.72.
        // DrawButton reads this field, so it must be set before the buttons are drawn.
        _textScale = Mathf.Clamp(w0 / (BtnMax * s), 0.72f, 1f);
        float total = buttons.Count * w0 + (buttons.Count - 1) * gap + (supplyStart > 0 ? sepW : 0f);
        float x = (Screen.width - total) / 2f;
        float y = Screen.height - h - VMargin * s;
        for (int i = 0; i < buttons.Count; i++)
        {
            if (i == supplyStart && i > 0) x += sepW;
            var b = buttons[i];
            var rect = new Rect(x, y, w0, h);
            _hits.Add((rect, b.press));
            DrawButton(rect, s, b.key, b.name, b.sub, b.active, b.lit || Hovered(rect), b.dim);
            x += w0 + gap;
        }
    }

    // The action keys: key, key label, and what the button says.
    private static readonly (KeyCode key, string name, string caption)[] Actions =
    {
        (KeyCode.W, "W", "Weapons"), (KeyCode.C, "C", "Supplies"), (KeyCode.N, "N", "Net"),
        (KeyCode.B, "B", "Bottle"), (KeyCode.G, "G", "Gold"),
        (KeyCode.H, "H", "Where am I"), (KeyCode.M, "M", "Map"), (KeyCode.T, "T", "Tutorial"),
        (KeyCode.Tab, "Tab", "Score"), (KeyCode.P, "P", "Pause"),
    };

    private void DrawActions(float s)
    {
        // Restore full text size, since DrawHotbar left it shrunk and the column is drawn after
        // it.
        _textScale = 1f;
        DrawActionColumn(s);
    }

    // The column of action keys on the right edge, with the picture switch as the last button.
    // N and B are dimmed while there is no net or bottle to use.
    private void DrawActionColumn(float s)
    {
        float w = 150f * s, h = 46f * s, gap = 6f * s;
        // The extra row is the picture switch. With ten actions at scale 1: 11 * 46 + 10 * 6 = 566
        // pixels, centred vertically.
        float total = (Actions.Length + 1) * h + Actions.Length * gap;
        float x = Screen.width - w - 14f * s;
        float y = (Screen.height - total) / 2f;
        foreach (var (key, name, caption) in Actions)
        {
            bool empty = (key == KeyCode.N && !Net.Has) || (key == KeyCode.B && !BigBottle.Has);
            var rect = new Rect(x, y, w, h);
            // A click goes through Input.PressKey, so it acts as the key would. Holding the key
            // lights its button too.
            _hits.Add((rect, () => Input.PressKey(key)));
            DrawButton(rect, s, name, caption,
                       "", false, Input.GetKey(key) || Hovered(rect), empty);
            y += h + gap;
        }
        var sw = new Rect(x, y, w, h);
        _hits.Add((sw, PictureSwitch.Toggle));
        // The switch is labelled with the picture it will change to, not the current one.
        DrawButton(sw, s, "Alt+L", PictureSwitch.Name(PictureSwitch.Next), "",
                   false, Hovered(sw), false);
    }

    private void DrawButton(Rect r, float s, string key, string name, string sub, bool active,
                            bool lit, bool empty)
    {
        // Backdrop, then the edges: gold when active, faint otherwise.
        GUI.color = lit ? ButtonLit : ButtonBack;
        GUI.DrawTexture(r, _px);
        // Active buttons get a 3-pixel border and others 1, both scaled.
        float e = (active ? 3f : 1f) * s;
        GUI.color = active ? GoldEdge : ButtonEdge;
        GUI.DrawTexture(new Rect(r.x, r.y, r.width, e), _px);
        GUI.DrawTexture(new Rect(r.x, r.y + r.height - e, r.width, e), _px);
        GUI.DrawTexture(new Rect(r.x, r.y, e, r.height), _px);
        GUI.DrawTexture(new Rect(r.x + r.width - e, r.y, e, r.height), _px);
        GUI.color = Color.white;

        Color textColor = empty ? Dim : Ink;
        var small = new GUIStyle(GUI.skin.label)
        {
            fontSize = Mathf.RoundToInt(13f * s),
            normal = { textColor = active ? GoldEdge : Dim },
        };
        var main = new GUIStyle(GUI.skin.label)
        {
            fontSize = Mathf.RoundToInt(17f * s * _textScale),
            alignment = TextAnchor.MiddleCenter,
            fontStyle = active ? FontStyle.Bold : FontStyle.Normal,
            normal = { textColor = textColor },
        };
        var under = new GUIStyle(GUI.skin.label)
        {
            fontSize = Mathf.RoundToInt(13f * s),
            alignment = TextAnchor.LowerCenter,
            normal = { textColor = textColor },
        };
        if (!string.IsNullOrEmpty(key))
            GUI.Label(new Rect(r.x + 6f * s, r.y + 3f * s, r.width, 18f * s), key, small);
        bool hasSub = !string.IsNullOrEmpty(sub);
        // With a sub line, the name sits in a strip near the top and the sub is anchored to the
        // bottom; without one, the name is centred below the key label.
        if (hasSub)
            GUI.Label(new Rect(r.x, r.y + 16f * s, r.width, 22f * s), name, main);
        else
            GUI.Label(new Rect(r.x, r.y + 8f * s, r.width, r.height - 8f * s), name, main);
        if (hasSub)
            GUI.Label(new Rect(r.x, r.y, r.width, r.height - 4f * s), sub, under);
    }

    // Top-left block: the energy bar, score and gold, what is in hand as player-shaped words
    // ("Long Sword - 9 uses"), the supply total, and last the spirit tools.
    private void DrawStatus(float s0)
    {
        // Larger status text, so the block is drawn bigger with it.
        float s = s0 * 1.3f;
        int energy = PlayerStats.Energy;
        var held = Weapons.Active();
        // Spelled as on the hotbar button.
        string heldWord = held is null ? "Bare hands"
            : held.Label == "Elders' Sword" ? "Elders' sword" : held.Label;
        // The wand overrides whatever weapon is active.
        if (Supplies.WandInHand)
            heldWord = "Wand";
        else if (held is not null && !held.IsInfinite)
            heldWord += Weapons.IsBowLabel(held.Label)
                ? $" - {held.UsesLeft} arrows" : $" - {held.UsesLeft} uses";

        // Offsets use the unscaled s0 so the block stays at the same corner; sizes and fonts use
        // the enlarged s.
        float pad = 20f * s0, x = pad, y = 18f * s0, h = 30f * s, w = 340f * s;
        int fs = Mathf.RoundToInt(20f * s);
        string tool = SpiritTools.Total > 0 ? SpiritTools.Describe() : "";
        // Measured with the same font size, width and wrapping as the label drawn last, so the
        // backing panel grows to fit wrapped tool text.
        float toolH = SpiritTools.Total > 0
            ? new GUIStyle(GUI.skin.label) { fontSize = fs, wordWrap = true }.CalcHeight(new GUIContent(tool), w) : 0f;
        // A dim backing panel keeps the lines readable over any scene, with the energy bar first.
        GUI.color = new Color(0f, 0f, 0f, 0.3f);
        // Four fixed rows plus the tool text, with padding on every side.
        GUI.DrawTexture(new Rect(x - 10f * s0, y - 8f * s0, w + 20f * s0, h * 4f + toolH + 16f * s0), _px);
        // 100 energy fills the bar; the clamp keeps the fill inside its track for values outside 0
        // to 100.
        float frac = Mathf.Clamp01(energy / 100f);
        GUI.color = new Color(0.15f, 0.15f, 0.15f, 0.6f);
        GUI.DrawTexture(new Rect(x + 120f * s, y + 6f * s, w - 120f * s, h - 12f * s), _px);
        // The bar colour uses the same thresholds as the spoken warnings.
        GUI.color = energy <= VERY_LOW ? new Color(0.85f, 0.2f, 0.15f, 0.9f)
                  : energy <= LOW      ? new Color(0.95f, 0.65f, 0.15f, 0.9f)
                  : new Color(0.35f, 0.75f, 0.3f, 0.9f);
        GUI.DrawTexture(new Rect(x + 120f * s, y + 6f * s, (w - 120f * s) * frac, h - 12f * s), _px);
        GUI.color = Color.white;
        var label = new GUIStyle(GUI.skin.label) { fontSize = fs, normal = { textColor = Ink } };
        GUI.Label(new Rect(x, y, 120f * s, h), $"Energy {energy}", label);
        GUI.Label(new Rect(x, y + h, w, h),
            $"Score {Protagonist.Score}     Gold {PlayerStats.Gold}" +
            $"{(PlayerStats.GoldBags <= 0 ? "" : $" ({PlayerStats.GoldBags} {(PlayerStats.GoldBags == 1 ? "bag" : "bags")})")}", label);
        GUI.Label(new Rect(x, y + h * 2f, w, h), $"In hand: {heldWord}", label);
        GUI.Label(new Rect(x, y + h * 3f, w, h), $"Supplies {Supplies.TotalCount}", label);
        // Spirit tools, last.
        if (SpiritTools.Total > 0)
            GUI.Label(new Rect(x, y + h * 4f, w, toolH), SpiritTools.Describe(),
                      new GUIStyle(label) { wordWrap = true });
    }
}
