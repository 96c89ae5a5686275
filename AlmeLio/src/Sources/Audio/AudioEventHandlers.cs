/*
 * Declares the audio event delegates, each with an object sender: finished playback, source
 * errors, available data and level changes.
 */
namespace AlmeLio.Sources.Audio
{
    public delegate void AudioFinishedEventHandler(object sender, PlayingFinishedEventArgs e);
    public delegate void AudioSourceErrorEventHandler(object sender, AudioSourceErrorEventArgs e);
    public delegate void DataAvailableEventHandler(object sender, DataAvailableEventArgs e);

    public delegate void LevelChangedEventHandler(object sender, LevelChangedEventArgs e);
}
