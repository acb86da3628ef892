/*
 * Opens a slowed, timed menu for eating, drinking, healing, taking the wand in hand or hearing the
 * spirit tools described. Open lazily builds one persistent menu and timer, fills rows from the
 * current Supplies and SpiritTools counts, drops the time scale and arms a countdown with the
 * weapon picker's budget. Every exit (a choice, a cancel or the budget running out) goes through
 * CloseAndResume, which disarms the timer, closes the menu and restores the saved time scale. The
 * static fields are that shared open state.
 */
using System.Collections.Generic;
using PathwayToMiririx.Accessibility;
using PathwayToMiririx.Game;
using UnityEngine;

namespace PathwayToMiririx.UI
{
    /// <summary>The Supplies menu: what to eat, drink or heal with, the wand and the spirit tools.</summary>
    public static class SuppliesMenu
    {
        // Slowed like the weapon picker: deciding to drink should not take a turn.
        private const float PICKER_TIMESCALE = 0.15f;

        /// <summary>
        /// Created once by EnsureMenu and kept for the rest of the run.
        /// </summary>
        private static AccessibleMenu _menu;
        private static WeaponPickerTimer _timer;
        private static bool _open;
        /// <summary>
        /// -1 matches no frame, so IsOpen stays false until the first close.
        /// </summary>
        private static int _closedFrame = -1;

        /// <summary>Also true for the rest of the frame the menu closed in, so its Escape does not
        /// open the save menu too.</summary>
        public static bool IsOpen => _open || Time.frameCount == _closedFrame;

        /// <summary>
        /// The time scale from before Open, restored on close.
        /// </summary>
        private static float _savedTimeScale = 1f;

        /// <summary>
        /// The row order here fixes the first four menu indices, which FirstAvailableRow returns
        /// directly.
        /// </summary>
        private static readonly (string Id, string Label, KeyCode Hotkey)[] Rows =
        {
            ("fruit",  "Fruit",             KeyCode.F),
            ("water",  "Water",             KeyCode.W),
            ("plant",  "Medicinal plant",   KeyCode.P),
            ("fungus", "Medicinal fungus",  KeyCode.U),
        };

        public static void Open()
        {
            // WeaponPicker.IsOpen also counts the frame it closed in, so its closing key cannot
            // open this menu on the same frame.
            if (_open || WeaponPicker.IsOpen) return;
            EnsureMenu();

            bool hasAnything = Supplies.TotalCount > 0 || Supplies.HasWand || SpiritTools.Total > 0;
            _menu.Configure("Supplies",
                hasAnything ? "Choose what to take." : "You carry nothing to eat, drink or heal with.",
                BuildItems(),
                titleSize: 44,
                itemSize: 26,
                null,
                true);

            // Saved before being overwritten, so closing returns the game to the speed it had.
            _savedTimeScale = Time.timeScale;
            Time.timeScale = PICKER_TIMESCALE;
            _open = true;

            // Shares the weapon picker's deliberation pacing.
            _timer.Arm(WeaponPicker.ComputeBudgetSeconds(), OnBudgetExpired);
            _menu.Open(FirstAvailableRow());
        }

        /// <summary>
        /// Subscribes the handlers only on first creation, so reopening never doubles Chosen or
        /// Cancelled calls.
        /// </summary>
        private static void EnsureMenu()
        {
            if (_menu != null) return;
            GameObject go = new GameObject("[SuppliesMenu]") { hideFlags = HideFlags.HideAndDontSave };
            Object.DontDestroyOnLoad(go);
            _menu = go.AddComponent<AccessibleMenu>();
            _menu.Chosen += OnChosen;
            _menu.Cancelled += OnCancelled;
            _timer = go.AddComponent<WeaponPickerTimer>();
        }

        /// <summary>
        /// Rows come out in this order: the four supplies, then "All together" at index 4, then the
        /// wand and spirit tools only when held. Supply rows with none carried are still listed but
        /// disabled.
        /// </summary>
        private static List<AccessibleMenu.Item> BuildItems()
        {
            var items = new List<AccessibleMenu.Item>();
            foreach (var (id, label, hotkey) in Rows)
            {
                int n = Supplies.Count(id);
                items.Add(AccessibleMenu.Item.Make(id, label, hotkey, n > 0,
                    n > 0 ? $"{n} carried" : "none"));
            }
            items.Add(AccessibleMenu.Item.Make("all", "All together", KeyCode.A,
                Supplies.TotalCount > 0, "one of each"));
            // The wand row is disabled while the wand is already in hand.
            if (Supplies.HasWand)
                items.Add(AccessibleMenu.Item.Make("wand", "Wand", KeyCode.N,
                    !Supplies.WandInHand, Supplies.WandInHand ? "in your hand" : "take it in hand"));
            if (SpiritTools.Total > 0)
                items.Add(AccessibleMenu.Item.Make("spirittools", "Spirit tools", KeyCode.S, true,
                    $"{SpiritTools.Total} carried"));
            return items;
        }

        /// <summary>Land the cursor on the first row that carries anything, so Enter does the useful thing.</summary>
        private static int FirstAvailableRow()
        {
            // For example, with no fruit but two water, this returns 1.
            for (int i = 0; i < Rows.Length; i++)
                if (Supplies.Count(Rows[i].Id) > 0) return i;
            if (Supplies.TotalCount == 0 && Supplies.HasWand) return Rows.Length + 1;
            if (Supplies.TotalCount == 0 && SpiritTools.Total > 0)
                return Rows.Length + (Supplies.HasWand ? 2 : 1);
            // With no supply row available, the cursor falls back to index 4, "All together".
            return Rows.Length;
        }

        private static void OnChosen(string id)
        {
            if (id == "all")
            {
                Supplies.ConsumeAll();
                CloseAndResume();
                return;
            }
            if (id == "wand")
            {
                Supplies.TakeWandInHand();
                CloseAndResume();
                return;
            }
            if (id == "spirittools")
            {
                Speech.SayMenu(SpiritTools.Describe());
                CloseAndResume();
                return;
            }
            Supplies.Consume(id);
            CloseAndResume();
        }

        private static void OnCancelled()
        {
            Speech.SayMenu("Supplies closed.");
            CloseAndResume();
        }

        /// <summary>The patience ran out: close the menu.</summary>
        private static void OnBudgetExpired()
        {
            // The timer can fire after another path already closed the menu; this keeps
            // CloseAndResume from running twice.
            if (!_open) return;
            Speech.SayMenu("Too slow.");
            CloseAndResume();
        }

        private static void CloseAndResume()
        {
            if (_timer != null) _timer.Disarm();
            if (_menu != null) _menu.Close();
            // A saved scale of zero or less, as when opened while time was stopped, resumes at
            // normal speed instead.
            Time.timeScale = _savedTimeScale <= 0f ? 1f : _savedTimeScale;
            _open = false;
            // Feeds IsOpen so the key that closed the menu is not handled again this frame.
            _closedFrame = Time.frameCount;
        }
    }
}
