namespace PathwayToMiririx.Game;

/// <summary>
/// Holds the line spoken when Miririx mourns.
/// </summary>
public static class Elders
{
    // Until there is a mourning recording, this is a textual note.
    // The caller shows this text or plays its audio cue.
    public static string MourningNarration()
    {
        // The same fixed line is returned on every call.
        return "The elders keen. Miririx mourns another failure of the prophecy. Placeholder for mourning audio.";
    }
}
