using System.Collections.Generic;
using PathwayToMiririx.Game;

namespace PathwayToMiririx.Scenes;

/// <summary>The cave as it was left when the player won: which dragons are dead and which
/// asleep, kept so the cave can be set up the same way if the player is sent back to it.</summary>
public static class CaveCheckpoint
{
    public static bool Active { get; private set; }
    /// <summary>
    /// Indexed like the list passed to Save. A null dragon is stored as dead and not asleep.
    /// </summary>
    private static readonly List<bool> _dead = new(), _asleep = new();

    public static void Save(IList<Dragon> dragons)
    {
        _dead.Clear(); _asleep.Clear();
        foreach (var d in dragons)
        {
            _dead.Add(d == null || d.IsDead);
            _asleep.Add(d != null && d.Asleep);
        }
        Active = true;
    }

    /// <summary>
    /// Indexes past the saved list read as alive and awake.
    /// </summary>
    public static bool DragonDead(int i) => i < _dead.Count && _dead[i];
    public static bool DragonAsleep(int i) => i < _asleep.Count && _asleep[i];
    public static void Clear() { Active = false; _dead.Clear(); _asleep.Clear(); }
}
