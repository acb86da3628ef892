/*
 * Turns what the player carries into spoken announcements. Each public method builds two outputs
 * from the same counts. One is a list of short phrase parts passed to Speech.SayMenuParts, with
 * numbers expanded through NumberSpeech.Words. The other is a single text line for the same
 * announcement. Names come from the fixed tables below, and counts are read live from Weapons,
 * Supplies, PlayerStats, Net and SpiritTools at call time. AllParts yields the fixed phrases these
 * methods emit, built from the same tables with the same suffixes.
 */
using System;
using System.Collections.Generic;
using PathwayToMiririx.Accessibility;

namespace PathwayToMiririx.Game;

public static class Inventory
{
    /// <summary>
    /// Maps a weapon label to its lowercase singular and plural names. SpeakAll indexes this
    /// directly for each WeaponOrder entry, so each label in WeaponOrder needs a key here or that
    /// lookup throws.
    /// </summary>
    private static readonly Dictionary<string, (string One, string Many)> WeaponNames = new()
    {
        ["Sword"] = ("sword", "swords"),
        ["Long Sword"] = ("long sword", "long swords"),
        ["Magical Sword"] = ("magical sword", "magical swords"),
        ["Elders' Sword"] = ("elders' sword", "elders' swords"),
        ["Axe"] = ("axe", "axes"),
        ["Magical Axe"] = ("magical axe", "magical axes"),
        ["Bow"] = ("bow", "bows"),
        ["Better Bow"] = ("better bow", "better bows"),
        ["Magical Bow"] = ("magical bow", "magical bows"),
        ["Lance"] = ("lance", "lances"),
        ["Shield"] = ("shield", "shields"),
        ["Magical Spear"] = ("magical spear", "magical spears")
    };

    /// <summary>
    /// Sets the order in which SpeakAll lists weapon kinds; a weapon whose label is not in this
    /// array is not counted there.
    /// </summary>
    private static readonly string[] WeaponOrder =
    {
        "Sword", "Long Sword", "Magical Sword", "Elders' Sword",
        "Axe", "Magical Axe", "Bow", "Better Bow", "Magical Bow",
        "Lance", "Shield", "Magical Spear"
    };

    /// <summary>
    /// Supply ids as passed to Supplies.Count and AnnounceSupply, with singular, plural and the
    /// announcement opener. Gained already ends with a period, so callers add no punctuation after
    /// it. The array order is also the order SpeakAll lists supplies in.
    /// </summary>
    private static readonly (string Id, string One, string Many, string Gained)[] SupplyNames =
    {
        ("fruit", "fruit", "fruit", "Fruit."),
        ("water", "bucket of water", "buckets of water", "Bucket of water."),
        ("plant", "medicinal plant", "medicinal plants", "Medicinal plant."),
        ("fungus", "medicinal fungus", "medicinal fungi", "Medicinal fungus.")
    };

    private static string Cap(string s)
    {
        // Upper-cases only the first character, and reads s[0] unguarded, so it needs a non-empty
        // string.
        return char.ToUpperInvariant(s[0]) + s.Substring(1);
    }

    private static string Counted(int n, (string One, string Many) name)
    {
        // Uses the singular only for exactly 1, so 0 and 2 both take the plural; for example, 0
        // swords gives "swords.".
        return (n == 1 ? name.One : name.Many) + ".";
    }

    public static string WeaponOne(string label)
    {
        // A known label gives its singular name, e.g. "Long Sword" gives "long sword"; an unknown
        // label falls back to the label lowercased.
        return WeaponNames.TryGetValue(label, out var name) ? name.One : label.ToLowerInvariant();
    }

    public static void SpeakAll()
    {
        // parts and carried are built in step: each listed kind adds its words to parts and one
        // comma-separated entry to carried. Gold goes first and is not counted in listedKinds, so
        // listedKinds counts only the other kinds.
        var parts = new List<string> { "You carry" };
        parts.AddRange(GoldParts());
        var carried = new List<string> { GoldText() };
        int listedKinds = 0;
        foreach (var label in WeaponOrder)
        {
            int count = 0;
            int uses = 0;
            var unlimited = false;
            foreach (var w in Weapons.Inventory)
            {
                // Null slots in Weapons.Inventory are skipped.
                if (w == null || w.Label != label)
                {
                    continue;
                }

                count++;
                // One infinite weapon marks the whole kind as unlimited, and the use summary for
                // that kind is then left out, so the summed uses of its finite siblings are not
                // spoken.
                if (w.IsInfinite)
                {
                    unlimited = true;
                }
                else
                {
                    uses += w.UsesLeft;
                }
            }

            if (count == 0)
            {
                continue;
            }

            listedKinds++;
            var names = WeaponNames[label];
            parts.AddRange(NumberSpeech.Words(count));
            parts.Add(Counted(count, names));
            string summary = $"{count} {(count == 1 ? names.One : names.Many)}";
            // Bows count arrows, other kinds count uses. For example, two bows with 3 and 5 arrows
            // give the summary "2 bows (8 arrows between them)", while a single one gives "(3
            // arrows left)".
            if (!unlimited)
            {
                bool bow = Weapons.IsBowLabel(label);
                parts.Add("With");
                parts.AddRange(NumberSpeech.Words(uses));
                parts.Add(count == 1 ? (bow ? "arrows left." : "uses left.")
                    : (bow ? "arrows between them." : "uses between them."));
                summary += $" ({uses} {(bow ? "arrows" : "uses")}{(count == 1 ? " left" : " between them")})";
            }

            carried.Add(summary);
        }

        foreach (var sup in SupplyNames)
        {
            int n = Supplies.Count(sup.Id);
            // Supplies with a zero or negative count are left out.
            if (n <= 0)
            {
                continue;
            }

            listedKinds++;
            parts.AddRange(NumberSpeech.Words(n));
            parts.Add(Counted(n, (sup.One, sup.Many)));
            carried.Add($"{n} {(n == 1 ? sup.One : sup.Many)}");
        }

        if (Net.Has)
        {
            listedKinds++;
            parts.Add("The net.");
            carried.Add("the net");
        }

        // The two wand branches exclude each other. More than one wand is spoken with its count,
        // and a single wand as "The wand.", so wands are listed at most once.
        if (Supplies.Wands > 1)
        {
            listedKinds++;
            parts.AddRange(NumberSpeech.Words(Supplies.Wands));
            parts.Add("wands.");
            carried.Add($"{Supplies.Wands} wands");
        }
        else if (Supplies.HasWand)
        {
            listedKinds++;
            parts.Add("The wand.");
            carried.Add("the wand");
        }

        if (Supplies.HasSuperWand)
        {
            listedKinds++;
            parts.Add("The super wand.");
            carried.Add("the super wand");
        }

        foreach (var kind in SpiritTools.Kinds)
        {
            // Spirit tools follow SpiritTools.Kinds order and skip kinds with no count, like
            // supplies.
            int n = SpiritTools.Count(kind.id);
            if (n <= 0)
            {
                continue;
            }

            listedKinds++;
            parts.AddRange(NumberSpeech.Words(n));
            parts.Add(Counted(n, (kind.one, kind.many)));
            carried.Add($"{n} {(n == 1 ? kind.one : kind.many)}");
        }

        // A zero here means only gold was announced, so both outputs end with "nothing else".
        if (listedKinds == 0)
        {
            parts.Add("And nothing else.");
        }

        // For one sword and two fruit with no gold, the text reads "You carry: no gold, 1 sword, 2
        // fruit.".
        Speech.SayMenuParts(parts.ToArray(),
            "You carry: " + string.Join(", ", carried) + (listedKinds == 0 ? ", and nothing else." : "."));
    }

    public static void AnnounceWeapon(string label)
    {
        // An unknown label announces nothing.
        if (!WeaponNames.TryGetValue(label, out var names))
        {
            return;
        }

        int count = 0;
        // The count is taken from Weapons.Inventory at call time, skipping null slots.
        foreach (var w in Weapons.Inventory)
        {
            if (w != null && w.Label == label)
            {
                count++;
            }
        }

        var parts = new List<string> { $"{Cap(names.One)} ready.", "You now carry" };
        parts.AddRange(NumberSpeech.Words(count));
        parts.Add(Counted(count, names));
        // The text line adds a key hint that the spoken parts do not include.
        Speech.SayMenuParts(parts.ToArray(),
            $"{Cap(names.One)} ready. You now carry {count} {(count == 1 ? names.One : names.Many)}. W chooses weapons.");
    }

    public static void AnnounceSupply(string id)
    {
        foreach (var sup in SupplyNames)
        {
            // An unknown id announces nothing, and the loop returns after the first match.
            if (sup.Id != id)
            {
                continue;
            }

            int n = Supplies.Count(id);
            var parts = new List<string> { sup.Gained, "You now have" };
            parts.AddRange(NumberSpeech.Words(n));
            parts.Add(Counted(n, (sup.One, sup.Many)));
            Speech.SayMenuParts(parts.ToArray(),
                $"{sup.Gained} You now have {n} {(n == 1 ? sup.One : sup.Many)}.");
            return;
        }
    }

    /// <summary>Gold as separate speech parts (bags first); the caller adds its own lead.</summary>
    public static System.Collections.Generic.List<string> GoldParts()
    {
        int bags = PlayerStats.GoldBags;
        int gold = PlayerStats.Gold;
        int loose = PlayerStats.LooseGold;
        var parts = new System.Collections.Generic.List<string>();
        // There are three branches: no gold, bags with the total, or no bags with loose pieces.
        // For 2 bags and 30 gold the parts are the words for 2, "bags of gold.", the words for 30
        // and "pieces in all.". The no-bags branch reads PlayerStats.LooseGold, while the bags
        // branch speaks the total Gold.
        if (gold <= 0)
        {
            parts.Add("No gold.");
        }
        else if (bags > 0)
        {
            parts.AddRange(NumberSpeech.Words(bags));
            parts.Add(bags == 1 ? "bag of gold." : "bags of gold.");
            parts.AddRange(NumberSpeech.Words(gold));
            parts.Add(gold == 1 ? "piece in all." : "pieces in all.");
        }
        else
        {
            parts.Add("No bags of gold.");
            parts.AddRange(NumberSpeech.Words(loose));
            parts.Add(loose == 1 ? "loose piece." : "loose pieces.");
        }

        return parts;
    }

    public static string GoldText()
    {
        int bags = PlayerStats.GoldBags;
        int gold = PlayerStats.Gold;
        if (gold <= 0)
        {
            return "no gold";
        }

        // This is the single-clause form of GoldParts. With no bags it reports total Gold as loose
        // pieces, e.g. "no bags of gold, 1 loose piece".
        return bags <= 0
            ? $"no bags of gold, {gold} loose {(gold == 1 ? "piece" : "pieces")}"
            : $"{bags} {(bags == 1 ? "bag" : "bags")} of gold, {gold} pieces in all";
    }

    /// <summary>Speak gold as "lead" followed by the gold parts.</summary>
    public static void SpeakGold(string lead)
    {
        var parts = new System.Collections.Generic.List<string> { lead };
        parts.AddRange(GoldParts());
        // The lead is spoken first, then the gold parts; the text joins them with a space and ends
        // with a period.
        Speech.SayMenuParts(parts.ToArray(), lead + " " + GoldText() + ".");
    }

    public static void AnnounceGold(int gained, bool bag = false)
    {
        // gained appears only in the text line. The spoken parts give the lead and then the
        // current gold totals.
        string lead = (bag ? "Bag of gold." : "Gold gained.");
        var parts = new System.Collections.Generic.List<string> { lead, "You now have" };
        parts.AddRange(GoldParts());
        Speech.SayMenuParts(parts.ToArray(),
            (bag ? $"A bag of {gained} gold." : $"You gained {gained} gold.") +
            " You now have " + GoldText() + ".");
    }

    /// <summary>Spirit tools: announce the find and the running total.</summary>
    public static void AnnounceSpiritTool(string id)
    {
        foreach (var kind in SpiritTools.Kinds)
        {
            if (kind.id != id)
            {
                continue;
            }

            int n = SpiritTools.Count(id);
            var parts = new System.Collections.Generic.List<string>
                { $"You found {kind.found}.", "You now have" };
            parts.AddRange(NumberSpeech.Words(n));
            parts.Add(Counted(n, (kind.one, kind.many)));
            // The text line adds a closing sentence that the spoken parts do not include.
            Speech.SayMenuParts(parts.ToArray(),
                $"You found {kind.found}. You now have {n} {(n == 1 ? kind.one : kind.many)}. Kept for the spirits.");
            return;
        }
    }

    /// <summary>Every distinct speech part.</summary>
    public static System.Collections.Generic.IEnumerable<string> AllParts()
    {
        // Fixed phrases come first, then phrases built from the tables with the same suffixes the
        // announce methods use, so the strings match exactly. Number words come from NumberSpeech
        // and are not yielded here.
        yield return "You carry";
        yield return "gold.";
        yield return "no gold.";
        yield return "And nothing else.";
        yield return "With";
        yield return "arrows left.";
        yield return "uses left.";
        yield return "arrows between them.";
        yield return "uses between them.";
        yield return "The net.";
        yield return "The wand.";
        yield return "The super wand.";
        yield return "You now carry";
        yield return "You now have";
        yield return "Gold gained.";
        yield return "No gold.";
        yield return "bag of gold.";
        yield return "bags of gold.";
        yield return "piece in all.";
        yield return "pieces in all.";
        yield return "No bags of gold.";
        yield return "loose piece.";
        yield return "loose pieces.";
        yield return "Bag of gold.";
        foreach (var n in WeaponNames.Values)
        {
            yield return n.One + ".";
            yield return n.Many + ".";
            yield return Cap(n.One) + " ready.";
        }

        foreach (var s in SupplyNames)
        {
            yield return s.One + ".";
            yield return s.Many + ".";
            yield return s.Gained;
        }

        foreach (var k in SpiritTools.Kinds)
        {
            yield return k.one + ".";
            yield return k.many + ".";
            yield return $"You found {k.found}.";
        }
    }
}
