/*
 * Runs the fighting around the player while a battle lasts. Start claims the static Instance,
 * preloads models, puts a gang at each enemy-held place still standing, spawns the visible
 * soldiers, and announces how many places are held. Update then drives everything on timers:
 * BattleWar raids every frame, fires and agents each second, spies every two seconds, the company
 * every three and raiders every eight. Gangs are kept by place name; when one resolves, its place
 * is either liberated or the gang re-forms 20 seconds later. The public methods are the outside
 * hooks: raids, fires, confronting, messengers and the closing account.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

using PathwayToMiririx.Accessibility;
using PathwayToMiririx.Audio;

namespace PathwayToMiririx.Game
{
    /// <summary>
    /// The war while a battle runs: gangs raid and linger, the company fights beside the
    /// player, the garrisons hold their places, fires start and are put out, and spies
    /// wait their moment.
    /// </summary>
    public sealed class BattleDirector : MonoBehaviour
    {
        /// <summary>
        /// Set at the start of Start, before any wait, and cleared in OnDestroy only if it still
        /// points here. Messenger checks it to decide between a delayed report and immediate
        /// speech.
        /// </summary>
        public static BattleDirector Instance { get; private set; }

        private BattleZone _zone;
        /// <summary>
        /// At most one live gang per place name. OnGangResolved removes the entry, and SpawnGang
        /// refuses to add a second while a live one stands.
        /// </summary>
        private readonly Dictionary<string, CroniesGang> _gangs = new Dictionary<string, CroniesGang>();
        /// <summary>
        /// Time.time when TickFires first saw each place burning, for the 25-second guard rule.
        /// Entries are added and removed together with those in _fires.
        /// </summary>
        private readonly Dictionary<string, float> _burnSince = new Dictionary<string, float>();
        private readonly Dictionary<string, GameObject> _fires = new Dictionary<string, GameObject>();
        /// <summary>
        /// Due times in Time.time for Update's timed ticks. They start at zero, so each tick first
        /// runs on the first Update that finds a player.
        /// </summary>
        private float _nextCombat, _nextSpies, _nextSecond, _nextLoot;
        private Transform _player;
        /// <summary>
        /// Every SoldierAgent this director has spawned. Destroyed ones are purged each second by
        /// TickAgents.
        /// </summary>
        private readonly List<SoldierAgent> _agents = new List<SoldierAgent>();

        // Chances per order: (hit a foe, hit a place)
        private static readonly Dictionary<CompanyOrder, (float, float)> OrderOdds = new Dictionary<CompanyOrder, (float, float)>
        {
            { CompanyOrder.Careful, (0.25f, 0.03f) },
            { CompanyOrder.Follow, (0.35f, 0.08f) },
            { CompanyOrder.Storm, (0.55f, 0.20f) },
            { CompanyOrder.Hold, (0.30f, 0.05f) },
        };

        /// <summary>
        /// Outside a battle nothing is added. Otherwise the new component's Start does all the
        /// setup.
        /// </summary>
        public static void Attach(GameObject host)
        {
            if (!MiririxBattle.InBattle) return;
            host.AddComponent<BattleDirector>();
        }

        /// <summary>
        /// A coroutine, so setup is staged over time. The first part runs at once, gangs and agents
        /// appear half a second later, and the spoken count follows five seconds after that.
        /// </summary>
        private System.Collections.IEnumerator Start()
        {
            Instance = this;
            _zone = MiririxBattle.Zone;

            // The battle needs the quests' gang code: every soldier counts, and a gang
            // beaten confirms a Cronie.
            CroniesGang.MustFightAll = true;

            BribableMinion.PreloadModels();
            AnimatedModel.Preload(
                new[]
                {
                    "Characters/Body/Superhero_Male_FullBody.gltf",
                    "Characters/Outfits/Male_Ranger.gltf",
                    "Characters/Hair/Hair_Buzzed.gltf"
                },
                new[] { "Characters/Anims/UAL1_Standard.glb", "Characters/Anims/UAL2_Standard.glb" },
                new[] { "Characters/Body/Superhero_Male_FullBody.gltf" });
            MiririxArmy.EnsureGarrison();

            GameObject playerObject = GameObject.FindGameObjectWithTag("Player");
            if (playerObject != null) _player = playerObject.transform;
            // The Hold order centres the company's fight on HoldAt. It starts at the player's
            // position, or the origin if no object is tagged Player.
            MiririxArmy.HoldAt = _player != null ? _player.position : Vector3.zero;

            // The first spawn waits a heartbeat so the scene settles.
            yield return new WaitForSeconds(0.5f);
            // Only places with holders that are not destroyed get a gang. The place's Raid flag
            // decides whether the gang is logged as raiding or sheltering.
            foreach (BattlePlace p in MiririxBattle.Places)
            {
                PlaceState st = BattleWar.State(_zone, p.Name);
                if (st.Holders > 0 && !st.Destroyed) SpawnGang(p, st.Raid);
            }

            // The soldiers themselves stand in the field (SoldierAgents).
            SpawnAgents();

            // This count ignores Destroyed, so it can exceed the number of gangs spawned above.
            int held = 0;
            foreach (BattlePlace p in MiririxBattle.Places)
            {
                if (BattleWar.State(_zone, p.Name).Holders > 0) held++;
            }
            Debug.Log($"[WAR] {_zone}: {held} place(s) held by the enemy, {_agents.Count} soldiers seen, {MiririxArmy.Count(-1)} in the army");

            if (held > 0)
            {
                yield return new WaitForSeconds(5f);
                // For more than one place, the count is spoken as the first part that
                // NumberSpeech.Words returns for it, between two fixed phrases.
                Speech.SayUrgentParts(held == 1
                    ? new[] { "The enemy holds one place here." }
                    : new[] { "The enemy holds", Accessibility.NumberSpeech.Words(held)[0], "places here." });
            }
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
            // Spies who have not struck start their fuse anew in the next battle.
            foreach (Soldier s in MiririxArmy.Soldiers)
            {
                // A StrikeAt below zero tells TickSpies to draw a fresh fuse. Spies that already
                // struck keep their state.
                if (s.Kind == SoldierKind.Spy && !s.Struck) s.StrikeAt = -1f;
            }
        }

        private void Update()
        {
            // Until Start has found a Player-tagged object, or once the battle is over, no tick
            // runs.
            if (_player == null || !MiririxBattle.InBattle) return;
            BattleWar.TickRaids(this);
            if (Time.time >= _nextSecond)
            {
                // Each due time is reset from the current time, not from the previous due time. A
                // long frame therefore delays the next tick rather than running missed ones.
                _nextSecond = Time.time + 1f;
                TickFires();
                TickAgents();
            }
            if (Time.time >= _nextLoot)
            {
                _nextLoot = Time.time + 8f;
                TickRaiders();
            }
            if (Time.time >= _nextCombat)
            {
                _nextCombat = Time.time + 3f;
                TickCompany();
            }
            if (Time.time >= _nextSpies)
            {
                _nextSpies = Time.time + 2f;
                TickSpies();
            }
        }

        /// <summary>
        /// A linear search by exact name that returns the first match, or null. Every caller checks
        /// for null.
        /// </summary>
        private BattlePlace Find(string name)
        {
            foreach (BattlePlace p in MiririxBattle.Places)
            {
                if (p.Name == name) return p;
            }
            return null;
        }

        /// <summary>One gang at a place; it lingers as long as the battle runs.</summary>
        private void SpawnGang(BattlePlace place, bool raid)
        {
            // Unity's null comparison treats a destroyed gang as null, so a stale entry is
            // replaced rather than blocking a new gang.
            if (_gangs.TryGetValue(place.Name, out CroniesGang existing) && existing != null) return;
            GameObject host = new GameObject("BattleGang_" + place.Name);
            host.transform.position = place.Pos;
            CroniesGang gang = host.AddComponent<CroniesGang>();
            gang.LingerSeconds = 1000000f;
            // Three minions, each a dwarf or an elf at random; a beaten one may be
            // persuaded (BribableMinion).
            Vector3[] offsets =
            {
                Vector3.zero, new Vector3(-1.6f, 0f, -1.2f), new Vector3(1.6f, 0f, -1.2f)
            };
            // Slot 0 stands on the place and becomes the leader. Slots 1 and 2 stand 1.6 to either
            // side and 1.2 behind it.
            for (int i = 0; i < 3; i++)
            {
                GameObject f = new GameObject($"BattleCrony_{i}");
                f.transform.SetParent(host.transform);
                f.transform.position = place.Pos + offsets[i];
                BribableMinion m = f.AddComponent<BribableMinion>();
                m.Kind = UnityEngine.Random.value < 0.5f
                    ? BribableMinion.Race.Dwarf
                    : BribableMinion.Race.Elf;
                m.Gang = gang;
                gang.Register(m, leader: i == 0);
            }
            // Copied into a local so the handler keeps the place name it was created for.
            string where = place.Name;
            gang.Resolved += beaten => OnGangResolved(where, beaten);
            _gangs[place.Name] = gang;
            Debug.Log("[WAR] a gang " + (raid ? "raids" : "shelters in") + " " + place.Name);
        }

        /// <summary>
        /// The entry is removed first, so a later SpawnGang at this place is not blocked by the
        /// resolved gang. A beaten gang frees the place; otherwise a respawn is scheduled.
        /// </summary>
        private void OnGangResolved(string place, bool beaten)
        {
            _gangs.Remove(place);
            if (beaten)
            {
                BattleWar.Liberated(_zone, place);
                return;
            }
            // A gang that was not beaten re-forms after a pause.
            StartCoroutine(Respawn(place));
        }

        /// <summary>
        /// The state is read again after the pause, because the place may have been freed or
        /// destroyed meanwhile. If this component is destroyed first, the coroutine stops and no
        /// gang returns.
        /// </summary>
        private System.Collections.IEnumerator Respawn(string place)
        {
            yield return new WaitForSeconds(20f);
            PlaceState st = BattleWar.State(_zone, place);
            BattlePlace p = Find(place);
            if (p != null && st.Holders > 0 && !st.Destroyed) SpawnGang(p, st.Raid);
        }

        /// <summary>A messenger reports a raid: three attack the place at once.</summary>
        public void RaidHere(string placeName)
        {
            // An unknown place name is ignored without any speech.
            BattlePlace p = Find(placeName);
            if (p == null) return;
            PlaceState st = BattleWar.State(_zone, placeName);
            // The state is set and the raid announced even when a gang already stands there. In
            // that case SpawnGang returns early and the existing gang stays.
            st.Holders = 3;
            st.Raid = true;
            SpawnGang(p, raid: true);
            Speech.SayUrgentParts("Raiders attack", placeName);
        }

        /// <summary>Enemies loot and burn: a gang raiding at a place damages it now and
        /// then; guards meeting the raid may fell an enemy or lose one of their own.</summary>
        private void TickRaiders()
        {
            // Loops over a copy, so entries removed while it runs, as OnGangResolved does, do not
            // break the loop.
            foreach (KeyValuePair<string, CroniesGang> kv in new List<KeyValuePair<string, CroniesGang>>(_gangs))
            {
                CroniesGang gang = kv.Value;
                if (gang == null || gang.Leader == null) continue;
                PlaceState st = BattleWar.State(_zone, kv.Key);
                // Guards are the soldiers posted at this place plus the elite in the zone. The
                // clash chance is guards times 0.06, capped at 0.5: four guards give 0.24, and
                // nine or more hit the cap.
                int guards = MiririxArmy.CountAt(_zone, kv.Key) + MiririxArmy.EliteIn(_zone);
                if (guards > 0 && UnityEngine.Random.value < Mathf.Min(0.5f, guards * 0.06f))
                {
                    // The guards meet the raid: a clash, and sometimes an enemy falls.
                    Audio.SwordClash.PlayFrom(gang.Leader.transform.position);
                    // A clash fells the leader 35% of the time. Otherwise a fresh roll of 15% may
                    // cost a guard, and the line is spoken only if Casualty actually returned a
                    // soldier.
                    if (UnityEngine.Random.value < 0.35f) gang.Leader.ApplyDamage(999);
                    else if (UnityEngine.Random.value < 0.15f && MiririxArmy.Casualty(GuardGroupAt(kv.Key)) != null)
                    {
                        Speech.Say("One of your guards falls.");
                    }
                }
                else if (st.Raid && gang.CurrentState != CroniesGang.State.Hostile)
                {
                    // Reached both when there are no guards and when the clash roll failed. The
                    // place is damaged only by a raiding gang that is not in its Hostile state,
                    // with 40% odds of serious damage and 25% odds of fire.
                    BattleWar.Damage(_zone, kv.Key, DamageCause.Enemy,
                        serious: UnityEngine.Random.value < 0.4f,
                        fire: UnityEngine.Random.value < 0.25f);
                }
            }
        }

        /// <summary>
        /// Returns the first post in this zone, in the dictionary's order, that either guards this
        /// place or has a key of 10 or more, and still has soldiers. If none does, it returns 0,
        /// the group that Pick and Count use for the company.
        /// </summary>
        private int GuardGroupAt(string place)
        {
            foreach (KeyValuePair<int, GroupPost> kv in MiririxArmy.Posts)
            {
                if (kv.Value.Zone != (int)_zone) continue;
                if (kv.Value.Place == place || kv.Key >= 10)
                {
                    if (MiririxArmy.Count(kv.Key) > 0) return kv.Key;
                }
            }
            return 0;
        }

        /// <summary>The surrounding fight: the company strikes a gang close to the
        /// player (or in its held spot for Hold), and may strike back at the walls.</summary>
        private void TickCompany()
        {
            // No fight happens while group 0, the company, has no soldiers.
            if (MiririxArmy.Count(0) == 0) return;
            // Under Hold the company fights within 10 of HoldAt; under any other order, within 14
            // of the player.
            Vector3 center = MiririxArmy.Order == CompanyOrder.Hold ? MiririxArmy.HoldAt : _player.position;
            float range = MiririxArmy.Order == CompanyOrder.Hold ? 10f : 14f;

            BribableMinion target = null;
            float best = range;
            // Picks the nearest live minion closer than the range whose gang is Hostile. If none
            // qualifies, the tick ends.
            foreach (ForestEnemyBase e in ForestEnemyBase.Live)
            {
                if (e is BribableMinion m && !m.IsDead && m.Gang != null
                    && m.Gang.CurrentState == CroniesGang.State.Hostile)
                {
                    float d = MiririxBattle.FlatDistance(m.transform.position, center);
                    if (d < best) { best = d; target = m; }
                }
            }
            if (target == null) return;

            // Each of the four listed orders has an entry. Any other order value would make this
            // indexer throw.
            var odds = OrderOdds[MiririxArmy.Order];
            if (UnityEngine.Random.value < odds.Item1)
            {
                Audio.SwordClash.PlayFrom(target.transform.position);
                target.ApplyDamage(1);
            }
            // And it may hack at the place nearest the foe.
            BattlePlace near = null;
            // Looks for the nearest place within 10 of the foe, skipping roads and courtyards. It
            // is rolled against the second odds even if the foe was not struck.
            float pd = 10f;
            foreach (BattlePlace p in MiririxBattle.Places)
            {
                if (p.Kind == "road" || p.Kind == "courtyard") continue;
                float d = MiririxBattle.FlatDistance(p.Pos, target.transform.position);
                if (d < pd) { pd = d; near = p; }
            }
            if (near != null && UnityEngine.Random.value < odds.Item2)
            {
                // Only Storm does serious damage or can start a fire, and fire needs NoFire off
                // plus a 40% roll. Under Storm a place is hit on 20% of ticks and set alight on
                // 8%.
                bool setFire = MiririxArmy.Order == CompanyOrder.Storm && !MiririxArmy.NoFire
                             && UnityEngine.Random.value < 0.4f;
                BattleWar.Damage(_zone, near.Name, DamageCause.Soldier,
                    serious: MiririxArmy.Order == CompanyOrder.Storm, fire: setFire);
            }
            // Each company tick has a 5% chance of losing a soldier. It is spoken only if Casualty
            // returned one.
            if (UnityEngine.Random.value < 0.05f && MiririxArmy.Casualty(0) != null)
            {
                Speech.Say("One of your soldiers falls.");
            }
        }

        /// <summary>
        /// Runs once per second. A burning place that still stands loses one Health per tick.
        /// </summary>
        private void TickFires()
        {
            foreach (BattlePlace p in MiririxBattle.Places)
            {
                PlaceState st = BattleWar.State(_zone, p.Name);
                if (st.Burning && !st.Destroyed)
                {
                    // The first tick that sees a fire records its start, builds the flames and
                    // sound, and announces it once.
                    if (!_burnSince.ContainsKey(p.Name))
                    {
                        _burnSince[p.Name] = Time.time;
                        _fires[p.Name] = MakeFire(p.Pos);
                        Speech.SayUrgentParts(p.Name, "Is on fire.");
                    }
                    st.Health--;
                    // Guards at the place put the fire out after it has burned more than 25
                    // seconds. A fire seen at 100 s is put out on the first tick after 125 s.
                    if (MiririxArmy.CountAt(_zone, p.Name) > 0 && Time.time - _burnSince[p.Name] > 25f)
                    {
                        st.Burning = false;
                        Speech.SayUrgentParts(p.Name, "Your guards put out the fire.");
                    }
                    if (st.Health <= 0)
                    {
                        BattleWar.Damage(_zone, p.Name, DamageCause.Enemy, serious: true, fire: false);
                    }
                }
                // Cleanup covers a fire put out this tick, one put out elsewhere such as by
                // PutOutFire, and a destroyed place. Destroying the host removes its flames and
                // sound.
                if (!st.Burning || st.Destroyed)
                {
                    if (_fires.TryGetValue(p.Name, out GameObject f))
                    {
                        if (f != null) Destroy(f);
                        _fires.Remove(p.Name);
                        _burnSince.Remove(p.Name);
                    }
                }
            }
        }

        /// <summary>
        /// If the material is missing, no flames are built, but the crackle is still set up on the
        /// host.
        /// </summary>
        private GameObject MakeFire(Vector3 at)
        {
            GameObject host = new GameObject("PlaceFire");
            host.transform.position = at;
            var glow = Resources.Load<Material>("Visual/VillageGlow");
            if (glow != null)
            {
                for (int i = 0; i < 3; i++)
                {
                    GameObject f = new GameObject("Flames");
                    f.transform.SetParent(host.transform, false);
                    // Each of the three bonfires sits at a random offset within 2 on x and z
                    // around the place.
                    f.transform.localPosition = new Vector3(UnityEngine.Random.Range(-2f, 2f), 0f, UnityEngine.Random.Range(-2f, 2f));
                    Scenes.ForestVillages.Bonfire(f.transform, glow);
                }
            }
            // The burning, audible at the place; it stops when the fire is out.
            PlaceSound.Loop(host.transform, "PlaceFire",
                Resources.Load<AudioClip>("Audio/Ambiance/Battle/Fire_Crackle"),
                at + Vector3.up, 0.8f, 4f, 120f, "SFX");
            return host;
        }

        /// <summary>M: your soldiers put out a fire near you. Only a fire the enemy lit
        /// earns a reward.</summary>
        public bool PutOutFire()
        {
            // Acts on the first burning place within 10 of the player, in place order, and ignores
            // Destroyed. The reward text trims trailing periods and lowercases the name, so
            // "Mill." becomes "mill".
            foreach (BattlePlace p in MiririxBattle.Places)
            {
                PlaceState st = BattleWar.State(_zone, p.Name);
                if (!st.Burning || MiririxBattle.FlatDistance(p.Pos, _player.position) > 10f) continue;
                st.Burning = false;
                Speech.SayUrgent("Your soldiers put out the fire.");
                if (st.BurnCause == (int)DamageCause.Enemy) BattleWar.Reward(150, "put out the enemy's fire at " + p.Name.TrimEnd('.').ToLowerInvariant());
                return true;
            }
            Speech.SayUrgent("There is no fire here.");
            return false;
        }

        // ----- The soldiers, seen and walking -----

        private void SpawnAgents()
        {
            // Any earlier agents are destroyed first, so calling this again does not double the
            // soldiers in the field.
            foreach (SoldierAgent a in _agents)
            {
                if (a != null) Destroy(a.gameObject);
            }
            _agents.Clear();

            // The company stands behind you.
            List<Soldier> company = Pick(0, 6);
            // Up to six company soldiers stand three metres behind the player's facing, spread out
            // by Spawn's slot grid.
            for (int i = 0; i < company.Count; i++)
                Spawn(company[i], SoldierAgent.Mode.Company, _player.position - _player.forward * 3f, i);

            // Each guarding group stands where its command was given.
            foreach (KeyValuePair<int, GroupPost> kv in MiririxArmy.Posts)
            {
                if (kv.Value.Zone != (int)_zone) continue;
                // Posts keyed 10 or above are elite. Each elite soldier goes to a random place and
                // uses Elite mode; other posts stand at their own place, and a post whose place is
                // missing is skipped.
                bool posted = kv.Key >= 10;
                Vector3 where = Vector3.zero;
                if (!posted)
                {
                    BattlePlace p = Find(kv.Value.Place);
                    if (p == null) continue;
                    where = p.Pos;
                }
                List<Soldier> guard = Pick(kv.Key, 3);
                for (int i = 0; i < guard.Count; i++)
                {
                    Vector3 at = posted ? MiririxBattle.Places[UnityEngine.Random.Range(0, MiririxBattle.Places.Count)].Pos : where;
                    Spawn(guard[i], posted ? SoldierAgent.Mode.Elite : SoldierAgent.Mode.Post, at, i);
                }
            }
        }

        /// <summary>
        /// Gathers living soldiers of one group, spies first, then TrueBred, then Mercenary, up to
        /// max. A group with two spies and five mercenaries and a max of 3 yields both spies and
        /// one mercenary. TickSpies acts only on spies that have an agent.
        /// </summary>
        private static List<Soldier> Pick(int group, int max)
        {
            var result = new List<Soldier>();
            foreach (SoldierKind kind in new[] { SoldierKind.Spy, SoldierKind.TrueBred, SoldierKind.Mercenary })
            {
                foreach (Soldier s in MiririxArmy.Soldiers)
                {
                    // The full check comes first, so a max of zero returns an empty list.
                    if (result.Count >= max) return result;
                    if (!s.Alive || s.Group != group || s.Kind != kind) continue;
                    result.Add(s);
                }
            }
            return result;
        }

        private void Spawn(Soldier s, SoldierAgent.Mode mode, Vector3 at, int slot)
        {
            GameObject o = new GameObject($"Soldier_{s.Id}");
            // Slots form rows of three, 1.5 apart: x is (slot % 3 - 1) × 1.5, and each row sits
            // 1.5 further back. Slot 4 lands at (0, -1.5) from the anchor.
            o.transform.position = at + new Vector3((slot % 3 - 1) * 1.5f, 0f, (slot / 3) * -1.5f);
            SoldierAgent a = o.AddComponent<SoldierAgent>();
            a.Init(s, mode, at, slot, _player);
            _agents.Add(a);
        }

        private void TickAgents()
        {
            // Drops destroyed agents, then removes the agent of any soldier who died and is not
            // already leaving.
            _agents.RemoveAll(a => a == null);
            foreach (SoldierAgent a in _agents)
            {
                if (!a.S.Alive && !a.Leaving) a.Remove();
            }
        }

        /// <summary>Spies get a fuse, show their tells in its last minute, and strike
        /// when it runs out.</summary>
        private void TickSpies()
        {
            foreach (Soldier s in MiririxArmy.Soldiers)
            {
                // Only living spies that have not struck and are in this zone are considered.
                if (s.Kind != SoldierKind.Spy || s.Struck || !s.Alive) continue;
                if (!MiririxArmy.InZone(s, _zone)) continue;
                // A spy needs a spawned agent in the field; without one, no fuse is set.
                SoldierAgent agent = _agents.Find(a => a != null && a.S == s);
                if (agent == null) continue;

                // A negative StrikeAt means no fuse yet. One is drawn at 70–90 seconds when
                // BattleWar.Fast is set, otherwise 180–600.
                if (s.StrikeAt < 0f)
                {
                    s.StrikeAt = Time.time + (BattleWar.Fast ? UnityEngine.Random.Range(70f, 90f)
                                                             : UnityEngine.Random.Range(180f, 600f));
                    Debug.Log($"[SPY] soldier {s.Id} (group {s.Group}) will strike in {s.StrikeAt - Time.time:0} s");
                }
                else
                {
                    // Tells begin in the last 60 seconds, aimed at TargetFor's place. A 75-second
                    // fuse starts its tells after 15 seconds, and the strike needs tells to be
                    // running.
                    if (Time.time >= s.StrikeAt - 60f && !agent.Telling) agent.BeginTells(TargetFor(agent.transform.position));
                    if (Time.time >= s.StrikeAt && agent.Telling)
                    {
                        // Struck is set first, so this spy is skipped from now on. If no place was
                        // chosen, or it was destroyed, the spy only flees without damage.
                        s.Struck = true;
                        BattlePlace target = agent.TellTarget;
                        if (target != null && !BattleWar.State(_zone, target.Name).Destroyed)
                        {
                            BattleWar.Damage(_zone, target.Name, s.Elite ? DamageCause.EliteSpy : DamageCause.Spy,
                                serious: true, fire: true);
                        }
                        MiririxArmy.Lose(s, "a spy who struck and fled");
                        agent.Flee(); // walks off
                        Debug.Log($"[SPY] soldier {s.Id} set fire to {target?.Name}");
                    }
                }
            }
        }

        /// <summary>The spy's tell: the nearest standing vital place, other than a gate,
        /// bridge, docks or well, to set on fire.</summary>
        private BattlePlace TargetFor(Vector3 from)
        {
            // Finds the nearest vital place that is neither destroyed nor already burning,
            // skipping gates, bridges, docks and wells. It returns null when none is left.
            BattlePlace best = null;
            float bd = float.MaxValue;
            foreach (BattlePlace p in MiririxBattle.Places)
            {
                if (p.Tier != PlaceTier.Vital || p.Kind == "gate" || p.Kind == "bridge"
                    || p.Kind == "docks" || p.Kind == "well") continue;
                PlaceState st = BattleWar.State(_zone, p.Name);
                if (st.Destroyed || st.Burning) continue;
                float d = MiririxBattle.FlatDistance(from, p.Pos);
                if (d < bd) { bd = d; best = p; }
            }
            return best;
        }

        // ----- Confronting a figure -----
        /// <summary>Q: confronts the soldier before you — the company's, or one
        /// approaching. A spy is seized and unmasked; a loyal soldier is wrongly
        /// accused, who then leaves your service.</summary>
        public void Confront()
        {
            // Only agents within 4 flat metres and within 45 degrees of the player's facing count,
            // and agents already leaving are skipped. The nearest of those is taken.
            SoldierAgent nearest = null;
            float best = 4f;
            foreach (SoldierAgent a in _agents)
            {
                if (a == null || a.Leaving) continue;
                Vector3 d = a.transform.position - _player.position;
                d.y = 0f;
                if (d.magnitude > best) continue;
                if (Vector3.Angle(_player.forward, d) > 45f) continue;
                best = d.magnitude;
                nearest = a;
            }
            if (nearest == null)
            {
                Speech.SayUrgent("No soldier stands before you.");
                return;
            }
            Soldier s = nearest.S;
            // A spy is lost, marked Struck so TickSpies ignores him, removed, and rewarded: 750 if
            // elite, otherwise 500. A loyal soldier is lost and flees, and the player pays 300
            // points, taken from the score and noted in the account.
            if (s.Kind == SoldierKind.Spy)
            {
                Speech.SayUrgent("He is a spy. Your guards seize him.");
                MiririxArmy.Lose(s, "unmasked");
                s.Struck = true;
                nearest.Remove();
                BattleWar.Reward(s.Elite ? 750 : 500, s.Elite ? "unmasked a spy among the elite" : "unmasked a spy");
            }
            else
            {
                Speech.SayUrgent("He was loyal. He leaves your service.");
                MiririxArmy.Lose(s, "wrongly accused, left your service");
                nearest.Flee();
                Protagonist.Score -= 300;
                BattleWar.Account.Add(new AccountLine { Text = "accused a loyal soldier", Points = -300 });
                Debug.Log($"[SPY] soldier {s.Id} was loyal: -300");
            }
        }

        /// <summary>A blow landing on a place: a spatial crack or smash heard there.</summary>
        public static void DamageAt(string place, bool heavy)
        {
            // Static, so it works without a director. Unlike Find it does not stop early, so with
            // duplicate names the last match wins; an unknown name or a missing clip plays
            // nothing.
            BattlePlace p = null;
            foreach (BattlePlace b in MiririxBattle.Places)
            {
                if (b.Name == place) p = b;
            }
            if (p == null) return;
            // Heard at the place, on the SFX bus.
            AudioClip clip = Resources.Load<AudioClip>(
                heavy ? "Audio/Ambiance/Battle/Damage_Smash" : "Audio/Ambiance/Battle/Damage_Crack");
            if (clip == null) return;
            GameObject o = new GameObject("PlaceDamage");
            o.transform.position = p.Pos + Vector3.up * 2f;
            AudioSource s = o.AddComponent<AudioSource>();
            // The sound is fully 3D with logarithmic falloff: full volume within 5 metres, fading
            // out by 160.
            s.spatialBlend = 1f;
            s.rolloffMode = AudioRolloffMode.Logarithmic;
            s.minDistance = 5f;
            s.maxDistance = 160f;
            s.spatialize = true;
            s.spatializePostEffects = false;
            s.playOnAwake = false;
            PathwayToMiririx.Audio.SpatialSource.Ensure(s);
            PathwayToMiririx.Audio.BoundAudioSource bound = o.AddComponent<PathwayToMiririx.Audio.BoundAudioSource>();
            bound.Bus = "SFX";
            bound.SetBaseline(0.9f);
            s.PlayOneShot(clip);
            // The object outlives the clip by half a second and is then destroyed.
            Destroy(o, clip.length + 0.5f);
        }

        /// <summary>News from far off: a messenger comes at horse-trot pace before
        /// anyone speaks (immediate when there is no battle scene to run him).</summary>
        public static void Messenger(params string[] news)
        {
            // Without a director, the news is spoken at once and without the opening line about
            // the messenger.
            if (Instance != null) Instance.StartCoroutine(MessengerRoutine(news));
            else Speech.SayUrgentParts(news);
        }

        private static System.Collections.IEnumerator MessengerRoutine(string[] news)
        {
            // The trot, so the report is heard as arriving, not read out of nothing.
            AudioClip trot = Resources.Load<AudioClip>("Audio/Cues/Horse_Trot");
            if (trot != null)
            {
                GameObject o = new GameObject("Messenger");
                AudioSource s = o.AddComponent<AudioSource>();
                // The trot is not positional: it plays at the same level wherever the player
                // stands.
                s.spatialBlend = 0f;
                s.playOnAwake = false;
                PathwayToMiririx.Audio.BoundAudioSource bound = o.AddComponent<PathwayToMiririx.Audio.BoundAudioSource>();
                bound.Bus = "SFX";
                bound.SetBaseline(0.7f);
                s.clip = trot;
                s.Play();
                UnityEngine.Object.Destroy(o, trot.length + 0.5f);
                // The report starts after at most two seconds while the trot goes on. A missing
                // clip skips both the sound and the wait.
                yield return new WaitForSeconds(Mathf.Min(2f, trot.length));
            }
            var report = new List<string> { "A messenger rides up to you." };
            report.AddRange(news);
            Speech.SayUrgentParts(report.ToArray());
            Debug.Log("[WAR] messenger: " + string.Join(" ", news));
        }

        /// <summary>Waits out the announcement before the account gives its line.</summary>
        public void GiveAccountSoon() { StartCoroutine(AccountAfter()); }

        /// <summary>
        /// The account waits 12 seconds. If this component is destroyed first, the coroutine stops
        /// and the account is never given.
        /// </summary>
        private System.Collections.IEnumerator AccountAfter()
        {
            yield return new WaitForSeconds(12f);
            BattleWar.GiveAccount();
        }
    }
}
