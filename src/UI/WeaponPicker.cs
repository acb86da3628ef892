using System.Collections.Generic;
using PathwayToMiririx.Accessibility;
using PathwayToMiririx.Game;
using UnityEngine;

namespace PathwayToMiririx.UI
{
    /// <summary>
    /// The weapon picker: a keyed menu listing bare hands and every weapon or tool carried,
    /// each with its damage and uses left.
    /// </summary>
    public static class WeaponPicker
    {
        // Opening this is getting ready - not taking a turn.
        private const float BUDGET_START_SECONDS = 10f;
        /// <summary>
        /// The budget never drops below this, however high the score.
        /// </summary>
        private const float BUDGET_FLOOR_SECONDS = 8f;

        /// <summary>Any input while the picker is open pushes a running deadline out to at least this.</summary>
        public const float KEY_GRACE_SECONDS = 6f;

        /// <summary>Seconds of shrink per game point.</summary>
        private const float BUDGET_SHRINK_PER_POINT = 2.5e-05f;

        /// <summary>Each carried weapon is worth this many game points of shrink, so more weapons leave less time.</summary>
        private const float WEAPON_COUNT_WEIGHT = 250f;

        // The game runs slowed while the picker is open.
        private const float PICKER_TIMESCALE = 0.15f;

        private static AccessibleMenu _menu;
        private static WeaponPickerTimer _timer;
        private static bool _open;
        private static int _closedFrame = -1;

        /// <summary>Also true for the rest of the frame the menu closed in, so its Escape does not
        /// open the save menu too.</summary>
        public static bool IsOpen => _open || Time.frameCount == _closedFrame;
        private static float _savedTimeScale = 1f;

        /// <summary>The hammer and the nails are one weapon of two things: one row picks both up.</summary>
        public const string HammerAndNails = "HammerNails";

        /// <summary>Open the picker.</summary>
        public static void Open()
        {
            if (_open) return;
            EnsureMenu();

            var items = BuildItems();
            // Log the rows.
            Debug.Log("[PICKER] " + string.Join(" | ", items.ConvertAll(i => i.Label)));
            float budget = ComputeBudgetSeconds();
            string prompt = Weapons.Inventory.Count == 0 ? "Bare hands only." : "Choose your weapon.";

            // Configure must come before CurrentEquippedRowIndex, which looks up rows in
            // _menu.Items.
            _menu.Configure("Weapons", prompt, items, titleSize: 44, itemSize: 26, null, true);

            _savedTimeScale = Time.timeScale;
            Time.timeScale = PICKER_TIMESCALE;
            _open = true;
            _timer.Arm(budget, OnBudgetExpired);
            // Opens on the row of what is in hand; the timer keeps running on real time while the
            // game is slowed.
            _menu.Open(CurrentEquippedRowIndex());
        }

        /// <summary>The patience you have, in seconds: shorter with more points and more weapons.</summary>
        public static float ComputeBudgetSeconds()
        {
            // Weapons count as points: score 40000 with 4 weapons gives (40000 + 1000) * 0.000025
            // = 1.025 s of shrink, so 8.975 s.
            float shrink = (Protagonist.Score + Weapons.Inventory.Count * WEAPON_COUNT_WEIGHT) * BUDGET_SHRINK_PER_POINT;
            // The floor is reached at 80000 combined points (2 s of shrink). The upper bound also
            // stops a negative score from giving more than 10 s.
            return Mathf.Clamp(BUDGET_START_SECONDS - shrink, BUDGET_FLOOR_SECONDS, BUDGET_START_SECONDS);
        }

        private static void EnsureMenu()
        {
            // Built only once, so the handlers are never subscribed twice; the object survives
            // scene loads.
            if (_menu != null) return;
            GameObject go = new GameObject("[WeaponPicker]") { hideFlags = HideFlags.HideAndDontSave };
            Object.DontDestroyOnLoad(go);
            _menu = go.AddComponent<AccessibleMenu>();
            _menu.Chosen += OnChosen;
            _menu.Cancelled += OnCancelled;
            _timer = go.AddComponent<WeaponPickerTimer>();
        }

        /// <summary>Where you stand: the cave and the evil forest are spirit places;
        /// everywhere else the weapons are listed.</summary>
        private static bool SpiritPlace()
        {
            // Matches exact scene names, so renaming one of these scenes moves it out of the
            // spirit places.
            string s = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;
            return s == "Cave" || s == "EvilForest" || s == "EvilForestPath";
        }

        /// <summary>The weapons you hold.</summary>
        private static void AddWeapons(List<AccessibleMenu.Item> items, HashSet<KeyCode> used)
        {
            for (int i = 0; i < Weapons.Inventory.Count; i++)
            {
                WeaponInstance w = Weapons.Inventory[i];
                // A weapon whose letters are all taken still gets a row, but with no hotkey.
                KeyCode hotkey = FindFreeLetter(w.Label, used);
                if (hotkey != KeyCode.None) used.Add(hotkey);
                string status = w.IsInfinite ? $"{w.Damage} damage · unlimited" : $"{w.Damage} damage · {w.UsesLeft} left";
                // The id holds the inventory index at build time; OnChosen checks it again against
                // the current inventory.
                items.Add(AccessibleMenu.Item.Make("idx_" + i, w.Label, hotkey, true, status));
            }
        }

        private static void AddItem(List<AccessibleMenu.Item> items, HashSet<KeyCode> used, string id, string label, string status)
        {
            KeyCode hotkey = FindFreeLetter(label, used);
            if (hotkey != KeyCode.None) used.Add(hotkey);
            items.Add(AccessibleMenu.Item.Make(id, label, hotkey, true, status));
        }

        private static bool PairedTool(string id)
        {
            return id == "Hammer" || id == "Nails" || id == "Bottle";
        }

        /// <summary>The spirit world's things: the wand and the tools you carry.</summary>
        private static void AddSpiritThings(List<AccessibleMenu.Item> items, HashSet<KeyCode> used)
        {
            if (Supplies.HasWand) AddItem(items, used, "wand", "Wand", "");

            // The hammer is no weapon by itself: hammer and nails are one set.
            int nCount = SpiritTools.Count("Nails");
            // A set needs one hammer and one nails each: 3 hammers and 2 nails give 2 sets.
            int hamPairs = System.Math.Min(SpiritTools.Count("Hammer"), nCount);
            if (hamPairs > 0)
                AddItem(items, used, "tool_" + HammerAndNails, "Hammer and nails", hamPairs == 1 ? "1 set" : $"{hamPairs} sets");

            // The bottle and its cork are one too.
            int bottleCount = SpiritTools.Count("Bottle");
            if (bottleCount > 0)
                AddItem(items, used, "tool_Bottle", "Bottles and corks", $"{bottleCount} carried");

            var others = new[]
            {
                ("Thorns",   "Thorns"),
                ("Glass",    "Broken glass"),
                ("Bamboo",   "Bamboo tube"),
                ("Offering", "Offering tray"),
            };
            foreach (var (id, label) in others)
            {
                int c = SpiritTools.Count(id);
                if (c > 0) AddItem(items, used, "tool_" + id, label, $"{c} carried");
            }
        }

        /// <summary>The remaining tools, listed by name. Hammer and nails held together make one set
        /// and are listed with the spirit things instead.</summary>
        private static void AddUndecidedTools(List<AccessibleMenu.Item> items, HashSet<KeyCode> used)
        {
            // Hammer and nails are left out here only when both are held, the same case in which
            // AddSpiritThings lists them as a set.
            int nCount = SpiritTools.Count("Nails"), hCount = SpiritTools.Count("Hammer");
            bool pairTogether = nCount > 0 && hCount > 0;
            foreach (var kind in SpiritTools.Kinds)
            {
                int n = SpiritTools.Count(kind.Item1);
                if (n <= 0) continue;
                // These kinds are already listed by AddSpiritThings.
                if (kind.Item1 == "Bottle" || kind.Item1 == "Thorns" || kind.Item1 == "Glass" || kind.Item1 == "Bamboo" || kind.Item1 == "Offering") continue;
                if (pairTogether && (kind.Item1 == "Hammer" || kind.Item1 == "Nails")) continue;
                // The label is Item5 with its first letter capitalised, so Item5 must be
                // non-empty.
                AddItem(items, used, "tool_" + kind.Item1, char.ToUpperInvariant(kind.Item5[0]) + kind.Item5.Substring(1), $"{n} carried");
            }
        }

        /// <summary>Do you carry spirit-world things (the wand, or tools)?</summary>
        private static bool HasSpiritThings()
        {
            // Builds a throwaway list to ask whether any row would appear, so the test always
            // matches what AddSpiritThings lists.
            var probe = new List<AccessibleMenu.Item>();
            AddSpiritThings(probe, new HashSet<KeyCode>());
            return probe.Count > 0;
        }

        private static bool HasUndecidedTools()
        {
            var probe = new List<AccessibleMenu.Item>();
            AddUndecidedTools(probe, new HashSet<KeyCode>());
            return probe.Count > 0;
        }

        private static List<AccessibleMenu.Item> BuildItems()
        {
            var items = new List<AccessibleMenu.Item>();
            // B and O are reserved before any label is scanned, so no weapon can take the Bare
            // hands or Other weapons keys.
            var used = new HashSet<KeyCode> { KeyCode.B, KeyCode.O }; // B bare, O for Other weapons.

            // Bare hands is always row 0, the row CurrentEquippedRowIndex falls back to.
            items.Add(AccessibleMenu.Item.Make("bare", "Bare hands", KeyCode.B, true, "1 damage"));

            // Where you stand decides what the list holds: the spirit things in the spirit places,
            // the weapons everywhere else.
            bool spirit = SpiritPlace();
            if (spirit) AddSpiritThings(items, used);
            else AddWeapons(items, used);

            // The big bottle appears whichever list you are standing in.
            if (Game.BigBottle.Has) AddItem(items, used, "tool_BigBottle", "Big bottle", "for the toyols and the hantu raya");

            // One row reaches what this place does not list.
            bool spiritThere = spirit ? Weapons.Inventory.Count > 0 : HasSpiritThings();
            // The Other weapons row appears only when the other list would not be empty.
            if (spiritThere || HasUndecidedTools())
                items.Add(AccessibleMenu.Item.Make("other", "Other weapons", KeyCode.O, true, ""));

            return items;
        }

        /// <summary>The other list: the place's own things are in the main list already, so this one is
        /// the remainder - the other place's things, then the undecided ones.</summary>
        private static List<AccessibleMenu.Item> BuildOtherItems()
        {
            var items = new List<AccessibleMenu.Item>();
            var used = new HashSet<KeyCode>();
            // A fresh hotkey set: this list replaces the main rows, so B and O are free again.
            if (SpiritPlace()) AddWeapons(items, used);
            else AddSpiritThings(items, used);
            AddUndecidedTools(items, used);
            return items;
        }

        /// <summary>The first ASCII letter of the label not already taken - hotkeys must never collide.</summary>
        private static KeyCode FindFreeLetter(string label, HashSet<KeyCode> used)
        {
            // Invariant upper-casing keeps letter matching independent of the current culture.
            string up = label.ToUpperInvariant();
            for (int i = 0; i < up.Length; i++)
            {
                char c = up[i];
                // Digits, spaces and accented letters are skipped; only A to Z map to a KeyCode.
                if (c < 'A' || c > 'Z') continue;
                // KeyCode's letter members are named by the upper-case letter, so parsing the
                // single character finds the key.
                var k = (KeyCode)System.Enum.Parse(typeof(KeyCode), c.ToString());
                if (!used.Contains(k)) return k;
            }
            // Every letter taken: the row gets no hotkey.
            return KeyCode.None;
        }

        private static int CurrentEquippedRowIndex()
        {
            // The tool in hand wins, then the wand, then the equipped weapon.
            string id = Supplies.ToolInHand != null ? "tool_" + Supplies.ToolInHand
                : Supplies.WandInHand ? "wand"
                : Weapons.ActiveIdx >= 0 ? "idx_" + Weapons.ActiveIdx
                : "bare";
            var items = _menu != null ? _menu.Items : null;
            if (items != null)
                for (int i = 0; i < items.Count; i++)
                    if (items[i].Id == id) return i;
            // The thing in hand is not in this list (for example a weapon while in a spirit
            // place), so the cursor starts on Bare hands.
            return 0;
        }

        private static void OnChosen(string id)
        {
            if (id == "other")
            {
                // Same menu, the remainder of the other list; the budget is already running.
                var others = BuildOtherItems();
                Debug.Log("[PICKER] other: " + string.Join(" | ", others.ConvertAll(i => i.Label)));
                // The menu stays open and _open stays true; a choice from this list comes back
                // through OnChosen.
                _menu.Configure("Other weapons", "", others);
                _menu.Open(0);
                return;
            }
            if (id == "wand")
            {
                Supplies.PutToolAway();
                Supplies.TakeWandInHand();
                CloseAndResume();
                return;
            }
            // Say the tool's name when it goes into your hand.
            if (id.StartsWith("tool_"))
            {
                string tool = id.Substring("tool_".Length);
                // Taking a tool clears the equipped weapon, so only one is in hand.
                Weapons.ActiveIdx = -1;
                Supplies.TakeToolInHand(tool);
                if (tool == HammerAndNails) Speech.SayMenu("Hammer and nails in hand.");
                else if (tool == "Bottle") Speech.SayMenu("A bottle and its cork in hand.");
                else if (tool == "BigBottle") Speech.SayMenu("The big bottle in hand.");
                else foreach (var kind in SpiritTools.Kinds)
                        if (kind.Item1 == tool)
                        {
                            // A tool with no matching kind is taken in hand without speech.
                            Speech.SayMenu(char.ToUpperInvariant(kind.Item4[0]) + kind.Item4.Substring(1) + " in hand.");
                        }
                CloseAndResume();
                return;
            }
            // Any choice other than the wand or a tool puts a held tool away first.
            Supplies.PutToolAway();
            if (id == "bare")
            {
                Weapons.ActiveIdx = -1;
                Supplies.PutWandAway();
                Speech.SayMenu("Bare hands.");
            }
            else if (id.StartsWith("idx_"))
            {
                int idx;
                // The inventory may have changed since the rows were built; an index outside it
                // equips nothing.
                if (int.TryParse(id.Substring("idx_".Length), out idx) && idx >= 0 && idx < Weapons.Inventory.Count)
                {
                    Weapons.ActiveIdx = idx;
                    Supplies.PutWandAway();
                    WeaponInstance w = Weapons.Inventory[idx];
                    Speech.SayMenu(w.IsInfinite
                        ? $"{w.Label} equipped."
                        : $"{w.Label} equipped. {w.UsesLeft} uses left.");
                }
            }
            CloseAndResume();
        }

        private static void OnCancelled()
        {
            Speech.SayMenu("Weapon unchanged.");
            CloseAndResume();
        }

        /// <summary>The patience ran out: the open menu closes and the weapon stays.</summary>
        private static void OnBudgetExpired()
        {
            if (!_open) return;
            Speech.SayMenu("Too slow. Your weapon stays.");
            CloseAndResume();
        }

        private static void CloseAndResume()
        {
            if (_timer != null) _timer.Disarm();
            if (_menu != null) _menu.Close();
            Time.timeScale = _savedTimeScale <= 0f ? 1f : _savedTimeScale;
            _open = false;
            _closedFrame = Time.frameCount;
        }
    }

    /// <summary>
    /// Runs the shared patience while a picker is open. It counts real time and holds still
    /// while the game is paused.
    /// </summary>
    internal sealed class WeaponPickerTimer : MonoBehaviour
    {
        private float _remainingSeconds;
        private float _lastRealtime;
        private System.Action _onExpired;
        private bool _armed;

        public void Arm(float budgetSeconds, System.Action onExpired)
        {
            _remainingSeconds = budgetSeconds;
            _lastRealtime = Time.realtimeSinceStartup;
            _onExpired = onExpired;
            _armed = true;
        }

        public void Disarm()
        {
            _armed = false;
            _onExpired = null;
        }

        private void Update()
        {
            if (!_armed) return;
            float now = Time.realtimeSinceStartup;
            // Time is read every frame, even while paused, so the paused stretch is never
            // subtracted after the pause ends.
            float delta = now - _lastRealtime;
            _lastRealtime = now;
            if (PathwayToMiririx.Game.GamePause.IsPaused) return;

            // Any keypress in the open picker is input, not patience: push the deadline.
            if (Input.anyKeyDown) _remainingSeconds = Mathf.Max(_remainingSeconds, WeaponPicker.KEY_GRACE_SECONDS);

            // Real time is used because Time.timeScale is slowed while a picker is open.
            _remainingSeconds -= delta;
            if (_remainingSeconds > 0f) return;

            // The callback is taken and cleared before it is called, so it can call Disarm or Arm
            // again without being undone here.
            System.Action cb = _onExpired;
            _armed = false;
            _onExpired = null;
            cb?.Invoke();
        }
    }
}
