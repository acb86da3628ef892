/*
 * Speaks one fixed line of Satinacus dialogue through Speech, for the end of the game.
 */
using PathwayToMiririx.Accessibility;

namespace PathwayToMiririx.Game
{
    public static class Satinacus
    {
        public static void SpeakEndgameComeDown()
        {
            Speech.Satinacus(
                "So the child stands. The kingdom breathes again. This is not the ending I would have chosen. Placeholder for come-down audio.");
        }
    }
}
