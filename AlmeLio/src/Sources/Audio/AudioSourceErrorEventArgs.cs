/*
 * Event arguments holding a read-only description of an audio source error.
 */
namespace AlmeLio.Sources.Audio;

public class AudioSourceErrorEventArgs : EventArgs
{
    public AudioSourceErrorEventArgs(string description)
    {
        Description = description;
    }

    public string Description { get; }
}
