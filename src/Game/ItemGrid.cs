using System;
using System.Collections.Generic;
using UnityEngine;

namespace PathwayToMiririx.Game;

/// <summary>
/// Picks an obscure placement for items using a distance-based scoring
/// scheme. Candidates far from the maze and far from already-placed
/// items score highest, then a random candidate from the top-N is
/// returned. Pool depletes on each pick.
/// </summary>
public sealed class ItemGrid
{
    /// <summary>
    /// Positions already handed out. Each pick moves from _pool to here.
    /// </summary>
    private readonly List<Vector3> _placed = new();
    private readonly List<Vector3> _pool = new();
    private readonly float _halfExtent;
    private readonly float _step;
    private readonly float _y;
    private const int TOP_SLICE = 5;

    /// <summary>
    /// Candidates span -halfExtent+wallMargin to halfExtent-wallMargin on both axes. E.g.
    /// halfExtent 10, margin 2 and step 2 give -8..8, a 9×9 grid of 81 spots. step must be above
    /// zero or the loops never end.
    /// </summary>
    public ItemGrid(float halfExtent, float wallMargin, float step, float y = 1f)
    {
        _halfExtent = halfExtent;
        _step = step;
        _y = y;
        float min = -halfExtent + wallMargin;
        float max =  halfExtent - wallMargin;
        // The 0.001 slack keeps the far edge despite float drift from repeated x += step.
        for (float x = min; x <= max + 0.001f; x += step)
            for (float z = min; z <= max + 0.001f; z += step)
                _pool.Add(new Vector3(x, y, z));
    }

    public Vector3 PickObscure()
    {
        if (_pool.Count == 0)
        {
            // The origin is not added to _placed, so every later call returns it as well.
            Debug.LogWarning("[ItemGrid] Pool exhausted; returning origin.");
            return new Vector3(0f, _y, 0f);
        }

        var scored = new List<(int idx, float score)>(_pool.Count);
        for (int i = 0; i < _pool.Count; i++)
        {
            var c = _pool[i];
            // distance from origin (maze center)
            float dMaze = new Vector2(c.x, c.z).magnitude;
            float dItem;
            if (_placed.Count == 0)
            {
                // First pick: just rely on distance from maze.
                dItem = _halfExtent; // arbitrary max so distance from origin dominates
            }
            else
            {
                float minDist = float.MaxValue;
                for (int j = 0; j < _placed.Count; j++)
                {
                    // Distance is measured on the ground plane, and y is ignored.
                    float d = Vector3.Distance(new Vector3(c.x, 0, c.z), new Vector3(_placed[j].x, 0, _placed[j].z));
                    if (d < minDist) minDist = d;
                }
                dItem = minDist;
            }
            // Distance from other items weighs 1.5 times as much as distance from the centre.
            float score = dMaze + 1.5f * dItem;
            scored.Add((i, score));
        }

        scored.Sort((a, b) => b.score.CompareTo(a.score));
        int sliceCount = Mathf.Min(TOP_SLICE, scored.Count);
        // Picks at random among the best five, so placements differ between runs.
        int pickRank = UnityEngine.Random.Range(0, sliceCount);
        int idx = scored[pickRank].idx;

        var result = _pool[idx];
        _pool.RemoveAt(idx);
        _placed.Add(result);
        return result;
    }
}
