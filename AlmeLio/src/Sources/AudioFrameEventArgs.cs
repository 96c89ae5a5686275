using System;

namespace AlmeLio.Sources
{
    /// <summary>
    /// Event arguments for an audio frame event.
    /// </summary>
    public class AudioFrameEventArgs : EventArgs
    {

        /// <summary>
        /// Initializes a new instance of the AudioFrameEventArgs class.
        /// </summary>
        public AudioFrameEventArgs()
        {
        }
    }
}
