/*
 * Reads the media profiles of an ONVIF Media service (ver10 WSDL) and registers a playable profile
 * for each one with the owning device. Process first calls GetProfiles and then extends the
 * caller's cancellation deadline. For each profile it asks for an RTSP unicast stream URI, a
 * snapshot URI and the audio decoder configurations, then passes the assembled profile to the
 * owner's AddProfile. One SOAP client is cached and reused while the endpoint URI stays the same,
 * and Close disposes it. A profile without a stream URI is dropped, while the snapshot and talk
 * lookups are best effort.
 */
using System;
using AgentOnvif;
using AlmeLio.Onvif.Soap;
using System.Drawing;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace AlmeLio.Onvif.OnvifHelpers;

internal class OnvifMedia1Client
{
    /// <summary>
    /// Trt qualifies the request element names, and Ns prefixes the SOAP action strings; both hold
    /// the same namespace URI.
    /// </summary>
    private static readonly XNamespace Trt = "http://www.onvif.org/ver10/media/wsdl";
    private const string Ns                = "http://www.onvif.org/ver10/media/wsdl";
    private ONVIFDevice _owner;
    /// <summary>
    /// Created lazily by EnsureClient and shared by Process and RequestKeyFrameAsync until the
    /// endpoint changes or Close runs.
    /// </summary>
    private OnvifSoapClient _soap;

    public OnvifMedia1Client(ONVIFDevice owner)
    {
        _owner = owner;
    }

    public void Close()
    {
        _soap?.Dispose();
        _soap = null;
    }

    /// <summary>
    /// Rebuilds the client when none exists or the cached one targets a different URI, disposing
    /// the old one first. Consecutive calls on one endpoint therefore share a single connection
    /// object.
    /// </summary>
    private OnvifSoapClient EnsureClient(EndpointAddress ep)
    {
        if (_soap == null || _soap.Endpoint != ep.Uri)
        {
            _soap?.Dispose();
            _soap = new(ep.Uri,
                        _owner._connectionParameters.Credentials,
                        _owner._connectionParameters.ConnectionTimeout,
                        _owner, _owner._camera);
        }

        return _soap;
    }

    /// <summary>
    /// Here timeout is in seconds per request. With zero profiles it returns quietly, registers
    /// nothing and leaves the deadline of cts unchanged.
    /// </summary>
    internal async Task Process(EndpointAddress ep,
                                CancellationTokenSource cts, int timeout)
    {
        var soap = EnsureClient(ep);

        // single call
        var pr =
            await soap.CallAsync(Ns+"/GetProfiles",
                                 new(Trt + "GetProfiles"),
                                 cts.Token).ConfigureAwait(false);
        var profiles = OnvifSoapClient.ReadAll<Profile>(pr, "Profiles").ToList();
        if (profiles.Count == 0) return;

        // Allows one timeout per profile plus one more, counted from now. For example, timeout 5
        // with 3 profiles gives 20 seconds. CancelAfter replaces any earlier pending deadline on
        // this source.
        cts.CancelAfter(TimeSpan.FromSeconds(
                            timeout * (profiles.Count + 1)));

        // The loop walks a copy so that the catch below can remove failing profiles without
        // breaking the enumeration.
        foreach (var p in profiles.ToList())
        {
            string mediaUri;
            ONVIFDevice.AgentMediaProfile device;
            try
            {
                var ss = new StreamSetup
                         {
                             Stream    = StreamType.RTPUnicast,
                             Transport = new() {Protocol = TransportProtocol.RTSP}
                         };

                var sr  =
                    await soap.CallAsync(Ns+"/GetStreamUri",
                                         new(Trt + "GetStreamUri",
                                             OnvifSoapClient.Dto(Trt + "StreamSetup", ss),
                                             OnvifSoapClient.Text(Trt + "ProfileToken", p.token)),
                                         cts.Token).ConfigureAwait(false);
                var mu = OnvifSoapClient.Read<MediaUri>(sr, "MediaUri");
                var mediaUri1 = mu?.Uri ??
                                throw new ApplicationException("No media URI in GetStreamUri response");
                mediaUri = mediaUri1;
                mediaUri = ONVIFBase.RepairUri(mediaUri);
                // new Uri throws on a malformed string, which sends this profile to the catch. The
                // parsed port is handed to AdjustURI together with the owner's RTSP port.
                var u = new Uri(mediaUri);
                _owner.AdjustURI(ref mediaUri, u.Port, _owner._rtspPort);
                Utilities.Logger.LogMessage("Found media URI:" + mediaUri);
            }
            catch (Exception e )
            {
                // Skipping here means a profile with no usable stream URI gets no snapshot or talk
                // query and is never added.
                profiles.Remove(p);
                Utilities.Logger.LogException(e, _owner._camera);
                continue;
            }

            try
            {
                var sr   =
                    await soap.CallAsync(Ns+"/GetSnapshotUri",
                                         new(Trt + "GetSnapshotUri",
                                             OnvifSoapClient.Text(Trt + "ProfileToken", p.token)),
                                         cts.Token).ConfigureAwait(false);
                var snapshotUri = OnvifSoapClient.Read<MediaUri>(sr, "MediaUri")?.Uri;
                if (!string.IsNullOrEmpty(snapshotUri))
                {
                    snapshotUri = ONVIFBase.RepairUri(snapshotUri);
                    var u = new Uri(snapshotUri);
                    _owner.AdjustURI(ref snapshotUri, u.Port, _owner._httpPort);
                    _owner.SnapshotURIs.Add(snapshotUri);
                    Utilities.Logger.LogMessage("Found snapshot URI:" + snapshotUri);
                }
            }
            catch (Exception e)
            {
                Utilities.Logger.LogMessage("Snapshots: " + e.Message, _owner._camera);
            }

            // The owner's list accumulates across profiles, so this message repeats for each
            // profile until some snapshot URI has been found.
            if (_owner.SnapshotURIs.Count == 0)
            {
                Utilities.Logger.LogMessage("Snapshots not supported", _owner._camera);
            }
            bool hasTalk = false;
            try
            {
                // The request carries no profile token, so it asks about the device as a whole and
                // is repeated for every profile. It uses CancellationToken.None, so the deadline
                // on cts does not stop it. Errors are swallowed and leave hasTalk false.
                var ar =
                    await soap.CallAsync(Ns+"/GetAudioDecoderConfigurations",
                                         new(Trt + "GetAudioDecoderConfigurations"),
                                         CancellationToken.None).ConfigureAwait(false);
                var decoders =
                    OnvifSoapClient.ReadAll<AudioDecoderConfiguration>(ar, "Configurations");
                if (decoders.Length != 0)
                {
                    hasTalk = true;
                }
            }
            catch (Exception)
            {
            }

            if (hasTalk)
            {
                Utilities.Logger.LogMessage("Talk supported via back channel", _owner._camera);
            }
            else
            {
                Utilities.Logger.LogMessage("Talk not supported", _owner._camera);
            }
            // Resolution starts as Size.Empty (0 by 0) and stays that way when the profile has no
            // encoder resolution.
            device = new()
                     {
                         token            = p.token,
                         resolution       = Size.Empty,
                         uri              = mediaUri,
                         hasTalk          = hasTalk,
                         videoSourceToken = p.VideoSourceConfiguration?.SourceToken
                     };
            if (p?.VideoEncoderConfiguration?.Resolution != null)
            {
                device.resolution.Width  = p.VideoEncoderConfiguration.Resolution.Width;
                device.resolution.Height = p.VideoEncoderConfiguration.Resolution.Height;
            }

            _owner.AddProfile(device);
        }
    }

    /// <summary>
    /// Sends SetSynchronizationPoint for one profile token through the cached client. Errors and
    /// cancellation from ct reach the caller.
    /// </summary>
    internal async Task RequestKeyFrameAsync(EndpointAddress ep,
        string profileToken, CancellationToken ct)
    {
        var soap = EnsureClient(ep);
        await soap.CallAsync(Ns+"/SetSynchronizationPoint",
                             new(Trt + "SetSynchronizationPoint",
                                 OnvifSoapClient.Text(Trt + "ProfileToken", profileToken)),
                             ct).ConfigureAwait(false);
    }
}
