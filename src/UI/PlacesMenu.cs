/*
 * Fills an AccessibleMenu from MiririxBattle.Places sorted by distance, adding a stop row while a
 * guide target is set and a march row for each other zone during battle. Row ids carry the action:
 * p with an index into _rows, z with a zone number, or stop. RepeatGuide speaks the current route
 * without opening the menu.
 */
using System;
using System.Collections.Generic;
using PathwayToMiririx.Accessibility;
using PathwayToMiririx.Game;
using UnityEngine;

namespace PathwayToMiririx.UI
{
    /// <summary>
    /// The Places menu: every place on the current map, nearest first, each told with how
    /// far it is and which way. Choosing a row starts the guide there; while a guide is on,
    /// a row stops it; in battle, further rows march to the other zones.
    /// </summary>
    public static class PlacesMenu
    {
        private static AccessibleMenu _menu;
        private static bool _open;
        /// <summary>
        /// Holds the sorted places so a p id's index maps back to the place it was built from;
        /// rebuilt on each Open.
        /// </summary>
        private static readonly List<BattlePlace> _rows = new List<BattlePlace>();
        private static int _closedFrame = -1;

        /// <summary>
        /// Also true for the rest of the frame in which the menu closed, so code checking later
        /// that frame still sees it as open.
        /// </summary>
        public static bool IsOpen => _open || Time.frameCount == _closedFrame;

        public static void Open(Transform player)
        {
            // Does nothing when already open, without a player, or when the map has no places.
            if (_open || player == null || MiririxBattle.Places.Count == 0)
            {
                return;
            }
            EnsureMenu();
            _rows.Clear();
            _rows.AddRange(MiririxBattle.Places);
            // Nearest place first, by MiririxBattle.FlatDistance from the player.
            _rows.Sort((a, b) =>
                MiririxBattle.FlatDistance(player.position, a.Pos)
                    .CompareTo(MiririxBattle.FlatDistance(player.position, b.Pos)));

            var items = new List<AccessibleMenu.Item>();
            for (int i = 0; i < _rows.Count; i++)
            {
                var parts = MiririxBattle.WhereParts(player, _rows[i]);
                // Row i gets id p followed by i, the place name without its trailing period, and
                // parts 1 and 2 of its directions as description.
                var item = AccessibleMenu.Item.Make("p" + i, _rows[i].Name.TrimEnd('.'),
                    KeyCode.None, true, parts[1] + " " + parts[2]);
                item.Parts = parts;
                items.Add(item);
            }
            if (Guide.Target != null)
            {
                var stop = AccessibleMenu.Item.Make("stop", "Stop the guide.", KeyCode.None, true, "");
                stop.Parts = new[] { "Stop the guide." };
                items.Add(stop);
            }
            if (MiririxBattle.InBattle)
            {
                foreach (BattleZone zone in MiririxBattle.AllZones)
                {
                    if (zone == MiririxBattle.Zone)
                    {
                        continue;
                    }
                    // Zone rows carry the zone's integer value, which OnChosen casts back to a
                    // BattleZone.
                    var item = AccessibleMenu.Item.Make("z" + (int)zone,
                        MiririxBattle.MarchLabel(zone), KeyCode.None, true, "");
                    item.Parts = new[] { MiririxBattle.MarchLabel(zone) };
                    items.Add(item);
                }
            }

            _menu.Configure(title: "Places.", subtitle: MiririxBattle.MapTitle,
                items: items, titleSize: 40, itemSize: 24, hint: null, useDimBg: true);
            _open = true;
            _menu.Open(0);
        }

        private static void EnsureMenu()
        {
            if (_menu != null)
            {
                return;
            }
            var host = new GameObject("[PlacesMenu]") { hideFlags = HideFlags.HideAndDontSave };
            UnityEngine.Object.DontDestroyOnLoad(host);
            _menu = host.AddComponent<AccessibleMenu>();
            _menu.Chosen += OnChosen;
            _menu.Cancelled += () =>
            {
                Speech.SayMenu("Places closed.", urgent: true);
                Close();
            };
        }

        private static void OnChosen(string id)
        {
            // The menu closes before the action runs, whichever row was chosen.
            Close();
            if (id == "stop")
            {
                Guide.Stop();
                return;
            }
            if (id.StartsWith("z") && int.TryParse(id.Substring(1), out int zone))
            {
                MiririxBattle.MarchTo((BattleZone)zone);
                return;
            }
            // The bound check keeps an index from outside _rows from reaching Guide.Go.
            if (id.StartsWith("p") && int.TryParse(id.Substring(1), out int i) && i < _rows.Count)
            {
                Guide.Go(_rows[i]);
            }
        }

        private static void Close()
        {
            if (_menu != null)
            {
                _menu.Close();
            }
            _open = false;
            _closedFrame = Time.frameCount;
        }

        /// <summary>The guided route, told again without opening the menu.</summary>
        public static void RepeatGuide(Transform player)
        {
            if (Guide.Target == null)
            {
                Speech.SayUrgent("No guide is on.");
                return;
            }
            Speech.SayUrgentParts(MiririxBattle.WhereParts(player, Guide.Target));
        }
    }
}
