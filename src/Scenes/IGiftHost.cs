namespace PathwayToMiririx.Scenes
{
    /// <summary>The scene that hosts the starter-item pickups (CastleHunt, EldersChamberController);
    /// StarterItemTrigger asks it.</summary>
    public interface IGiftHost
    {
        LocaterConductor ActiveConductor { get; }
        bool SwordUnlocked { get; }
        string TakenLine(string label);
        void OnStarterItemCollected(string label);
        float TeleportDurationSeconds { get; }
        void PlayTeleportFlyby();
    }
}
