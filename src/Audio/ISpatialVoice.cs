namespace PathwayToMiririx.Audio
{
    /// <summary>A source's spatial voice, OpenAL or Steam Audio (see SpatialSource.Ensure).</summary>
    public interface ISpatialVoice
    {
        /// <summary>Whether the voice also feeds the room reverb.</summary>
        bool ReverbSend { get; set; }
        /// <summary>Only the reverb send is heard; the direct path is silent.</summary>
        bool WetOnly { get; set; }
    }
}
