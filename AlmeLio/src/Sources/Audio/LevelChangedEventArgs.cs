namespace AlmeLio.Sources.Audio;

public class LevelChangedEventArgs : EventArgs
{
    /// <summary>
    ///     Max samples taken since last event here, 1 is loudest.
    /// </summary>
    public LevelChangedEventArgs(float[] maxsamples)
    {
        // The array is stored as given, not copied.
        MaxSamples = maxsamples;
    }

    public float[] MaxSamples { get; }
}
