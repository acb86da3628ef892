/*
 * Checks how much of each castle level a player-sized body can actually walk to, and logs the
 * results. The check spreads outward over a 0.5 m grid from the player's arrival point, and a step
 * to a neighbouring spot is allowed only when a capsule cast along it hits nothing solid. It then
 * logs the share of each room's interior that was reached, plus how far each treasure pickup lies
 * from the nearest reached spot. Start audits the main hall and then the upper hall, whose grid is
 * shifted by CastleHunt.UPPER_OFFSET.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace PathwayToMiririx.Scenes
{
    /// <summary>
    /// Debug/accessibility audit of the castle palace's physical reachability.
    /// </summary>
    public sealed class CastleAudit : MonoBehaviour
    {
        /// <summary>
        /// Grid spacing over a 104 m square. With it, N = ceil(104 / 0.5) + 1 = 209 nodes per side.
        /// </summary>
        const float CELL = 0.5f;
        const float R = 0.5f;       // the player capsule's radius
        const float H = 2f;         // the player is 2.5 height scaled by 0.8
        const float STEP_UP = 0.3f; // CharacterController.stepOffset
        const float SKIN = 0.08f;   // CharacterController.skinWidth
        // Spots this close to a room's wall are left out of its reachability count.
        const float WALL_BAND = 0.7f;

        /// <summary>
        /// True when "-castleaudit" is one of the process's command-line arguments.
        /// </summary>
        public static bool On => Array.IndexOf(Environment.GetCommandLineArgs(), "-castleaudit") >= 0;

        IEnumerator Start()
        {
            // Let CastleHunt finish building and the player snap to the ground first.
            yield return new WaitForSeconds(1f);
            Audit("main hall", Vector3.zero, CastleHunt.LOWER_SPAWN, upper: false);
            // Yielding a frame splits the two flood fills across separate frames.
            yield return null;
            Audit("upper hall", CastleHunt.UPPER_OFFSET, CastleHunt.UPPER_OFFSET + CastleHunt.UPPER_ARRIVAL, upper: true);
            Debug.Log("[AUDIT-WALK] done");
        }

        readonly RaycastHit[] _hits = new RaycastHit[16];

        /// <summary>
        /// The capsule's lower sphere sits 0.8 m up with radius 0.475, so its bottom is about 0.33
        /// m above the floor and low ledges below that are not hits. Hits on the player, item
        /// triggers and forest enemies are skipped, and any other hit blocks the step.
        /// </summary>
        bool Blocked(Vector3 from, Vector3 to)
        {
            var delta = to - from;
            var dist = delta.magnitude;
            // dist is never zero, because a neighbour always lies at least one CELL away.
            var dir = delta / dist;
            var p1 = from + Vector3.up * 0.8f;
            var p2 = from + Vector3.up * (H - R);
            // Fills the shared 16-slot buffer, so any hits past 16 are dropped. ~0 tests all
            // layers, and trigger colliders are ignored.
            var count = Physics.CapsuleCastNonAlloc(p1, p2, 0.475f, dir, _hits, dist + SKIN, ~0, QueryTriggerInteraction.Ignore);
            for (var k = 0; k < count; k++)
            {
                var col = _hits[k].collider;
                if (col == null) continue;
                if (col.GetComponentInParent<PlayerController>(false) != null) continue;
                if (col.GetComponentInParent<StarterItemTrigger>(false) != null) continue;
                if (col.GetComponentInParent<Game.ForestEnemyBase>(false) != null) continue;
                return true;
            }
            return false;
        }

        void Audit(string name, Vector3 origin, Vector3 start, bool upper)
        {
            var t0 = Time.realtimeSinceStartup;
            var N = Mathf.CeilToInt(104f / CELL) + 1;
            int Idx(int ix, int iz) => ix * N + iz;
            // Index 0 maps to -52 m and index 208 to +52 m from origin. The 0.05 m height keeps
            // the cast start just above the floor.
            Vector3 Pos(int ix, int iz) => origin + new Vector3(-52f + ix * CELL, 0.05f, -52f + iz * CELL);

            bool InCross(Vector3 p)
            {
                var d = p - origin;
                var ax = Mathf.Abs(d.x);
                var az = Mathf.Abs(d.z);
                const float span = 22f;
                const float halfW = 11f;
                // Accepts a 44 m central square plus two 22 m wide arms reaching 52 m along each
                // axis. For example, an offset of (30, 5) passes through the az <= 11 arm.
                return (ax <= span && az <= span) || az <= halfW && ax <= 52f || ax <= halfW && az <= 52f;
            }

            var seen = new bool[N * N];
            var q = new Queue<(int, int)>();
            // Snaps the start to the nearest node, e.g. an offset of 3.2 gives (3.2 + 52) / 0.5 =
            // 110.4, which rounds to 110.
            var sx = Mathf.RoundToInt((start.x - origin.x + 52f) / CELL);
            var sz = Mathf.RoundToInt((start.z - origin.z + 52f) / CELL);
            seen[Idx(sx, sz)] = true;
            q.Enqueue((sx, sz));
            // 8 directions, diagonals included (a diagonal step chain must never be shown as a wall).
            var ox = new[] { 1, -1, 0, 0, 1, 1, -1, -1 };
            var oz = new[] { 0, 0, 1, -1, 1, -1, 1, -1 };
            // A node is marked seen before it is enqueued, so each node is visited at most once.
            while (q.Count > 0)
            {
                var (ix, iz) = q.Dequeue();
                var from = Pos(ix, iz);
                for (var k = 0; k < 8; k++)
                {
                    var nx = ix + ox[k];
                    var nz = iz + oz[k];
                    if (nx < 0 || nz < 0 || nx >= N || nz >= N) continue;
                    if (seen[Idx(nx, nz)]) continue;
                    var to = Pos(nx, nz);
                    if (!InCross(to)) continue;
                    if (Blocked(from, to)) continue;
                    seen[Idx(nx, nz)] = true;
                    q.Enqueue((nx, nz));
                }
            }

            // Room centres are relative to the level origin. Each tuple is a name, a centre and a
            // half-width.
            var rooms = new List<(string, Vector3, float)> { ("hall", Vector3.zero, 21f) };
            foreach (var dir in new[] { "north", "south", "east", "west" })
                rooms.Add(($"{dir} dungeon", CastleHunt.RoomCentre(dir), 10f));
            rooms.Add(("tower", Vector3.zero, 6.4f));

            foreach (var (room, centre, half) in rooms)
            {
                var total = 0;
                var reached = 0;
                var bad = new List<string>();
                // The interior box, inset from the walls.
                var inset = half - WALL_BAND;
                for (var ix = 0; ix < N; ix++)
                    for (var iz = 0; iz < N; iz++)
                    {
                        var p = Pos(ix, iz) - origin - centre;
                        // Only spots inside the inset box count, e.g. the hall's box is 21 - 0.7 =
                        // 20.3 m out from its centre.
                        if (Mathf.Abs(p.x) > inset || Mathf.Abs(p.z) > inset) continue;
                        // the hall's own feature area (fountain, bow rise, staircase) has no ground clamp
                        if (room == "hall" && Mathf.Abs(p.x) <= 7.7f && Mathf.Abs(p.z) <= 7.7f) continue;
                        total++;
                        if (seen[Idx(ix, iz)]) reached++;
                        else if (bad.Count < 6) bad.Add($"({p.x:0.0},{p.z:0.0})");
                    }
                var stair = !upper && room == "tower" ? " (the staircase: entered by the stairs, not walked)" : "";
                // Max(1, total) keeps an empty room from dividing by zero; it prints 0/0 as 0%.
                Debug.Log($"[AUDIT-WALK] {name} {room}: {reached}/{total} spots reachable ({100f * reached / Mathf.Max(1, total):0}%)" +
                          (bad.Count > 0 ? " - unreachable e.g. " + string.Join(" ", bad) : "") + stair);
            }

            // Every treasure must sit within the 1.5 m pickup radius of a reachable spot.
            foreach (var item in UnityEngine.Object.FindObjectsByType<StarterItemTrigger>(FindObjectsSortMode.None))
            {
                var p = item.transform.position;
                // Items more than 60 m from this level's origin along x are skipped, so each audit
                // checks only its own level.
                if (Mathf.Abs(p.x - origin.x) > 60f) continue;
                var best = float.MaxValue;
                for (var ix = 0; ix < N; ix++)
                    for (var iz = 0; iz < N; iz++)
                    {
                        if (!seen[Idx(ix, iz)]) continue;
                        var d = Pos(ix, iz) - p;
                        // Only horizontal distance counts. If no node was reached, best stays at
                        // float.MaxValue and the item reports TOO FAR.
                        d.y = 0f;
                        best = Mathf.Min(best, d.magnitude);
                    }
                Debug.Log($"[AUDIT-WALK] {name} item {item.Label}: nearest walkable spot {best:0.0} m {(best <= 1.5f ? "OK" : "TOO FAR")}");
            }
            Debug.Log($"[AUDIT-WALK] {name}: flood took {Time.realtimeSinceStartup - t0:0.0} s");
        }
    }
}
