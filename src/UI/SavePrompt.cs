/*
 * Runs the save-and-quit menu and writes JSON save slots. Open pauses time only if nothing else
 * has, and records that ownership in _pausedByUs. It then fills a lazily created AccessibleMenu
 * with slot items, each described by reading that slot's file. Choosing or cancelling comes back
 * through OnChosen or OnCancelled, and every path ends in CloseMenu. CloseMenu restores the time
 * scale only when this class paused it and marks the closing frame for IsOpen. Saving serialises
 * the snapshot built by Capture into the persistent data folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PathwayToMiririx.Accessibility;
using PathwayToMiririx.Game;
using PathwayToMiririx.Scenes;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PathwayToMiririx.UI
{
    /// <summary>
    /// The SAVE AND QUIT menu: three save slots, a quit to the start menu and a return
    /// to play, built on the same accessible menu as everything else.
    /// </summary>
    public static class SavePrompt
    {
        private const int SLOT_COUNT = 3;
        private static AccessibleMenu _menu;
        /// <summary>Also true for the rest of the frame the menu closed in, so the Escape that
        /// closed it cannot open it again in the player's Update.</summary>
        public static bool IsOpen => _open || UnityEngine.Time.frameCount == _closedFrame;
        /// <summary>
        /// _pausedByUs is true only when Open set the time scale to zero, so a pause owned by
        /// GamePause is never undone here.
        /// </summary>
        private static bool _open, _pausedByUs;
        /// <summary>
        /// frameCount is never -1, so IsOpen stays false until the first close.
        /// </summary>
        private static int _closedFrame = -1;

        public static void Open()
        {
            // A second Open while the menu is up is ignored, so the saved time scale is not
            // overwritten with zero.
            if (_open) return;
            EnsureMenu();
            if (!GamePause.IsPaused)
            {
                // The current scale is remembered so CloseMenu can put it back.
                _savedTimeScale = UnityEngine.Time.timeScale;
                UnityEngine.Time.timeScale = 0f;
                _pausedByUs = true;
            }
            else _pausedByUs = false;
            // The lead tells the player whether Return will resume play or leave the existing
            // pause in place.
            string lead = _pausedByUs
                ? "Choose a slot to save. Quit ends the session. Return resumes play."
                : "Choose a slot to save. Quit ends the session. Return keeps you paused.";
            _menu.Configure("Save and Quit", lead, BuildItems(), 40, 24, null, true);
            _open = true;
            _menu.Open(0);
        }

        private static void EnsureMenu()
        {
            if (_menu != null) return;
            var go = new GameObject("[SavePrompt]") { hideFlags = HideFlags.HideAndDontSave };
            UnityEngine.Object.DontDestroyOnLoad(go);
            _menu = go.AddComponent<AccessibleMenu>();
            // Handlers are attached once, because later calls return before this point.
            _menu.Chosen += OnChosen;
            _menu.Cancelled += OnCancelled;
        }

        private static List<AccessibleMenu.Item> BuildItems()
        {
            var items = new List<AccessibleMenu.Item>();
            // The key table has exactly SLOT_COUNT entries. Raising SLOT_COUNT without extending
            // it would index past its end.
            KeyCode[] nums = { KeyCode.Alpha1, KeyCode.Alpha2, KeyCode.Alpha3 };
            for (int i = 0; i < SLOT_COUNT; i++)
            {
                // Slots are numbered from 1. The id "save_2" is parsed back to slot 2 in OnChosen.
                int slot = i + 1;
                var it = AccessibleMenu.Item.Make($"save_{slot}", $"Save to Slot {slot}",
                    nums[i], enabled: true, status: DescribeSlot(slot));
                // The spoken parts are read from the slot file separately from the status caption.
                it.Parts = SlotParts($"Save to Slot {slot}.", slot);
                items.Add(it);
            }
            items.Add(AccessibleMenu.Item.Make("quit", "Quit to Start Menu",
                KeyCode.Q, enabled: true, status: "session ends"));
            items.Add(AccessibleMenu.Item.Make("return", "Return to Game",
                KeyCode.R, enabled: true, status: "stays paused"));
            return items;
        }

        // ----- slots -----
        private static string DescribeSlot(int slot)
        {
            string path = SlotPath(slot);
            // A missing file and JSON that parses to null both read as "empty". Any exception from
            // reading or parsing reads as "corrupt".
            if (!File.Exists(path)) return "empty";
            try
            {
                var data = JsonUtility.FromJson<SaveData>(File.ReadAllText(path));
                return data == null ? "empty" : Describe(data);
            }
            catch { return "corrupt"; }
        }

        /// <summary>One slot as a caption: the score and the place, ready to see.</summary>
        public static string Describe(SaveData s) => $"score {s.score}, in {PlaceName(s.scene)}";

        /// <summary>One slot as speech: the same facts with the score spelled out in
        /// words instead of written digits.</summary>
        public static string[] SlotParts(string lead, int slot)
        {
            var parts = new List<string> { lead };
            string path = SlotPath(slot);
            SaveData data = null;
            try { if (File.Exists(path)) data = JsonUtility.FromJson<SaveData>(File.ReadAllText(path)); }
            catch { parts.Add("Corrupt."); return parts.ToArray(); }
            // Null data means the file was absent or parsed to nothing. The second check tells
            // these apart as Empty or Corrupt.
            if (data == null) { parts.Add(File.Exists(path) ? "Corrupt." : "Empty."); return parts.ToArray(); }
            parts.Add("Score.");
            // The score is spoken as the word pieces returned by NumberSpeech.
            parts.AddRange(NumberSpeech.Words(data.score));
            parts.Add("In " + PlaceName(data.scene) + ".");
            return parts.ToArray();
        }

        /// <summary>The scene, as a player would say it.</summary>
        public static string PlaceName(string scene)
        {
            // The scene name is first passed through EldersChamberController.Reachable. Unmatched
            // results fall back to the scene name exactly as given.
            switch (EldersChamberController.Reachable(scene))
            {
                case "Castle":       return "the castle";
                case "EldersChamber":return "the Elders' Chamber";
                case "NormalForest": return "the forest";
                case "Cave":         return "the cave";
                case "EvilForest":   return "the Evil Forest";
                case "EvilForestPath": return "the path out of the Evil Forest";
                case "MiririxCity":    return "Miririx City";
                case "BattleCastle": return "the castle grounds";
                case "BattleVillage":return "a village";
                case "BattleHarbour":return "the harbour";
                case "CastleSummit": return "the top of the tower";
                default: return scene;
            }
        }

        private static void OnChosen(string id)
        {
            // Substring(5) drops the "save_" prefix.
            if (id.StartsWith("save_") && int.TryParse(id.Substring(5), out int slot))
            {
                // A failed write has already spoken its own warning in WriteSlot, and the menu
                // closes either way.
                if (WriteSlot(slot)) Speech.SayUrgentSubtitled("Saved.", $"Saved to Slot {slot}.");
                CloseMenu();
            }
            else if (id == "quit")
            {
                Speech.SayUrgent("Quitting to the start menu.");
                // CloseMenu runs first, so a pause owned by this class is lifted before GamePause
                // is reset and the start scene loads.
                CloseMenu();
                GamePause.HardReset();
                _pausedByUs = false;
                SceneManager.LoadScene("Splash");
            }
            else
            {
                // Any id other than a save slot or quit, including "return", just closes the menu.
                Speech.SayUrgent(_pausedByUs ? "Returning to your game." : "Returning to your paused game.");
                CloseMenu();
            }
        }

        private static void OnCancelled()
        {
            Speech.SayUrgent(_pausedByUs ? "Returning to your game." : "Returning to your paused game.");
            CloseMenu();
        }

        private static void CloseMenu()
        {
            if (_menu != null) _menu.Close();
            _open = false;
            // Recording this frame keeps IsOpen true until the frame ends, per its summary.
            _closedFrame = UnityEngine.Time.frameCount;
            // A remembered scale of zero or less is replaced by 1, so closing never leaves the
            // game frozen.
            if (_pausedByUs) { UnityEngine.Time.timeScale = _savedTimeScale <= 0f ? 1f : _savedTimeScale; _pausedByUs = false; }
        }

        // ----- the save itself -----
        private static string SlotPath(int slot) =>
            System.IO.Path.Combine(Application.persistentDataPath, $"save_slot_{slot}.json");

        private static float _savedTimeScale = 1f;

        private static bool WriteSlot(int slot)
        {
            var data = Capture();
            try
            {
                // WriteAllText replaces any earlier save in that slot.
                File.WriteAllText(SlotPath(slot), JsonUtility.ToJson(data, prettyPrint: true));
                Debug.Log($"[SavePrompt] Wrote slot {slot}: score {data.score}, scene {data.scene}, pos ({data.posX:F1},{data.posZ:F1}).");
                return true;
            }
            catch (Exception e)
            {
                // File errors are caught here, logged and spoken, and reported as false instead of
                // being thrown.
                Debug.LogWarning($"[SavePrompt] Save to slot {slot} failed — {e.Message}");
                Speech.SayUrgent("Could not save. Your progress may be at risk.");
                return false;
            }
        }

        public static SaveData Capture()
        {
            // Labels and remaining uses are parallel arrays sharing the inventory index.
            var labels = new string[Weapons.Inventory.Count];
            var left = new int[Weapons.Inventory.Count];
            for (int i = 0; i < Weapons.Inventory.Count; i++) { labels[i] = Weapons.Inventory[i].Label; left[i] = Weapons.Inventory[i].UsesLeft; }

            // Without a tagged player, position and yaw are saved as zero.
            float x = 0f, y = 0f, z = 0f, yaw = 0f;
            var player = GameObject.FindGameObjectWithTag("Player");
            if (player != null)
            {
                var t = player.transform;
                x = t.position.x; y = t.position.y; z = t.position.z;
                // Only the heading around the vertical axis is kept, in degrees from Unity's Euler
                // angles.
                yaw = t.rotation.eulerAngles.y;
            }

            // Scene-dependent fields such as weaponsTaken and the castle data are null or false
            // when their scene is not loaded. The name is never null. The timestamp is UTC in the
            // round-trip "o" format.
            return new SaveData
            {
                score = Protagonist.Score,
                health = Protagonist.Health,
                gold = PlayerStats.Gold,
                goldBags = PlayerStats.BagContents,
                looseGold = PlayerStats.LooseGold,
                skill = PlayerStats.Skill,
                energy = PlayerStats.Energy,
                scene = SceneManager.GetActiveScene().name,
                posX = x, posY = y, posZ = z, yaw = yaw,
                activeWeaponIdx = Weapons.ActiveIdx,
                weaponLabels = labels,
                weaponUsesLeft = left,
                protagonistName = Protagonist.ProtagonistName ?? "",
                forestSecondsLeft = HuntClock.SecondsLeft,
                evilForestSecondsLeft = EvilForestClock.SecondsLeft,
                hasNet = Net.Has,
                hasBigBottle = BigBottle.Has,
                hasWand = Supplies.HasWand,
                wands = Supplies.Wands,
                floatingEscaped = FloatingVillages.Escaped,
                floatingDone = FloatingVillages.Done,
                // the weapons already taken, with their counts, only in the scene that tracks them
                weaponsTaken = (SceneManager.GetActiveScene().name == ForestGather.TakenScene)
                    ? ForestGather.Taken.Select(kv => kv.Key + "=" + kv.Value).ToArray() : null,
                goreMarked = PlayerStats.GoreMarked,
                stench = PlayerStats.Stench,
                battle = BattleWar.Save(),
                hasSuperWand = Supplies.HasSuperWand,
                lampSmashed = SpiritWar.LampSmashed,
                spiritsBeaten = new System.Collections.Generic.List<string>(SpiritWar.Beaten).ToArray(),
                spiritTools = SpiritTools.Save(),
                stairFalls = CastleStairs.Falls,
                // the castle hunt's state, when its scene is loaded
                castleTaken = UnityEngine.Object.FindObjectOfType<CastleHunt>()?.TakenLabels(),
                castleUpstairs = UnityEngine.Object.FindObjectOfType<CastleHunt>()?.Upstairs ?? false,
                castleRooms = UnityEngine.Object.FindObjectOfType<CastleHunt>()?.RoomLayout(),
                timestamp = DateTime.UtcNow.ToString("o"),
            };
        }
    }
}
