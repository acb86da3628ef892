/*
 * Maps digit keys, alone or with Shift or Alt, to weapons and supplies through one table,
 * Bindings, which Tick, KeyLabelFor and KeyHeldFor each scan in order. Tick reads input each time
 * it is called: it checks F13 to F15 first, which cycle through the owned members of a weapon
 * family, then takes one pressed digit and looks for the row whose modifiers equal the held set
 * exactly. A weapon row goes to Equip, which finds the item in Weapons.Inventory, makes it active
 * and puts the wand and tool away; a supply row goes to UseSupply. Successful weapon choices and
 * the empty-slot and missing-item cases are announced through Accessibility.Speech.
 */
using UnityEngine;
using System.Collections.Generic;
using PathwayToMiririx.Game;

namespace PathwayToMiririx.Scenes
{
    /// <summary>Number-key quick use of weapons and supplies.</summary>
    public static class QuickKeys
    {
        /// <summary>
        /// Flags so that Held can OR several together; no row uses Ctrl, so while Ctrl is held
        /// every digit lookup misses.
        /// </summary>
        [System.Flags] public enum Mods { None = 0, Shift = 1, Alt = 2, Ctrl = 4 }
        /// <summary>
        /// Each row holds the modifiers, the digit key, a weapon label, a supply id and a spoken
        /// supply name; a row has either a weapon or a supply id, and the first matching row wins
        /// in all three lookups.
        /// </summary>
        private static readonly (Mods, KeyCode, string, string, string)[] Bindings = {
                    (Mods.None, KeyCode.Alpha1, "Sword", null, null), (Mods.None, KeyCode.Alpha2, "Long Sword", null, null),
                    (Mods.None, KeyCode.Alpha3, "Magical Sword", null, null), (Mods.None, KeyCode.Alpha4, "Elders' Sword", null, null),
                    (Mods.None, KeyCode.Alpha5, "Axe", null, null), (Mods.None, KeyCode.Alpha6, "Magical Axe", null, null),
                    (Mods.None, KeyCode.Alpha7, "Bow", null, null), (Mods.None, KeyCode.Alpha8, "Better Bow", null, null),
                    (Mods.None, KeyCode.Alpha9, "Magical Bow", null, null), (Mods.None, KeyCode.Alpha0, "Lance", null, null),
                    (Mods.Alt, KeyCode.Alpha1, "Shield", null, null), (Mods.Alt, KeyCode.Alpha2, "Magical Spear", null, null),
                    (Mods.Shift, KeyCode.Alpha1, null, "fruit", "fruit"), (Mods.Shift, KeyCode.Alpha2, null, "water", "water"),
                    (Mods.Shift, KeyCode.Alpha3, null, "plant", "medicinal plant"),
                    (Mods.Shift, KeyCode.Alpha4, null, "fungus", "medicinal fungus"),
                    (Mods.Shift, KeyCode.Alpha5, null, "all", "supplies")};
        /// <summary>
        /// Tick checks digits in this order, so if two go down in the same frame the lower-numbered
        /// one is taken, with 0 last.
        /// </summary>
        private static readonly KeyCode[] Digits = { KeyCode.Alpha1, KeyCode.Alpha2, KeyCode.Alpha3, KeyCode.Alpha4, KeyCode.Alpha5, KeyCode.Alpha6,
                             KeyCode.Alpha7, KeyCode.Alpha8, KeyCode.Alpha9, KeyCode.Alpha0 };
        public static Mods Held()
        {
            Mods m = Mods.None;
            if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) m |= Mods.Shift;
            if (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)) m |= Mods.Alt;
            if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)) m |= Mods.Ctrl;
            return m;
        }
        // The key label an item answers to, from the Bindings table.
        public static string KeyLabelFor(string weapon, string supply)
        {
            foreach (var (k, code, ww, sp, _) in Bindings)
            {
                if (!(weapon != null && ww == weapon) && !(supply != null && sp == supply)) continue;
                // The digit text is the key code's offset from Alpha0, so Alpha7 gives "7" and
                // Alpha0 gives "0"; the fungus row gives "Shift+4".
                return (k == Mods.None ? "" : k + "+") + (code - KeyCode.Alpha0).ToString();
            }
            return null;
        }
        // The same bindings, state instead of a label: whether the item's key
        // is down right now with its modifiers.
        public static bool KeyHeldFor(string weapon, string supply)
        {
            foreach (var (k, code, ww, sp, _) in Bindings)
                if ((weapon != null && ww == weapon) || (supply != null && sp == supply))
                    return Input.GetKey(code) && Held() == k;
            return false;
        }
        /// <summary>F13, F14 and F15 cycle a weapon family; otherwise a digit
        /// with the modifiers held picks its binding.</summary>
        public static void Tick()
        {
            if (Input.GetKeyDown(KeyCode.F13)) { Cycle(Blades, "blade"); return; }
            if (Input.GetKeyDown(KeyCode.F14)) { Cycle(Bows, "bow"); return; }
            if (Input.GetKeyDown(KeyCode.F15)) { Cycle(Others, "lance, shield or spear"); return; }
            KeyCode which = KeyCode.None;
            foreach (var d in Digits)
                if (Input.GetKeyDown(d)) { which = d; break; }
            if (which == KeyCode.None) return;
            var mods = Held();
            // Alt+3 has no row and returns here without the empty-slot message.
            if (mods == Mods.Alt && which == KeyCode.Alpha3) return;
            foreach (var (k, code, weapon, supplyId, supplyName) in Bindings)
            {
                if (k != mods || code != which) continue;
                if (weapon != null) Equip(weapon);
                else UseSupply(supplyId, supplyName);
                return;
            }
            Debug.Log($"[QUICK] {mods}+{which}: empty slot");
            Accessibility.Speech.SayUrgent("Nothing on that key yet.");
        }
        // F13/F14/F15 cycle a weapon family, magic included.
        private static readonly string[] Blades = { "Sword", "Long Sword", "Magical Sword", "Elders' Sword", "Axe", "Magical Axe" };
        private static readonly string[] Bows = { "Bow", "Better Bow", "Magical Bow" };
        private static readonly string[] Others = { "Lance", "Shield", "Magical Spear" };
        static void Cycle(string[] family, string what)
        {
            var owned = new List<string>();
            foreach (var name in family)
                foreach (var w in Weapons.Inventory) if (w != null && w.Label == name) { owned.Add(name); break; }
            if (owned.Count == 0) { Accessibility.Speech.SayUrgent("You have no " + what + "."); return; }
            string now = Weapons.ActiveIdx >= 0 && Weapons.ActiveIdx < Weapons.Inventory.Count ? Weapons.Inventory[Weapons.ActiveIdx]?.Label : null;
            // A weapon outside this family, or no active weapon, gives -1 and so the first owned
            // member; otherwise the choice wraps. For example, with Bow and Magical Bow owned and
            // Magical Bow active at index 1, (1+1)%2 = 0 picks Bow.
            int at = owned.IndexOf(now);
            Equip(owned[(at + 1) % owned.Count]);
        }
        public static void Equip(string label)
        {
            int idx = -1;
            for (int k = 0; k < Weapons.Inventory.Count; k++)
            {
                var w = Weapons.Inventory[k];
                if (w == null || w.Label != label) continue;
                idx = k;
                // Stops at the first copy that is still usable; if every copy is used up, idx ends
                // on the last copy with this label.
                if (w.IsInfinite || w.UsesLeft > 0) break;
            }
            // Sentence case for speech, so "Long Sword" becomes "Long sword"; the Elders' Sword
            // label is handled separately.
            string name = label == "Elders' Sword" ? "Elders' sword" : char.ToUpperInvariant(label[0]) + label.ToLowerInvariant()[1..];
            if (idx < 0) { Accessibility.Speech.SayUrgent("You have no " + name.ToLowerInvariant() + "."); return; }
            Weapons.ActiveIdx = idx;
            Game.Supplies.PutWandAway();
            Game.Supplies.PutToolAway();
            var inst = Weapons.Inventory[idx];
            Debug.Log($"[QUICK] {label} in hand");
            // The second text adds the remaining uses unless the weapon is infinite.
            Accessibility.Speech.SaySubtitled(name + " in hand.", inst.IsInfinite ? name + " in hand." : $"{name} in hand. {inst.UsesLeft} uses left.");
        }
        public static void UseSupply(string id, string name)
        {
            // The "all" id checks the total count across supplies rather than the count for a
            // single id.
            if (id == "all") { if (Game.Supplies.TotalCount <= 0) Accessibility.Speech.SayUrgent("You have no supplies."); else Game.Supplies.ConsumeAll(); return; }
            if (Game.Supplies.Count(id) <= 0) { Accessibility.Speech.SayUrgent("You have no " + name + "."); return; }
            Game.Supplies.Consume(id);
            Debug.Log($"[QUICK] used {id}");
        }
    }
}
