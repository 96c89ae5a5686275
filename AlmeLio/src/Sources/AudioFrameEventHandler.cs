/*
 * Delegate for audio-frame events whose sender is typed as Microphone.
 */
using AlmeLio.Objects;

namespace AlmeLio.Sources
{
    public delegate void AudioFrameEventHandler(Microphone sender, EventArgs e);
}
