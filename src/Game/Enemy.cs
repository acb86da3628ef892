/*
 * Maps each enemy kind to a fixed reward, rising from Elf at 10 to Una at 1000.
 */
namespace PathwayToMiririx.Game;

public static class Enemy
{
    public enum Kind
    {
        Elf,
        Witch,
        Giant,
        Demon,
        Boss,
        Una
    }

    public static int RewardFor(Kind kind)
    {
        // Any value outside the six named kinds, such as an integer cast to Kind, earns 0.
        return kind switch
        {
            Kind.Elf => 10,
            Kind.Witch => 25,
            Kind.Giant => 50,
            Kind.Demon => 100,
            Kind.Boss => 500,
            Kind.Una => 1000,
            _ => 0
        };
    }
}
