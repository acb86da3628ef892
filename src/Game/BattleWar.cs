/*
 * Keeps the running record of the battle for Miririx. It holds a catalogue of places per zone, a
 * lazily filled table of per-place state, a list of account lines, and a clock for enemy raids.
 * Begin resets everything, posts the garrison, hands a few random places to the enemy and sets the
 * first raid. Player swings and stray arrows go through Damage, which charges the score and
 * records lines. Both destruction and Liberated call CheckGroundWon, which ends the ground fight
 * once nothing is held. TickRaids must be polled by a BattleDirector host, and Save and Restore
 * carry the whole state through JSON.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using PathwayToMiririx.Accessibility;
using PathwayToMiririx.Scenes;
using PathwayToMiririx.UI;

// THE BATTLE OF MIRIRIX -- bookkeeping.
//
// Five zones: the castle, the city, the east village, the west
// village and the harbour. A zone's places come from the lists
// here; the two villages share one list.
namespace PathwayToMiririx.Game
{
    public static class BattleWar
    {
        /// <summary>
        /// Each entry is a spoken name, a kind and a tier. The name is also the lookup key, and it
        /// is lowercased without its full stop for account lines. Hold and TickRaids draw from
        /// these lists, and TierOf falls back to them.
        /// </summary>
        public static readonly Dictionary<BattleZone, (string name, string kind, PlaceTier tier)[]> Catalog =
            new()
        {
            [BattleZone.Castle] = new[]
            {
                ("The castle gate.", "gate", PlaceTier.Castle),
                ("The castle's west granary.", "granary", PlaceTier.Vital),
                ("The castle's east granary.", "granary", PlaceTier.Vital),
                ("The castle stables.", "stables", PlaceTier.Castle),
                ("The castle well.", "well", PlaceTier.Vital),
                ("The bridge.", "bridge", PlaceTier.Vital),
            },
            [BattleZone.City] = new[]
            {
                ("The market granary.", "granary", PlaceTier.Vital),
                ("The north granary.", "granary", PlaceTier.Vital),
                ("The west granary.", "granary", PlaceTier.Vital),
                ("The south granary.", "granary", PlaceTier.Vital),
                ("The town hall.", "town hall", PlaceTier.Vital),
                ("The food store.", "store", PlaceTier.Vital),
                ("The apothecary.", "apothecary", PlaceTier.Vital),
                ("The armoury.", "armoury", PlaceTier.Vital),
                ("The bank.", "bank", PlaceTier.Vital),
                ("The market well.", "well", PlaceTier.Vital),
                ("The east well.", "well", PlaceTier.Vital),
                ("The west well.", "well", PlaceTier.Vital),
                ("The bell tower.", "bell tower", PlaceTier.Vital),
            },
            [BattleZone.EastVillage] = VillagePlaces(),
            [BattleZone.WestVillage] = VillagePlaces(),
            [BattleZone.Harbour] = new[]
            {
                ("The west warehouse.", "warehouse", PlaceTier.Vital),
                ("The east warehouse.", "warehouse", PlaceTier.Vital),
                ("The north warehouse.", "warehouse", PlaceTier.Vital),
                ("The lighthouse.", "lighthouse", PlaceTier.Vital),
                ("The harbourmaster's house.", "harbourmaster", PlaceTier.HomesTrade),
                ("The fish market.", "fish market", PlaceTier.HomesTrade),
                ("The docks.", "docks", PlaceTier.Vital),
                ("The ships.", "ships", PlaceTier.Vital),
            },
        };

        /// <summary>
        /// Builds a new array on each call, so the two villages get separate arrays with identical
        /// names. Their state entries are still kept apart because Key includes the zone.
        /// </summary>
        static (string, string, PlaceTier)[] VillagePlaces() =>
            new[]
            {
                ("The village's north granary.", "granary", PlaceTier.Vital),
                ("The village's south granary.", "granary", PlaceTier.Vital),
                ("The village well.", "well", PlaceTier.Vital),
                ("The mill.", "mill", PlaceTier.HomesTrade),
                ("The farm.", "farm", PlaceTier.Land),
                ("The village gate.", "gate", PlaceTier.Vital),
            };

        /// <summary>
        /// Every zone not named above, Harbour included, falls to the last arm.
        /// </summary>
        public static string ZoneLine(BattleZone z) => z switch
        {
            BattleZone.Castle => "The castle.",
            BattleZone.City => "The city.",
            BattleZone.EastVillage => "The east village.",
            BattleZone.WestVillage => "The west village.",
            _ => "The harbour.",
        };

        /// <summary>
        /// Entries are keyed by Key, and an entry exists only once State has been asked for that
        /// place. HeldCount and GiveAccount therefore see only places that have been touched.
        /// </summary>
        public static readonly Dictionary<string, PlaceState> States = new();
        /// <summary>
        /// Account lines in the order they happened. Penalties carry negative points and rewards
        /// positive ones.
        /// </summary>
        public static readonly List<AccountLine> Account = new();
        public static bool GroundWon;
        public static bool AccountGiven;
        /// <summary>
        /// Compared with UnityEngine.Time.time, so this is seconds since the game started, not a
        /// delay.
        /// </summary>
        public static float NextRaidAt;
        // Read once: -battlefast shortens the raid clocks.
        public static readonly bool Fast =
            Array.IndexOf(Environment.GetCommandLineArgs(), "-battlefast") >= 0;

        /// <summary>
        /// The zone's integer value, a bar, then the name. The same village place name in the east
        /// and the west village therefore yields two keys.
        /// </summary>
        static string Key(BattleZone z, string name) => ((int)z) + "|" + name;

        public static PlaceState State(BattleZone z, string name)
        {
            // Creates and stores a fresh state on first lookup. Every caller gets the stored
            // object back, so changes made through it persist.
            if (!States.TryGetValue(Key(z, name), out var s))
                States[Key(z, name)] = s = new PlaceState { Zone = (int)z, Name = name };
            return s;
        }

        public static PlaceTier TierOf(BattleZone z, string name)
        {
            // The live places of the current battle scene win, but only when the asked zone is the
            // one the player is in. Otherwise the catalogue is used, and an unknown name counts as
            // Vital.
            foreach (var p in MiririxBattle.Places)
                if (p.Name == name && MiririxBattle.Zone == z) return p.Tier;
            if (Catalog.TryGetValue(z, out var list))
                foreach (var e in list) if (e.name == name) return e.tier;
            return PlaceTier.Vital;
        }

        /// <summary>
        /// The default arm covers every tier not named here, so any such tier weighs a quarter.
        /// </summary>
        public static float TierMult(PlaceTier t) => t switch
        {
            PlaceTier.Castle => 2.0f,
            PlaceTier.Vital => 1.0f,
            PlaceTier.HomesTrade => 0.5f,
            _ => 0.25f, // land and woodland
        };

        // Seven random places are already held by the enemy when the
        // battle starts.
        public static void Begin()
        {
            // Clearing happens before Hold, so the places marked held start from fresh state
            // rather than from a previous battle.
            States.Clear();
            Account.Clear();
            GroundWon = false;
            AccountGiven = false;
            // The player's own men hold their posts before the enemy
            // arrives.
            MiririxArmy.Clear();
            MiririxArmy.EnsureGarrison();
            // Three, one, one and two make the seven places. The castle starts with none held.
            Hold(BattleZone.City, 3); // of the city's 13 places
            Hold(BattleZone.EastVillage, 1); // 6 each
            Hold(BattleZone.WestVillage, 1);
            Hold(BattleZone.Harbour, 2); // of 8
            // The first raid comes 30 s after the start with -battlefast, otherwise somewhere
            // between 150 and 210 s.
            NextRaidAt = UnityEngine.Time.time +
                         (Fast ? 30f : UnityEngine.Random.Range(150f, 210f));
        }

        /// <summary>
        /// Marks up to count distinct places in zone z as held by three of the enemy.
        /// </summary>
        static void Hold(BattleZone z, int count)
        {
            // Never a gate, the docks or the bridge.
            var pool = new List<(string name, string kind, PlaceTier tier)>(Catalog[z]);
            // Filtering a copy leaves the catalogue itself untouched.
            pool.RemoveAll(e => e.kind is "gate" or "docks" or "bridge");
            // Stops early if the zone has fewer eligible places than asked.
            for (int i = 0; i < count && pool.Count > 0; i++)
            {
                int k = UnityEngine.Random.Range(0, pool.Count);
                State(z, pool[k].name).Holders = 3;
                UnityEngine.Debug.Log($"[WAR] the enemy holds {pool[k].name} ({z})");
                // Removing the pick keeps the same place from being chosen twice.
                pool.RemoveAt(k);
            }
        }

        /// <summary>
        /// A destroyed place is never counted, even if its holder count were left above zero.
        /// CheckGroundWon relies on this count reaching zero.
        /// </summary>
        public static int HeldCount()
        {
            int n = 0;
            foreach (var s in States.Values) if (s.Holders > 0 && !s.Destroyed) n++;
            return n;
        }

        // Damage a place. The first hit on each place by the player,
        // and the first by his men, costs most; later hits cost a
        // little. Damage done while dislodging the enemy is pardoned.
        public static void Damage(BattleZone z, string place, DamageCause cause,
                                  bool serious, bool fire = false)
        {
            // Damage to a destroyed place is ignored entirely, with no health change and no
            // penalty.
            var s = State(z, place);
            if (s.Destroyed) return;
            var tier = TierOf(z, place);
            // Fire takes 25 health, a serious hit 12 and anything else 5.
            s.Health -= fire ? 25 : serious ? 12 : 5;
            // Only the first fire sets the burning flag and records who caused it. Later fires
            // keep the first cause.
            if (fire && !s.Burning) { s.Burning = true; s.BurnCause = (int)cause; }
            // BattleDirector hears about damage only in the zone the player is standing in during
            // the battle. Damage in other zones is silent apart from logs and messengers.
            bool here = MiririxBattle.Zone == z && MiririxBattle.InBattle;
            if (here) BattleDirector.DamageAt(place, serious || fire);
            // The pattern binds first, so this reads as Enemy or Soldier, and the place is held.
            // The player and both spy causes are never pardoned. Enemy damage never reaches the
            // penalty branch through the next test.
            bool dislodging = cause is DamageCause.Enemy or DamageCause.Soldier && s.Holders > 0;
            if (cause != DamageCause.Enemy && !dislodging)
            {
                // Spies share the soldiers' first-hit flag. A spy's fire after a soldier's hit
                // therefore counts as a later hit.
                bool first = cause == DamageCause.Player ? !s.PlayerHit : !s.SoldierHit;
                if (cause == DamageCause.Player) s.PlayerHit = true; else s.SoldierHit = true;
                // 2000 for the player's first hit on a place, 1000 for a
                // soldier's first hit on it; later hits cost 100 when
                // serious or fire, else 50. Named places weigh more:
                // 2.0 castle, 1.0 vital places, 0.5 homes and trade,
                // 0.25 land and woodland. A spy among the elite costs
                // half as much again.
                int basePenalty = first ? (cause == DamageCause.Player ? 2000 : 1000)
                                        : serious || fire ? 100 : 50;
                // Example: the player's first swing at the castle gate costs 2000 × 2.0 = 4000. An
                // elite spy's first fire on a city granary costs 1000 × 1.0 × 1.5 = 1500. A
                // soldier's later serious hit on the mill costs 100 × 0.5 = 50.
                int loss = UnityEngine.Mathf.RoundToInt(basePenalty * TierMult(tier)
                    * (cause == DamageCause.EliteSpy ? 1.5f : 1f));
                Protagonist.Score -= loss;
                var who = cause switch
                {
                    DamageCause.Player => "You damaged",
                    DamageCause.Soldier => "Your soldiers damaged",
                    DamageCause.Spy => "A spy in your ranks set fire to",
                    _ => "A spy among your elite set fire to",
                };
                // "The castle gate." becomes "You damaged the castle gate" in the account.
                Account.Add(new AccountLine { Text = who + " " + place.TrimEnd('.').ToLowerInvariant(), Points = -loss });
                UnityEngine.Debug.Log($"[WAR] {who} {place} ({z}): -{loss} (first {first}, tier {tier}) -> score {Protagonist.Score}");
                // Large losses are spoken: "minus", then the loss.
                if (loss >= 1000)
                {
                    // Only first hits can reach this threshold. A soldier's first hit on the mill
                    // (500) is not spoken, while the player's first hit there (1000) is. The
                    // largest later hit, 100 × 2.0 × 1.5 = 300, never is.
                    var w = new List<string> { who + ".", place, "Minus" };
                    w.AddRange(NumberSpeech.Words(loss));
                    w.Add("points.");
                    Speech.SayUrgentParts(w.ToArray());
                }
            }
            else if (dislodging)
                UnityEngine.Debug.Log($"[WAR] {cause} damage to {place} while dislodging the enemy: pardoned");
            // Destruction clamps health at zero, puts out the fire and clears the enemy.
            // Destroying a held place therefore also counts towards winning, which is why
            // CheckGroundWon follows.
            if (s.Health <= 0)
            {
                s.Health = 0;
                s.Destroyed = true;
                s.Burning = false;
                s.Holders = 0;
                UnityEngine.Debug.Log($"[WAR] {place} ({z}) is destroyed");
                if (here) Speech.SayUrgentParts(place, "Destroyed.");
                CheckGroundWon();
            }
        }

        /// <summary>
        /// Matches the kind of a live battle place. Farms, docks, ships, bridges and any kind not
        /// listed can never be struck by a swing or a stray arrow.
        /// </summary>
        static bool IsBuilding(BattlePlace p) => p.Kind is
            "granary" or "armoury" or "stables" or "store" or "town hall" or "warehouse"
            or "apothecary" or "bell tower" or "lighthouse" or "bank" or "mill"
            or "gate" or "well" or "harbourmaster";

        // The player's swing hits a building he is next to and
        // facing. Nothing there: the game does not know.
        public static void PlayerSwungAtNothing(UnityEngine.Transform player)
        {
            if (!MiririxBattle.InBattle) return;
            foreach (var p in MiririxBattle.Places)
            {
                if (!IsBuilding(p)) continue;
                // Height is ignored, so only the flat distance and bearing matter.
                var d = p.Pos - player.position; d.y = 0;
                if (d.magnitude > 3.5f) continue;
                // Within 3.5 m and 40° of facing, the first match in the order of Places is
                // struck, not the nearest one. At most one building takes the blow.
                if (UnityEngine.Vector3.Angle(player.forward, d) > 40f) continue;
                UnityEngine.Debug.Log("[WAR] your swing strikes " + p.Name);
                Damage(MiririxBattle.Zone, p.Name, DamageCause.Player, serious: false);
                return;
            }
        }

        // An arrow that hit nothing: the nearest building within a
        // narrow cone of its flight takes it.
        public static void ArrowMissed(UnityEngine.Vector3 origin, UnityEngine.Vector3 dir, float range)
        {
            if (!MiririxBattle.InBattle) return;
            BattlePlace best = null;
            // Starts 15 m beyond the arrow's range and shrinks to each match, so the nearest
            // building inside the cone wins.
            float bestDist = range + 15f;
            foreach (var p in MiririxBattle.Places)
            {
                if (!IsBuilding(p)) continue;
                var d = p.Pos - origin; d.y = 0;
                float along = d.magnitude;
                if (along > bestDist) continue;
                // The cone widens close in: atan2(6, along) converted to degrees. That is 45° at 6
                // m and about 5.7° at 60 m. Beyond about 86 m the 4° floor applies.
                if (UnityEngine.Vector3.Angle(dir, d) > UnityEngine.Mathf.Max(4f, UnityEngine.Mathf.Atan2(6f, along) * 57.295776f)) continue;
                bestDist = along; best = p;
            }
            if (best == null) return;
            UnityEngine.Debug.Log("[WAR] your arrow strikes " + best.Name);
            Damage(MiririxBattle.Zone, best.Name, DamageCause.Player, serious: false);
        }

        /// <summary>
        /// Every reward is spoken, however small, unlike penalties, which are spoken only from 1000
        /// up.
        /// </summary>
        public static void Reward(int pts, string text)
        {
            Protagonist.Score += pts;
            Account.Add(new AccountLine { Text = text, Points = pts });
            var w = new List<string> { "Plus" };
            w.AddRange(NumberSpeech.Words(pts));
            w.Add("points.");
            Speech.SayUrgentParts(w.ToArray());
            UnityEngine.Debug.Log($"[WAR] reward +{pts}: {text} -> score {Protagonist.Score}");
        }

        // Liberated: 300 for a place freed before it was damaged,
        // 150 for one freed part way.
        public static void Liberated(BattleZone z, string place)
        {
            var s = State(z, place);
            // A place that is not held gives nothing. Calling this twice for the same place
            // rewards only once.
            if (s.Holders <= 0) return;
            bool raid = s.Raid;
            s.Holders = 0;
            s.Raid = false;
            Speech.SayUrgentParts("The enemy is driven out of", place);
            // A damaged place earns 150 only while it still stands. A destroyed one earns no
            // reward line.
            if (!s.Damaged)
                Reward(300, "drove the enemy from " + place.TrimEnd('.').ToLowerInvariant() + " before it was damaged");
            else if (!s.Destroyed)
                Reward(150, "stopped the enemy part way at " + place.TrimEnd('.').ToLowerInvariant());
            UnityEngine.Debug.Log($"[WAR] {place} ({z}) is free (raid {raid})");
            CheckGroundWon();
        }

        public static void CheckGroundWon()
        {
            // Runs its body at most once per battle, only during the battle, and only when
            // HeldCount is zero.
            if (GroundWon || !MiririxBattle.InBattle || HeldCount() > 0) return;
            GroundWon = true;
            UnityEngine.Debug.Log("[WAR] every place is free: the ground battle is won");
            Speech.SayUrgent("Miririx is free of the enemy. The Boss has fled to the top of the tower. The tower door at the castle will take you to him.");
            BattleDirector.Instance?.GiveAccountSoon();
        }

        public static void GiveAccount()
        {
            // The account is given once. Later calls, including after a restore with the flag
            // saved as set, do nothing.
            if (AccountGiven) return;
            AccountGiven = true;
            int loss = 0, gain = 0;
            var sb = new System.Text.StringBuilder("The account of the battle:\n");
            foreach (var l in Account)
            {
                // Penalties are summed as a positive total. Example: lines of −4000, −50 and +300
                // give "Penalties -4050, rewards +300".
                if (l.Points < 0) loss -= l.Points; else gain += l.Points;
                sb.Append($"{l.Text}: {(l.Points > 0 ? "+" : "")}{l.Points}\n");
            }
            int hit = 0, gone = 0;
            // Counts only places with state entries. A destroyed place counts as destroyed and
            // never also as damaged.
            foreach (var s in States.Values)
                if (s.Destroyed) gone++;
                else if (s.Damaged) hit++;
            sb.Append($"Penalties -{loss}, rewards +{gain}. Places damaged {hit}, destroyed {gone}.");
            Speech.FireSubtitleOnly(sb.ToString(), true, "", 14f);
            // Spoken: the penalties and rewards as figures, then the
            // places.
            var aw = new List<string> { "The account of the battle.", "Penalties." };
            aw.AddRange(NumberSpeech.Words(loss));
            aw.Add("points.");
            aw.Add("Rewards.");
            aw.AddRange(NumberSpeech.Words(gain));
            aw.Add("points.");
            aw.Add("Places damaged.");
            aw.AddRange(NumberSpeech.Words(hit));
            aw.Add("Places destroyed.");
            aw.AddRange(NumberSpeech.Words(gone));
            Speech.SayUrgentParts(aw.ToArray());
            UnityEngine.Debug.Log("[WAR] " + sb.ToString().Replace("\n", " | "));
        }

        // The enemy's raid clock: now and then a place that is still
        // free is raided.
        public static void TickRaids(BattleDirector host)
        {
            // The early return comes before rescheduling. Once the ground is won, the clock simply
            // stops.
            if (GroundWon || UnityEngine.Time.time < NextRaidAt) return;
            NextRaidAt = UnityEngine.Time.time + (Fast ? 60f : UnityEngine.Random.Range(120f, 190f));
            // Pick a place neither destroyed nor held by the enemy, anywhere.
            BattleZone[] zs = MiririxBattle.AllZones;
            // The zone is chosen first and the place second. If the chosen zone has no free place,
            // this tick passes without a raid until the next clock.
            BattleZone z = zs[UnityEngine.Random.Range(0, zs.Length)];
            var pool = new List<(string name, string kind, PlaceTier tier)>(Catalog[z]);
            // Unlike Hold, gates, docks and the bridge may be raided here. Calling State creates
            // entries for every place looked at.
            pool.RemoveAll(e => State(z, e.name).Destroyed || State(z, e.name).Holders > 0);
            if (pool.Count == 0) return;
            string name = pool[UnityEngine.Random.Range(0, pool.Count)].name;
            UnityEngine.Debug.Log($"[WAR] a raid on {name} ({z})");
            if (z == MiririxBattle.Zone)
            {
                // A raid in the player's own zone is played out by the host, and nothing further
                // is settled here.
                host.RaidHere(name);
                return;
            }
            // Not the player's zone: the garrison there settles it and a
            // messenger brings the news.
            host.StartCoroutine(RaidElsewhere(z, name));
        }

        /// <summary>
        /// Settles a raid the player is not present for. A messenger warns at once, and the raid is
        /// decided 25 s later unless he has come to that zone by then.
        /// </summary>
        static System.Collections.IEnumerator RaidElsewhere(BattleZone z, string place)
        {
            BattleDirector.Messenger(ZoneLine(z), place, "Under attack.");
            yield return new UnityEngine.WaitForSeconds(25f);
            if (MiririxBattle.Zone == z) yield break; // he is there now
            // Elite troops in the zone count double. Example: two posted at the place and one
            // elite gives 4, which beats 3 or 4 raiders but not 5 or 6.
            int soldiers = MiririxArmy.CountAt(z, place) + MiririxArmy.EliteIn(z) * 2;
            // The integer overload excludes the upper bound, so 3 to 6 raiders.
            int raiders = UnityEngine.Random.Range(3, 7);
            var s = State(z, place);
            if (soldiers >= raiders)
            {
                // A successful defence has a 40% chance of costing one man. He is the first post
                // found in the zone that is either at this place or has a key of 10 or more.
                if (UnityEngine.Random.value < 0.4f)
                    foreach (var e in MiririxArmy.Posts)
                        if (e.Value.Zone == (int)z && (e.Value.Place == place || e.Key >= 10))
                        { MiririxArmy.Casualty(e.Key); break; }
                BattleDirector.Messenger(ZoneLine(z), place, "Your guards drove them off.");
                UnityEngine.Debug.Log($"[WAR] raid on {place} ({z}) driven off ({soldiers} guards v {raiders})");
                yield break;
            }
            // A lost defence costs every post at the place itself.
            foreach (var e in MiririxArmy.Posts)
                if (e.Value.Zone == (int)z && e.Value.Place == place) MiririxArmy.Casualty(e.Key);
            // The Enemy cause charges the player nothing. Two serious hits take 24 health, and
            // there is a 40% chance of a further 25 from fire.
            Damage(z, place, DamageCause.Enemy, serious: true);
            Damage(z, place, DamageCause.Enemy, serious: true);
            if (UnityEngine.Random.value < 0.4f)
                Damage(z, place, DamageCause.Enemy, serious: true, fire: true);
            // The fire is put out whether or not it was set, so a raided place is left unburning.
            s.Burning = false;
            if (s.Destroyed) { BattleDirector.Messenger(ZoneLine(z), place, "It was burnt to the ground."); yield break; }
            // The Raid flag is what Liberated reports when this place is later freed.
            s.Holders = 3;
            s.Raid = true;
            BattleDirector.Messenger(ZoneLine(z), place, "It was damaged.", "The enemy holds it.");
            UnityEngine.Debug.Log($"[WAR] raid on {place} ({z}) succeeded ({soldiers} guards v {raiders}); the enemy holds it");
        }

        // ---- save -------------------------------------------------

        [Serializable]
        public sealed class Snapshot
        {
            /// <summary>
            /// A value of -1 in from stands for no previous zone, matching how Save and Restore
            /// treat it.
            /// </summary>
            public bool inBattle, groundWon, accountGiven, noFire;
            public int zone, order, from = -1;
            public List<PlaceState> places = new();
            public List<Soldier> soldiers = new();
            public List<GroupPost> posts = new();
            public List<AccountLine> account = new();
        }

        /// <summary>
        /// System.Text.Json skips public fields unless IncludeFields is set. Snapshot and its lists
        /// are all fields.
        /// </summary>
        static readonly JsonSerializerOptions Json = new() { IncludeFields = true };

        public static string Save()
        {
            // Outside a battle there is nothing to save, and Restore treats null or empty text as
            // no battle.
            if (!MiririxBattle.InBattle) return null;
            var s = new Snapshot
            {
                inBattle = true,
                groundWon = GroundWon,
                accountGiven = AccountGiven,
                noFire = MiririxArmy.NoFire,
                zone = (int)MiririxBattle.Zone,
            };
            s.from = MiririxBattle.From.HasValue ? (int)MiririxBattle.From.Value : -1;
            s.order = (int)MiririxArmy.Order;
            s.places.AddRange(States.Values);
            s.soldiers.AddRange(MiririxArmy.Soldiers);
            s.posts.AddRange(MiririxArmy.Posts.Values);
            s.account.AddRange(Account);
            return JsonSerializer.Serialize(s, Json);
        }

        public static void Restore(string json)
        {
            // The flag is cleared first, so empty text, a non-battle snapshot or a parse failure
            // leaves the game outside a battle.
            MiririxBattle.InBattle = false;
            if (string.IsNullOrEmpty(json)) return;
            try
            {
                var s = JsonSerializer.Deserialize<Snapshot>(json, Json);
                if (s == null || !s.inBattle) return;
                MiririxBattle.InBattle = true;
                MiririxBattle.Zone = (BattleZone)s.zone;
                MiririxBattle.From = s.from >= 0 ? (BattleZone?)s.from : null;
                GroundWon = s.groundWon;
                AccountGiven = s.accountGiven;
                States.Clear();
                // Keys are rebuilt from each saved place's own zone and name, the same way State
                // builds them.
                foreach (var p in s.places) States[Key((BattleZone)p.Zone, p.Name)] = p;
                MiririxArmy.Clear();
                MiririxArmy.Soldiers.AddRange(s.soldiers);
                foreach (var p in s.posts) MiririxArmy.Posts[p.Group] = p;
                // Each soldier's StrikeAt is reset to -1 instead of keeping the saved value.
                foreach (var m in MiririxArmy.Soldiers) m.StrikeAt = -1f;
                MiririxArmy.Order = (CompanyOrder)s.order;
                MiririxArmy.NoFire = s.noFire;
                Account.Clear();
                Account.AddRange(s.account);
                // The raid clock is not saved. It restarts from now in the 120 to 190 s range,
                // without the -battlefast timing.
                NextRaidAt = UnityEngine.Time.time + UnityEngine.Random.Range(120f, 190f);
                UnityEngine.Debug.Log($"[WAR] restored the battle: zone {MiririxBattle.Zone}, {HeldCount()} places held, {MiririxArmy.Count()} soldiers");
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning("[WAR] could not restore the battle: " + ex.Message);
            }
        }

        /// <summary>
        /// Clears the battle without posting a garrison, holding places or setting the raid clock.
        /// Begin does that when a battle starts.
        /// </summary>
        public static void ResetForNewGame()
        {
            MiririxBattle.InBattle = false;
            MiririxBattle.FinaleActive = false;
            States.Clear();
            Account.Clear();
            MiririxArmy.Clear();
            GroundWon = false;
            AccountGiven = false;
        }
    }
}
