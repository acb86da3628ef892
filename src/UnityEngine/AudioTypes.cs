namespace UnityEngine
{
    // A filter on the mixer thread: works on the block in place (AudioEngine's chains).
    internal interface IAudioFilter
    {
        void Process(float[] data, int channels);
    }

    // PictureQuality.Mode; the number is what -lowpicture/-flatpicture and the menu cycle use.
    public enum PictureMode { Full = 0, Low = 1, Flat = 2 }

    // AudioOutput.Choice; the start menu cycles through the four in this order.
    public enum SoundOutputChoice { Automatic = 0, Headphones, Speakers, Surround }
}
