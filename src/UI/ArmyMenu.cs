/*
 * Runs the battle orders menu as a small state machine over one shared AccessibleMenu, built
 * lazily on a hidden object that survives scene loads. _level records which page is showing (0
 * orders, 1 groups, 2 zones, 3 places) so OnChosen can route each chosen id. _group and _zone
 * carry the picks from earlier pages into the final Allocate call. Every page goes through Show,
 * which reconfigures and reopens the same menu. Every finishing path goes through Close, which
 * stamps the closing frame that IsOpen still reports.
 */
using System.Collections.Generic;
using UnityEngine;
using PathwayToMiririx.Accessibility;
using PathwayToMiririx.Audio;
using PathwayToMiririx.Game;

namespace PathwayToMiririx.UI
{
    /// <summary>
    /// The army's orders menu in battle: orders, group allocation, the
    /// confrontation, putting out fire, and the army review.
    /// </summary>
    public static class ArmyMenu
    {
        /// <summary>True for the closing frame too — the closing key must
        /// not reach anything underneath.</summary>
        public static bool IsOpen { get { return _open || Time.frameCount == _closedFrame; } }

        public static void Open(Transform player)
        {
            // A second call while the menu is open, or any call outside a battle, does nothing.
            if (_open || !MiririxBattle.InBattle) return;
            _player = player;
            EnsureMenu();
            ShowMain();
        }

        private static void EnsureMenu()
        {
            // Only one menu object is ever built, so the Chosen and Cancelled handlers are
            // attached once and later Show calls do not stack duplicate subscriptions.
            if (_menu != null) return;
            var go = new GameObject("[ArmyMenu]");
            go.hideFlags = UnityEngine.HideFlags.HideAndDontSave;
            Object.DontDestroyOnLoad(go);
            _menu = go.AddComponent<AccessibleMenu>();
            _menu.Chosen += OnChosen;
            // Escape or right click on any page ends the whole orders menu rather than stepping
            // back a page; AccessibleMenu has already closed itself, and Close here clears _open
            // and stamps the closing frame.
            _menu.Cancelled += () => { Speech.SayMenu("Orders closed."); Close(); };
        }

        private static AccessibleMenu.Item Row(string id, string label, params string[] parts)
        {
            // Parts win at speech; the label stays the sighted text.
            var it = AccessibleMenu.Item.Make(id,
                string.Join(" ", parts.Length > 0 ? parts : new[] { label }).TrimEnd('.'),
                KeyCode.None);
            // The sighted label is built from the parts, so parts {"Follow me."} give the label
            // "Follow me"; with no parts, the label itself becomes the single spoken part.
            it.Parts = parts.Length > 0 ? parts : new[] { label };
            return it;
        }

        private static void Show(string title, List<AccessibleMenu.Item> items, int start = 0)
        {
            // The same menu serves every page, so it is closed and reconfigured before reopening;
            // Open stamps the current frame, so the Enter that picked the previous row is not read
            // again by the new page.
            _menu.Close();
            _menu.Configure(title, "", items, titleSize: 40, itemSize: 24, useDimBg: true);
            _open = true;
            _menu.Open(start);
        }

        private static void ShowMain()
        {
            _level = 0;
            var items = new List<AccessibleMenu.Item>
            {
                Row("follow", "Follow me."),
                Row("hold", "Hold here."),
                Row("careful", "Fight only enemies."),
                Row("storm", "Storm."),
                Row("fire", MiririxArmy.NoFire ? "Allow fire." : "Forbid fire."),
                Row("allocate", "Allocate groups."),
                Row("confront", "Confront the soldier you face."),
                Row("putout", "Put out the fire."),
                Row("review", "Your army."),
            };
            // The highlight starts on the current order's row, matching the row order above: Hold
            // lands on 1, Careful on 2, Storm on 3, and anything else on Follow at 0.
            int start = MiririxArmy.Order == CompanyOrder.Hold ? 1
                : MiririxArmy.Order == CompanyOrder.Careful ? 2
                : MiririxArmy.Order == CompanyOrder.Storm ? 3
                : 0;
            Show("Orders.", items, start);
        }

        // A group's post, as parts — place names speak apart.
        private static string[] PostParts(int g)
        {
            var parts = new List<string> { MiririxArmy.GroupName(g) };
            int z = MiririxArmy.ZoneOf(g);
            // A negative zone means the group is with the player, giving parts such as [name,
            // "With you.", number words, "soldiers."].
            if (z < 0) parts.Add("With you.");
            else
            {
                parts.Add("Guarding");
                // Only groups below 10 can carry a named place; other groups, or a post with no
                // place, speak the zone line instead.
                if (g < 10 && MiririxArmy.Posts.TryGetValue(g, out var post) && post.Place != null)
                    parts.Add(post.Place);
                else parts.Add(BattleWar.ZoneLine((BattleZone)z));
            }
            parts.AddRange(Accessibility.NumberSpeech.Words(MiririxArmy.Count(g)));
            parts.Add("soldiers.");
            return parts.ToArray();
        }

        private static void ShowGroups()
        {
            _level = 1;
            var items = new List<AccessibleMenu.Item>();
            // Each row id is "g" plus the group number; OnChosen strips the first character to
            // recover it.
            foreach (int g in MiririxArmy.AllGroups())
                items.Add(Row("g" + g, "", PostParts(g)));
            Show("Allocation.", items);
        }

        private static void ShowZones()
        {
            _level = 2;
            var items = new List<AccessibleMenu.Item>();
            // The "With you." row is offered only to groups below 10.
            if (_group < 10) items.Add(Row("with", "With you."));
            foreach (BattleZone zone in MiririxBattle.AllZones)
                items.Add(Row("z" + (int)zone, BattleWar.ZoneLine(zone)));
            Show(MiririxArmy.GroupName(_group), items);
        }

        private static void ShowPlaces()
        {
            _level = 3;
            var items = new List<AccessibleMenu.Item>();
            // Place rows are numbered by their position in this zone's catalog array, so case 3 in
            // OnChosen can look the name back up by that index.
            var places = BattleWar.Catalog[(BattleZone)_zone];
            for (int i = 0; i < places.Length; i++)
                items.Add(Row("p" + i, places[i].Item1));
            Show("Choose a place.", items);
        }

        private static void OnChosen(string id)
        {
            switch (_level)
            {
                case 0: // orders
                    Main(id);
                    break;
                case 1: // group
                    if (int.TryParse(id.Substring(1), out _group)) ShowZones();
                    break;
                case 2: // zone, or with you
                    if (id == "with")
                    {
                        MiririxArmy.Allocate(_group, -1, null);
                        Done(MiririxArmy.GroupName(_group), "With you.");
                        break;
                    }
                    if (!int.TryParse(id.Substring(1), out _zone)) break;
                    // Groups numbered 10 or above are posted to the whole zone at once with no
                    // place page; smaller groups continue to ShowPlaces.
                    if (_group >= 10)
                    {
                        MiririxArmy.Allocate(_group, _zone, null);
                        Done(MiririxArmy.GroupName(_group), "Guarding",
                            BattleWar.ZoneLine((BattleZone)_zone));
                    }
                    else ShowPlaces();
                    break;
                case 3: // a place
                    // An id such as "p3" parses to 3, indexing the same catalog array that
                    // ShowPlaces listed, and that place name is stored with the allocation.
                    if (!int.TryParse(id.Substring(1), out int placeIdx)) break;
                    string place = BattleWar.Catalog[(BattleZone)_zone][placeIdx].Item1;
                    MiririxArmy.Allocate(_group, _zone, place);
                    Done(MiririxArmy.GroupName(_group), "Guarding", place);
                    break;
            }
        }

        private static void Main(string id)
        {
            switch (id)
            {
                case "follow":
                    MiririxArmy.Order = CompanyOrder.Follow;
                    Done("Follow me.");
                    break;
                case "hold":
                    MiririxArmy.Order = CompanyOrder.Hold;
                    // Hold stores where the player stands at this moment; without a player
                    // transform the hold point is the world origin.
                    MiririxArmy.HoldAt = _player != null ? _player.position : Vector3.zero;
                    Done("Hold here.");
                    break;
                case "careful":
                    MiririxArmy.Order = CompanyOrder.Careful;
                    Done("Fight only enemies.");
                    break;
                case "storm":
                    MiririxArmy.Order = CompanyOrder.Storm;
                    Done("Storm.");
                    break;
                case "fire":
                    // The fire row's label is built from this flag, so the next ShowMain offers
                    // the opposite choice.
                    MiririxArmy.NoFire = !MiririxArmy.NoFire;
                    Done(MiririxArmy.NoFire ? "Fire is forbidden." : "Fire is allowed.");
                    break;
                // The cases that return skip the order log at the end, which only the cases ending
                // in break reach.
                case "allocate":
                    ShowGroups();
                    return;
                case "confront":
                    // The menu closes first, then the action is handed to BattleDirector; when no
                    // director exists, the menu simply closes.
                    Close();
                    BattleDirector.Instance?.Confront();
                    return;
                case "putout":
                    Close();
                    if (BattleDirector.Instance != null) BattleDirector.Instance.PutOutFire();
                    return;
                case "review":
                    Close();
                    var words = new List<string> { "Your army." };
                    // Numbers speak one at a time (NumberSpeech).
                    words.AddRange(Accessibility.NumberSpeech.Words(MiririxArmy.Count(-1)));
                    words.Add("soldiers.");
                    words.Add("With you.");
                    words.AddRange(Accessibility.NumberSpeech.Words(MiririxArmy.Count(0)));
                    words.Add("soldiers.");
                    Speech.SayUrgentParts(words.ToArray());
                    return;
            }
            Debug.Log($"[ARMY] order: {MiririxArmy.Order}, fire {(MiririxArmy.NoFire ? "forbidden" : "allowed")}");
        }

        private static void Done(params string[] said)
        {
            // Closes before speaking, and each string is passed to SayUrgentParts as its own part.
            Close();
            Speech.SayUrgentParts(said);
        }

        private static void Close()
        {
            if (_menu != null) _menu.Close();
            _open = false;
            // The stamped frame keeps IsOpen true for the rest of this frame.
            _closedFrame = Time.frameCount;
        }

        private static AccessibleMenu _menu;
        private static bool _open;
        private static int _level;
        private static int _group, _zone;
        private static Transform _player;
        private static int _closedFrame = -1;
    }
}
