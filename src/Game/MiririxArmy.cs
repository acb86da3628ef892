/*
 * Keeps the roster in static lists. EnsureGarrison fills Soldiers and Posts once. Group numbers
 * are 0 for the company, 1–6 for the groups and 10–12 for the elite groups. Posts maps each group
 * to a zone and place. Count, CountAt, EliteIn and InZone combine those posts with the living
 * soldiers. Casualty picks a member of a group and Lose marks them dead. Clear empties both lists
 * so that EnsureGarrison builds them again.
 */
using System.Collections.Generic;
using System;
using UnityEngine;
using PathwayToMiririx.Accessibility;
using PathwayToMiririx.Scenes;

namespace PathwayToMiririx.Game
{
    /// <summary>
    /// The company: twenty soldiers with the hero, four groups of six posted at the granaries, two elite groups of four
    /// with one spy among them, and four castle soldiers in the third elite group. Roster, posts and casualties.
    /// </summary>
    public static class MiririxArmy
    {
        /// <summary>
        /// Numbers 7–9 belong to no group and AllGroups skips them.
        /// </summary>
        public const int COMPANY = 0, GROUP_A = 1, GROUP_COUNT = 6, ELITE_A = 10, ELITE_COUNT = 3;
        public static readonly List<Soldier> Soldiers = new List<Soldier>();
        public static readonly Dictionary<int, GroupPost> Posts = new Dictionary<int, GroupPost>();
        public static CompanyOrder Order = CompanyOrder.Follow;
        public static bool NoFire = true;
        public static Vector3 HoldAt;          // where the army was asked to hold

        public static string GroupName(int g)
        {
            if (g == COMPANY) return "Your company.";
            // Any g of 10 or more is elite. For example, 3 gives "Group C." and 11 gives "Elite
            // group B."
            if (g < ELITE_A) return "Group " + (char)('A' + (g - GROUP_A)) + ".";
            return "Elite group " + (char)('A' + (g - ELITE_A)) + ".";
        }
        /// <summary>
        /// Yields 1–6 and then 10–12. The company is not included.
        /// </summary>
        public static IEnumerable<int> AllGroups()
        {
            for (int g = GROUP_A; g < GROUP_A + GROUP_COUNT; g++) yield return g;
            for (int g = ELITE_A; g < ELITE_A + ELITE_COUNT; g++) yield return g;
        }
        /// <summary>
        /// The default of −1 counts every living soldier in all groups.
        /// </summary>
        public static int Count(int group = -1)
        {
            int n = 0;
            foreach (var s in Soldiers) if (s.Alive && (group < 0 || s.Group == group)) n++;
            return n;
        }
        /// <summary>
        /// Adds up the living soldiers of each group posted to that zone with exactly that place
        /// string. The company has no post and is never counted here.
        /// </summary>
        public static int CountAt(BattleZone zone, string place)
        {
            int n = 0;
            foreach (var kvp in Posts)
                if (kvp.Value.Zone == (int)zone && kvp.Value.Place == place) n += Count(kvp.Key);
            return n;
        }
        public static int EliteIn(BattleZone zone)
        {
            int n = 0;
            foreach (var kvp in Posts)
                if (kvp.Key >= ELITE_A && kvp.Value.Zone == (int)zone) n += Count(kvp.Key);
            return n;
        }
        /// <summary>
        /// Returns −1 both for the company and for groups without a post. Groups 5 and 6 are posted
        /// with zone −1 as well.
        /// </summary>
        public static int ZoneOf(int group)
        {
            GroupPost p;
            return group == COMPANY ? -1 : (Posts.TryGetValue(group, out p) ? p.Zone : -1);
        }
        public static bool InZone(Soldier s, BattleZone zone)
        {
            var z = ZoneOf(s.Group);
            // A zone of −1 means the group travels with the company, so it counts as present in
            // every zone.
            return z < 0 || z == (int)zone;
        }

        public static void EnsureGarrison()
        {
            // Runs only when the roster is empty.
            if (Soldiers.Count > 0) return;
            var recruit = new List<SoldierKind>();
            for (int i = 0; i < 12; i++) recruit.Add(SoldierKind.TrueBred);
            for (int i = 0; i < 5; i++) recruit.Add(SoldierKind.Spy);
            while (recruit.Count < 54) recruit.Add(SoldierKind.Mercenary);
            Shuffle(recruit);

            int id = 0; int k = 0;
            // id is captured by the lambda, so ids run 0–56 in order of creation.
            Action<SoldierKind, int> mk = (kind, g) =>
            {
                Soldiers.Add(new Soldier { Id = id++, Kind = kind, Group = g });
            };
            for (int i = 0; i < 20; i++) mk(recruit[k++], COMPANY);
            for (int g = 0; g < 4; g++) for (int i = 0; i < 6; i++) mk(recruit[k++], GROUP_A + g);
            for (int g = 0; g < 2; g++) for (int i = 0; i < 4; i++) mk(recruit[k++], ELITE_A + g);
            // one spy always travels with the elite; the rest sit scattered
            mk(SoldierKind.Spy, ELITE_A + UnityEngine.Random.Range(0, 2));
            // Group 12 is the third elite group, posted to the harbour below. The roster ends with
            // 57 soldiers.
            mk(SoldierKind.TrueBred, 12);
            mk(SoldierKind.Mercenary, 12); mk(SoldierKind.Mercenary, 12);
            mk(SoldierKind.TrueBred, 12);

            Posts.Clear();
            Posts[GROUP_A + 0] = new GroupPost { Group = GROUP_A, Zone = (int)BattleZone.Castle, Place = "The castle's west granary." };
            Posts[GROUP_A + 1] = new GroupPost { Group = GROUP_A + 1, Zone = (int)BattleZone.Castle, Place = "The castle's east granary." };
            Posts[GROUP_A + 2] = new GroupPost { Group = GROUP_A + 2, Zone = (int)BattleZone.City, Place = "The market granary." };
            Posts[GROUP_A + 3] = new GroupPost { Group = GROUP_A + 3, Zone = (int)BattleZone.City, Place = "The north granary." };
            // Zone −1 makes groups 5 and 6 count as present wherever the company is.
            Posts[GROUP_A + 4] = new GroupPost { Group = 5, Zone = -1 };      // with the company
            Posts[GROUP_A + 5] = new GroupPost { Group = 6, Zone = -1 };      // with the company
            Posts[ELITE_A] = new GroupPost { Group = ELITE_A, Zone = (int)BattleZone.Castle };
            Posts[ELITE_A + 1] = new GroupPost { Group = ELITE_A + 1, Zone = (int)BattleZone.EastVillage };
            Posts[ELITE_A + 2] = new GroupPost { Group = ELITE_A + 2, Zone = (int)BattleZone.Harbour };
            Order = CompanyOrder.Follow; NoFire = true;
            Debug.Log("[ARMY] the castle's garrison joins you: " + Soldiers.Count + " soldiers (" + Count(COMPANY) + " with you)");
        }
        static void Shuffle<T>(List<T> l)
        {
            // Fisher–Yates shuffle. j runs from 0 to i because the integer Range excludes its
            // upper bound.
            for (int i = l.Count - 1; i > 0; i--) { int j = UnityEngine.Random.Range(0, i + 1); (l[i], l[j]) = (l[j], l[i]); }
        }

        public static void Allocate(int group, int zone, string place)
        {
            // Replaces any existing post. A zone of −1 sends the group back with the company.
            Posts[group] = new GroupPost { Group = group, Zone = zone, Place = place };
            Debug.Log("[ARMY] " + GroupName(group) + " -> zone " + zone + " " + place);
        }

        public static void Lose(Soldier s, string why)
        {
            // A repeat call for the same soldier does nothing, so each loss is logged once.
            if (!s.Alive) return;
            s.Alive = false;
            Debug.Log("[ARMY] soldier " + s.Id + " (" + s.Kind + ", group " + s.Group + ") lost: " + why);
        }

        public static Soldier Casualty(int group)
        {
            Soldier victim = null;
            // A spy victim is swapped for any later non-spy, and a non-spy victim is never
            // replaced. So the result is the first living non-spy in list order, or the first spy
            // if only spies remain. An empty group returns null and nobody is lost.
            foreach (var s in Soldiers) if (s.Alive && s.Group == group && (victim == null || victim.Kind == SoldierKind.Spy && s.Kind != SoldierKind.Spy)) victim = s;
            if (victim != null) Lose(victim, "fell in a fight");
            return victim;
        }
        /// <summary>
        /// Order, NoFire and HoldAt are left unchanged here.
        /// </summary>
        public static void Clear() { Soldiers.Clear(); Posts.Clear(); }
    }
}
