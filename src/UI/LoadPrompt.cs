/*
 * Lists three save slots and a return row in one AccessibleMenu, reading each slot's JSON on every
 * Open so its row shows what it holds. Choosing a slot reads the file again and maps its scene
 * through EldersChamberController.Reachable. Restore then writes the saved values into static game
 * state before the scene is loaded, after which a one-shot sceneLoaded handler moves the player to
 * the saved pose. Backing out, or choosing the return row, closes the menu and raises Cancelled.
 * Restore is public; with keepPose false it skips the pose and leaves the scene's spawn point.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PathwayToMiririx.Accessibility;
using PathwayToMiririx.Game;
using PathwayToMiririx.Scenes;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PathwayToMiririx.UI
{
    /// <summary>
    /// The start menu's own load prompt. Slots are listed with what is in them, and an
    /// empty or corrupt slot cannot be chosen.
    /// </summary>
    public static class LoadPrompt
    {
        /// <summary>Raised when the player backs out, so the start menu can reopen.</summary>
        public static event Action Cancelled;

        private const int SLOT_COUNT = 3;

        private static AccessibleMenu _menu;
        private static bool _open;
        /// <summary>
        /// Set by Restore when keepPose is true and consumed by the next sceneLoaded handler.
        /// </summary>
        private static Pose? _pendingPose;

        private struct Pose
        {
            public Vector3 Position;
            public float Yaw;
        }

        public static bool IsOpen => _open;

        public static void Open()
        {
            if (_open)
            {
                return;
            }
            // The menu host is created once and kept across scene loads; the items are rebuilt on
            // every Open so slot states are current.
            EnsureMenu();
            _menu.Configure(
                title: "Play Saved Game",
                subtitle: "Pick a slot. Empty or corrupt slots cannot be loaded.",
                items: BuildItems(), titleSize: 40, itemSize: 24, hint: null, useDimBg: true
            );
            _open = true;
            _menu.Open(0);
        }

        private static void EnsureMenu()
        {
            if (_menu != null)
            {
                return;
            }
            var host = new GameObject("[LoadPrompt]") { hideFlags = HideFlags.HideAndDontSave };
            UnityEngine.Object.DontDestroyOnLoad(host);
            _menu = host.AddComponent<AccessibleMenu>();
            _menu.Chosen += OnChosen;
            _menu.Cancelled += OnCancelledMenu;
        }

        private static List<AccessibleMenu.Item> BuildItems()
        {
            var items = new List<AccessibleMenu.Item>();
            KeyCode[] nums = { KeyCode.Alpha1, KeyCode.Alpha2, KeyCode.Alpha3 };
            for (int i = 0; i < SLOT_COUNT; i++)
            {
                int slot = i + 1;
                var (exists, desc) = InspectSlot(slot);
                // Slot n gets id load_n and number key n, and carries InspectSlot's result and
                // description.
                var item = AccessibleMenu.Item.Make($"load_{slot}", $"Slot {slot}", nums[i], exists, desc);
                item.Parts = SavePrompt.SlotParts($"Slot {slot}.", slot);
                items.Add(item);
            }
            items.Add(AccessibleMenu.Item.Make("return", "Return to Start Menu", KeyCode.R, true, ""));
            return items;
        }

        /// <summary>Whether a slot can be loaded, and its description — "empty" or "corrupt" when it cannot.</summary>
        private static (bool exists, string desc) InspectSlot(int slot)
        {
            // A missing file reads as empty; a file that fails to read or parse, or parses to
            // null, reads as corrupt.
            string path = SlotPath(slot);
            if (!File.Exists(path))
            {
                return (false, "empty");
            }
            try
            {
                var data = JsonUtility.FromJson<SaveData>(File.ReadAllText(path));
                return data == null ? (false, "corrupt") : (true, SavePrompt.Describe(data));
            }
            catch
            {
                return (false, "corrupt");
            }
        }

        private static void OnChosen(string id)
        {
            // Substring(5) drops the load_ prefix, so load_2 gives slot 2; any other id, including
            // return, falls to the start-menu path.
            if (id.StartsWith("load_") && int.TryParse(id.Substring(5), out int slot))
            {
                // The file is read again here, and TryLoadSlot also needs a non-empty scene name,
                // so a slot listed as loadable can still end in the failure message.
                if (TryLoadSlot(slot, out SaveData data))
                {
                    // The scene is mapped through Reachable before it is announced, restored and
                    // loaded, so all three use the same name.
                    data.scene = EldersChamberController.Reachable(data.scene);
                    Speech.SayUrgentSubtitled("Loading saved game.",
                        $"Loading Slot {slot}, in {SavePrompt.PlaceName(data.scene)}.");
                    // No Cancelled event here, so the start menu is not reopened over the load.
                    CloseMenu(fireCancelEvent: false);
                    // Restore runs before LoadScene so its sceneLoaded handler is already
                    // subscribed when the new scene arrives.
                    ApplyRestore(data);
                    SceneManager.LoadScene(data.scene);
                    return;
                }
                Speech.SayUrgent("Slot could not be loaded.");
                return;
            }
            Speech.SayUrgent("Returning to the start menu.");
            CloseMenu(fireCancelEvent: true);
        }

        /// <summary>Cancel backs out of the slot list to the start menu.</summary>
        private static void OnCancelledMenu()
        {
            Speech.SayUrgent("Returning to the start menu.");
            CloseMenu(fireCancelEvent: true);
        }

        private static void CloseMenu(bool fireCancelEvent)
        {
            if (_menu != null)
            {
                _menu.Close();
            }
            _open = false;
            if (fireCancelEvent)
            {
                Cancelled?.Invoke();
            }
        }

        private static bool TryLoadSlot(int slot, out SaveData data)
        {
            data = null;
            string path = SlotPath(slot);
            if (!File.Exists(path))
            {
                return false;
            }
            try
            {
                data = JsonUtility.FromJson<SaveData>(File.ReadAllText(path));
                // A save with no scene name counts as a failure, since there would be nothing to
                // load.
                return data != null && !string.IsNullOrEmpty(data.scene);
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[LoadPrompt] Slot {slot} read failed — {ex.Message}");
                return false;
            }
        }

        private static void ApplyRestore(SaveData data)
        {
            Restore(data, keepPose: true);
        }

        /// <summary>
        /// Puts a saved state back. keepPose puts the player where they stood once the
        /// next scene has loaded; otherwise the scene's own spawn point is used.
        /// </summary>
        public static void Restore(SaveData data, bool keepPose)
        {
            Protagonist.IsSelected = false;
            Protagonist.Begin();
            HuntClock.ResumeSecondsLeft = data.forestSecondsLeft;
            EvilForestClock.ResumeSecondsLeft = data.evilForestSecondsLeft;
            Net.Has = data.hasNet;
            BigBottle.Has = data.hasBigBottle;
            // Falls back to hasWand when the count is zero: wands 0 with hasWand true gives 1, and
            // wands 3 gives 3.
            Supplies.Wands = data.wands > 0 ? data.wands : (data.hasWand ? 1 : 0);
            // Floating-village progress is carried only into NormalForest; any other saved scene
            // starts it at 0 and not done.
            FloatingVillages.ResumeEscaped = data.scene == "NormalForest" ? data.floatingEscaped : 0;
            FloatingVillages.ResumeDone = data.scene == "NormalForest" && data.floatingDone;
            Supplies.HasSuperWand = data.hasSuperWand;
            SpiritWar.LampSmashed = data.lampSmashed;
            // Cleared first so spirits beaten in an earlier session do not carry into this one; a
            // null list leaves it empty.
            SpiritWar.Beaten.Clear();
            if (data.spiritsBeaten != null)
            {
                foreach (var n in data.spiritsBeaten)
                {
                    SpiritWar.Beaten.Add(n);
                }
            }
            SpiritTools.Load(data.spiritTools);
            CastleStairs.Falls = data.stairFalls;
            // Castle progress is handed over only when the save is in the Castle, and is null or
            // false otherwise.
            CastleHunt.PendingTaken = data.scene == "Castle" ? data.castleTaken : null;
            CastleHunt.PendingUpstairs = data.scene == "Castle" && data.castleUpstairs;
            CastleHunt.PendingRooms = data.scene == "Castle" ? data.castleRooms : null;
            ForestGather.RestoreTaken =
                new System.Collections.Generic.Dictionary<string, int>();
            foreach (string rec in data.weaponsTaken ?? Array.Empty<string>())
            {
                // Each record is name=count split at the last '=': axe=2 gives axe → 2 and a=b=3
                // gives a=b → 3; a record with no '=', a leading '=', or a count that is not a
                // number is skipped.
                int cut = rec.LastIndexOf('=');
                if (cut > 0 && int.TryParse(rec.Substring(cut + 1), out int q))
                {
                    ForestGather.RestoreTaken[rec.Substring(0, cut)] = q;
                }
            }
            PlayerStats.GoreMarked = data.goreMarked;
            PlayerStats.Stench = data.stench;
            BattleWar.Restore(data.battle);
            Protagonist.Score = data.score;
            // Health is clamped to 0–100, so a saved 130 comes back as 100.
            Protagonist.Health = Mathf.Clamp(data.health, 0, 100);
            PlayerStats.RestoreFromSave(data.gold, data.skill, data.energy);
            PlayerStats.RestoreBags(data.goldBags, data.looseGold);
            Weapons.RestoreFromSave(data.weaponLabels, data.weaponUsesLeft, data.activeWeaponIdx);
            // Without keepPose no handler is subscribed and the new scene's spawn point stands.
            if (!keepPose)
            {
                Debug.Log($"[LoadPrompt] Restored a journey: score {data.score}, into {data.scene}.");
                return;
            }
            _pendingPose = new Pose
            {
                Position = new Vector3(data.posX, data.posY, data.posZ),
                Yaw = data.yaw
            };
            // The handler removes itself on the first sceneLoaded, so it moves the player only
            // once.
            SceneManager.sceneLoaded += OnSceneLoadedRestorePose;
            Debug.Log($"[LoadPrompt] Restored slot: score {data.score}, scene {data.scene}, weapons {data.weaponLabels?.Length ?? 0}, pos ({data.posX:F1},{data.posZ:F1}).");
        }

        private static void OnSceneLoadedRestorePose(Scene scene, LoadSceneMode mode)
        {
            // Unsubscribing before any check makes the handler fire at most once even when it
            // returns early.
            SceneManager.sceneLoaded -= OnSceneLoadedRestorePose;
            if (!_pendingPose.HasValue)
            {
                return;
            }
            // In the Castle the saved pose is dropped.
            if (scene.name == "Castle")
            {
                _pendingPose = null;
                return;
            }
            SnapPlayerToSavedPose(_pendingPose.Value);
            _pendingPose = null;
        }

        private static void SnapPlayerToSavedPose(Pose pose)
        {
            // The player is found by its Player tag; with none, the player stays at the scene's
            // spawn.
            var player = GameObject.FindGameObjectWithTag("Player");
            if (player == null)
            {
                Debug.LogWarning("[LoadPrompt] No Player tag found in loaded scene — spawn point used.");
                return;
            }
            // disable the CharacterController while moving, else it resists the teleport
            var cc = player.GetComponent<CharacterController>();
            // Only a controller that was enabled is turned back on afterwards.
            bool hadCC = cc != null && cc.enabled;
            if (hadCC) cc.enabled = false;
            player.transform.position = pose.Position;
            player.transform.rotation = Quaternion.Euler(0, pose.Yaw, 0);
            if (hadCC) cc.enabled = true;
            Debug.Log($"[LoadPrompt] Player snapped to ({pose.Position.x:F1},{pose.Position.z:F1}) yaw {pose.Yaw:F0}.");
        }

        private static string SlotPath(int slot)
        {
            // Slot n lives at save_slot_n.json under persistentDataPath, the path both InspectSlot
            // and TryLoadSlot read.
            return Path.Combine(Application.persistentDataPath, $"save_slot_{slot}.json");
        }
    }
}
