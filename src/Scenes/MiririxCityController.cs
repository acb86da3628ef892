using System.Collections.Generic;
using PathwayToMiririx.Accessibility;
using PathwayToMiririx.Audio;
using PathwayToMiririx.Game;
using UnityEngine;

namespace PathwayToMiririx.Scenes
{
    /// <summary>
    /// Miririx City: streets on a 50 m lattice within 250 m of the centre, houses in the blocks
    /// between them, an open market square where the player arrives, two terraces, and the tunnel
    /// gate at the north end of the main street, which the bird guides to. On the visit the city's
    /// parts start here: the clock, the crowds, the gold, the carriages, the weather and the bird.
    /// In the battle for Miririx the same streets are the city zone, with its places.
    /// </summary>
    public sealed class MiririxCityController : MonoBehaviour
    {
        private const float HALF = 250f, GRID = 50f, STREET = 8f;
        /// <summary>No coins lie this close to the centre, on both axes: Miririx's start.</summary>
        private const float CLEAR = 20f;
        private static readonly Vector3 Gate = new Vector3(0f, 0f, HALF - 10f);
        /// <summary>The terraces, x and z from their south-west corner: each takes four blocks
        /// and the crossing between them.</summary>
        private static readonly Rect[] Terraces = { new Rect(-200f, 50f, 100f, 100f), new Rect(100f, -150f, 100f, 100f) };

        /// <summary>Shut on every arrival; reaching the gate opens it.</summary>
        public static bool TunnelGateOpen { get; private set; }

        public static bool InTerrace(Vector3 at)
        {
            foreach (Rect t in Terraces)
                if (t.Contains(new Vector2(at.x, at.z))) return true;
            return false;
        }

        private ZoneKit _k;

        private void Start()
        {
            bool battle = MiririxBattle.InBattle;
            _k = new ZoneKit(new GameObject("MiririxCity").transform);
            if (battle) MiririxBattle.EnterZone(BattleZone.City, "Miririx City", Vector3.zero, HALF + 10f);
            Footsteps.DefaultSurfaceOverride = SurfaceType.Cobble;
            ZoneKit.Atmosphere(new Color(0.32f, 0.31f, 0.30f), new Color(0.20f, 0.19f, 0.18f),
                0.006f, new Color(0.85f, 0.78f, 0.66f), 0.7f);
            List<Vector3> houses = Build();
            GameObject player = GameObject.FindGameObjectWithTag("Player");
            if (battle)
            {
                // Marched in from another zone: the player comes up the main street from the south.
                if (player != null) CastleHunt.Place(player.transform, new Vector3(0f, 1f, -HALF + 15f), 0f);
                Places();
                StartCoroutine(ZoneKit.Say(BattleWar.ZoneLine(BattleZone.City)));
                BattleDirector.Attach(gameObject);
                return;
            }
            TunnelGateOpen = false;
            if (player != null) CastleHunt.Place(player.transform, new Vector3(0f, 1f, 0f), 0f);
            var streets = new List<float>();
            for (float s = -HALF + GRID; s < HALF; s += GRID) streets.Add(s);
            gameObject.AddComponent<CityClock>();
            CityGold.Scatter(_k.Root, houses, streets, HALF, CLEAR);
            var crowds = gameObject.AddComponent<CityCrowds>();
            crowds.Spots = new[] { new Vector3(0f, 1.5f, 0f), new Vector3(-100f, 1.5f, 0f), new Vector3(100f, 1.5f, 0f),
                new Vector3(0f, 1.5f, 100f), new Vector3(0f, 1.5f, -100f) };
            var carriages = gameObject.AddComponent<CityCarriages>();
            carriages.Half = HALF; carriages.Grid = GRID;
            CityWeather.Begin(_k.Root);
            var bird = new GameObject("OpenMeBird").AddComponent<OpenMeBird>();
            bird.transform.SetParent(_k.Root, false);
            bird.Min = new Vector3(-60f, 4f, -60f); bird.Max = new Vector3(60f, 12f, 60f);
            bird.Gate = Gate;
            StartCoroutine(ZoneKit.Say("Miririx City. You stand in its market square."));
        }

        private void OnDestroy() { Footsteps.DefaultSurfaceOverride = null; }

        /// <summary>Ground, edge, houses, terraces and the gate; returns where the houses stand.</summary>
        private List<Vector3> Build()
        {
            var k = _k;
            GroundLook.Keep(k.Block("Ground", new Vector3(0f, -0.25f, 0f), new Vector3(HALF * 2f + 20f, 0.5f, HALF * 2f + 20f),
                ZoneKit.Stone), GroundLook.Kind.Cobble, 2f, 0f);
            k.Wall(new Vector3(-HALF, 0f, -HALF), new Vector3(HALF, 0f, -HALF));
            k.Wall(new Vector3(-HALF, 0f, HALF), new Vector3(HALF, 0f, HALF));
            k.Wall(new Vector3(-HALF, 0f, -HALF), new Vector3(-HALF, 0f, HALF));
            k.Wall(new Vector3(HALF, 0f, -HALF), new Vector3(HALF, 0f, HALF));
            foreach (Rect t in Terraces)
                k.Block("Terrace", new Vector3(t.x + t.width / 2f, 0.15f, t.y + t.height / 2f), new Vector3(t.width, 0.3f, t.height),
                    ZoneKit.Earth, false);
            // Four houses in each block between the streets; the four blocks round the centre
            // are the market square, and the terraces have none.
            var houses = new List<Vector3>();
            var rng = new System.Random(20261101);
            TownHouses.Begin();
            for (float bx = -HALF + GRID / 2f; bx < HALF; bx += GRID)
                for (float bz = -HALF + GRID / 2f; bz < HALF; bz += GRID)
                {
                    if (Mathf.Abs(bx) < GRID && Mathf.Abs(bz) < GRID) continue;
                    if (InTerrace(new Vector3(bx, 0f, bz))) continue;
                    foreach (float dx in new[] { -1f, 1f })
                        foreach (float dz in new[] { -1f, 1f })
                        {
                            var (w, d) = TownHouses.Sizes[rng.Next(TownHouses.Sizes.Length)];
                            int storeys = 1 + rng.Next(3);
                            var at = new Vector3(bx + dx * (GRID - STREET) / 4f, 0f, bz + dz * (GRID - STREET) / 4f);
                            // The house faces the nearer street across its block.
                            TownHouses.House(at, dz > 0 ? 0f : 180f, w, d, storeys,
                                (TownHouses.Style)rng.Next(3), 0, rng);
                            // The kit is only looks: the house's body stops the player.
                            k.Block("House", at + Vector3.up * storeys * 1.56f, new Vector3(w, storeys * 3.12f, d),
                                ZoneKit.Stone).GetComponent<MeshRenderer>().enabled = false;
                            houses.Add(at);
                        }
                }
            TownHouses.End(k.Root);
            k.Block("TunnelGate", Gate + new Vector3(0f, 3f, 2f), new Vector3(STREET, 6f, 1f), ZoneKit.Door);
            var gate = new GameObject("TunnelGateTrigger");
            gate.transform.SetParent(k.Root, false);
            gate.transform.position = Gate + Vector3.up * 2f;
            var trigger = gate.AddComponent<BoxCollider>();
            trigger.isTrigger = true;
            trigger.size = new Vector3(STREET, 4f, 3f);
            gate.AddComponent<TunnelGate>();
            return houses;
        }

        /// <summary>The city's places in the battle, on its streets and crossings.</summary>
        private void Places()
        {
            Vector3[] at =
            {
                new Vector3(20f, 0f, 0f), new Vector3(0f, 0f, 150f), new Vector3(-150f, 0f, 0f),
                new Vector3(0f, 0f, -150f), new Vector3(-50f, 0f, 50f), new Vector3(50f, 0f, 50f),
                new Vector3(-50f, 0f, -50f), new Vector3(50f, 0f, -50f), new Vector3(100f, 0f, 0f),
                new Vector3(0f, 0f, 10f), new Vector3(150f, 0f, 50f), new Vector3(-150f, 0f, 50f),
                new Vector3(0f, 0f, 100f),
            };
            var places = BattleWar.Catalog[BattleZone.City];
            for (int i = 0; i < places.Length; i++)
                _k.Place(places[i].name, places[i].kind, places[i].tier, at[i]);
        }

        /// <summary>The tunnel gate at the end of the main street: the player reaching it opens it.</summary>
        private sealed class TunnelGate : MonoBehaviour
        {
            private void OnTriggerEnter(Collider other)
            {
                if (TunnelGateOpen || other.GetComponent<PlayerController>() == null) return;
                TunnelGateOpen = true;
                Debug.Log("[CITY] the tunnel gate opens");
                Speech.SayUrgent("The tunnel gate opens.");
            }
        }
    }
}
