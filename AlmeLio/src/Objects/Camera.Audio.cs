using AlmeLio.Sources.Audio;

namespace AlmeLio.Objects;

/// <summary>
/// Audio pairing: the microphone set in micpair supplies the camera's sound, which goes into
/// recordings and on to the camera's own audio listeners.
/// </summary>
public partial class Camera
{
    private Microphone _boundMicrophone;

    /// <summary>
    /// The paired microphone, or null when none is set or it no longer exists.
    /// </summary>
    public Microphone Microphone => CameraObject.settings.micpair > -1
        ? Statics.GetControl(1, CameraObject.settings.micpair) as Microphone
        : null;

    public IAgentControl PairedControl => Microphone;

    /// <summary>
    /// Binds the camera to its paired microphone's audio, dropping any earlier pairing, and starts
    /// the microphone when it is set to run.
    /// </summary>
    public void ConnectAudio()
    {
        var mic = Microphone;
        var old = _boundMicrophone;
        if (old != null && old != mic)
            old.AudioAvailable -= MicrophoneAudioAvailable;
        _boundMicrophone = mic;
        if (mic == null)
            return;
        mic.AudioAvailable -= MicrophoneAudioAvailable;
        mic.AudioAvailable += MicrophoneAudioAvailable;
        if (mic.IsSetEnabled && !mic.IsEnabled)
            mic.Enable();
    }

    /// <summary>
    /// Unbinds the camera from its microphone's audio, before the pairing changes.
    /// </summary>
    public void DisconnectAudio()
    {
        var mic = _boundMicrophone;
        _boundMicrophone = null;
        if (mic != null)
            mic.AudioAvailable -= MicrophoneAudioAvailable;
    }

    /// <summary>
    /// Sound from the paired microphone: buffered for recording with its level and passed on to
    /// the camera's listeners.
    /// </summary>
    public void MicrophoneAudioAvailable(object sender, DataAvailableEventArgs e)
    {
        if (!IsEnabled)
            return;
        WriteBuffer?.BufferFrame(e.RawData, e.BytesRecorded, e.Level);
        AudioAvailable?.Invoke(this, e);
    }
}
