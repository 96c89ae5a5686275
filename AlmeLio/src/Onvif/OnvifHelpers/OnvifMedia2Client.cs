/*
 * Reads the media profiles of an ONVIF Media2 service (ver20 WSDL) and registers a playable
 * profile for each one with the owning device. A single GetProfiles asks for the VideoEncoder,
 * VideoSource and AudioDecoder configurations together. Each profile then gets an RTSP stream URI
 * and a snapshot URI. Follow-up requests for talk support, video source token or resolution are
 * made per profile only when the first answer lacks them. Unlike the Media1 path, an empty profile
 * list or a run where every stream URI lookup fails ends in an exception. The cached SOAP client
 * follows the same reuse rule as the Media1 client.
 */
using AgentOnvif;
using AlmeLio.Onvif.Soap;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace AlmeLio.Onvif.OnvifHelpers;

internal class OnvifMedia2Client
{
    /// <summary>
    /// Tr2 builds the request element names and Ns builds the SOAP actions, both from the same
    /// namespace URI.
    /// </summary>
    private static readonly XNamespace Tr2 = "http://www.onvif.org/ver20/media/wsdl";
    private const string Ns                = "http://www.onvif.org/ver20/media/wsdl";
    private ONVIFDevice _owner;
    private OnvifSoapClient _soap;

    public OnvifMedia2Client(ONVIFDevice owner)
    {
        _owner = owner;
    }

    public void Close()
    {
        _soap?.Dispose();
        _soap = null;
    }

    /// <summary>
    /// Creates a new client only when none is cached or the endpoint URI differs, disposing the
    /// previous one. Process and RequestKeyFrameAsync share the result.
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
    /// A null token adds no Token element, because XElement ignores null content, so the request
    /// then covers every profile. Each entry in types becomes its own Type child. For example,
    /// (token, ["VideoEncoder"]) gives one Token element followed by one Type element.
    /// </summary>
    private static XElement GetProfilesBody(string token, string[] types)
    {
        return new XElement(Tr2 + "GetProfiles",
                            token != null
                                ? OnvifSoapClient.Text(Tr2 + "Token", token)
                                : null,
                            types.Select(t => new XElement(Tr2 + "Type", t)));
    }

    internal async Task Process(EndpointAddress ep,
                                CancellationTokenSource cts, int timeout)
    {
        var soap = EnsureClient(ep);

        // ----------------------------------------------------------------
        //  Single GetProfiles returns everything we need
        // ----------------------------------------------------------------
        var pr =
            await soap
                .CallAsync(Ns + "/GetProfiles",
                           GetProfilesBody(null, ["VideoEncoder", "VideoSource", "AudioDecoder"]),
                           cts.Token).ConfigureAwait(false);
        // The count read here also sets the deadline below. A timeout of 5 with 4 profiles allows
        // 25 seconds from that point.
        var profiles = OnvifSoapClient.ReadAll<MediaProfile>(pr, "Profiles")
                                      .ToList();
        if (profiles.Count == 0)
            throw new ApplicationException("No profiles returned");

        // extend timeout to account for per–profile RPCs
        cts.CancelAfter(TimeSpan.FromSeconds(timeout * (profiles.Count + 1)));

        foreach (var p in profiles.ToList())          // safe to mutate list
        {
            string       mediaUri;
            ONVIFDevice.AgentMediaProfile device;

            // 1) stream URI -------------------------------------------------
            try
            {
                var sr =
                    await soap
                        .CallAsync(Ns + "/GetStreamUri",
                                   new(Tr2 + "GetStreamUri",
                                       OnvifSoapClient.Text(Tr2 + "Protocol", "RTSP"),
                                       OnvifSoapClient.Text(Tr2 + "ProfileToken", p.token)),
                                   cts.Token).ConfigureAwait(false);

                // Takes the first element anywhere in the response whose local name is Uri,
                // whatever its namespace or nesting depth. A missing response or empty text
                // throws, which drops the profile.
                mediaUri = sr?.Descendants()
                              .FirstOrDefault(e => e.Name.LocalName == "Uri")?.Value;

                if (string.IsNullOrEmpty(mediaUri))
                    throw new ApplicationException(
                        "No media URI in GetStreamUri response");

                mediaUri = ONVIFBase.RepairUri(mediaUri);
                // A malformed URI string throws here and also drops the profile.
                var u = new Uri(mediaUri);
                _owner.AdjustURI(ref mediaUri, u.Port, _owner._rtspPort);
                Utilities.Logger.LogMessage("Found media URI:" + mediaUri);
            }
            catch (Exception e)
            {
                // Removal matters, because the check after the loop counts what is left. An
                // OperationCanceledException from the call would also be caught here and drop the
                // profile instead of ending the loop.
                profiles.Remove(p);
                Utilities.Logger.LogException(e, _owner._camera);
                continue;
            }

            // 2) snapshot URI ----------------------------------------------
            try
            {
                var sr =
                    await soap
                        .CallAsync(Ns + "/GetSnapshotUri",
                                   new(Tr2 + "GetSnapshotUri",
                                       OnvifSoapClient.Text(Tr2 + "ProfileToken",
                                        p.token)),
                                   cts.Token)
                        .ConfigureAwait(false);

                // Uses the same first-Uri-descendant lookup. An empty result silently adds
                // nothing.
                var snapshotUri = sr?.Descendants()
                                     .FirstOrDefault(e => e.Name.LocalName == "Uri")
                                     ?.Value;
                if (!string.IsNullOrEmpty(snapshotUri))
                {
                    snapshotUri = ONVIFBase.RepairUri(snapshotUri);
                    var u = new Uri(snapshotUri);
                    _owner.AdjustURI(ref snapshotUri, u.Port, _owner._httpPort);
                    _owner.SnapshotURIs.Add(snapshotUri);
                    Utilities.Logger.LogMessage("Found snapshot URI:" +
                                                snapshotUri);
                }
            }
            catch (Exception)
            {
                // real device refused, ignore
            }

            // This checks the owner's list built up over all profiles, not just the current one.
            if (_owner.SnapshotURIs.Count == 0)
            {
                Utilities.Logger.LogMessage("Snapshots not supported", _owner._camera);
            }

            // 3) Back-channel / talk ---------------------------------------
            bool hasTalk =
                p.Configurations?.AudioDecoder != null;

            // An AudioDecoder configuration already attached to the profile settles the question.
            // Only otherwise is the device asked for decoders usable with this profile token.
            if (!hasTalk)
            {
                // ask explicitly
                try
                {
                    // Uses CancellationToken.None, so the deadline on cts cannot interrupt this
                    // optional query.
                    var ar =
                        await soap
                            .CallAsync(Ns +
                                       "/GetAudioDecoderConfigurations",
                                       new(Tr2 +
                                           "GetAudioDecoderConfigurations",
                                           OnvifSoapClient.Text(Tr2 +
                                               "ProfileToken", p.token)),
                                       CancellationToken.None)
                            .ConfigureAwait(false);
                    var ads = OnvifSoapClient
                              .ReadAll<AudioDecoderConfiguration>(ar,
                                           "Configurations");
                    // Any non-empty list counts as talk support.
                    if (ads.Length != 0)
                        hasTalk = true;        // we have talk support
                }
                catch (Exception)
                {
                    // refused – we keep hasTalk == false
                }
            }

            if (!hasTalk)
            {
                Utilities.Logger.LogMessage("Talk not supported", _owner._camera);
            }
            else
            {
                Utilities.Logger.LogMessage("Talk supported via back channel");
            }

            // 4) video source token -----------------------------------------
            var vsToken = p.Configurations?.VideoSource?.SourceToken;
            // Only when the first GetProfiles gave no source token does this ask for this token's
            // VideoSource configuration alone. The first returned profile is used, and a failure
            // leaves vsToken null, which is stored as is.
            if (vsToken == null)
            {
                // explicit second call only if missing
                try
                {
                    var pr2 =
                        await soap
                            .CallAsync(Ns + "/GetProfiles",
                                       GetProfilesBody(p.token,
                                        [
                                            "VideoSource"
                                        ]),
                                       CancellationToken.None)
                            .ConfigureAwait(false);
                    vsToken = OnvifSoapClient.ReadAll<MediaProfile>(pr2, "Profiles")
                              .FirstOrDefault()?.Configurations?.VideoSource
                                  ?.SourceToken;
                }
                catch (Exception)
                {
                    /* optional */
                }
            }

            // Resolution starts as Size.Empty (0 by 0) and is filled in below when a value is
            // found.
            device = new()
                     {
                         token = p.token,
                         resolution = Size.Empty,
                         uri = mediaUri,
                         hasTalk = hasTalk,
                         videoSourceToken = vsToken
                     };

            // 5) resolution -------------------------------------------------
            if (p.Configurations?.VideoEncoder?.Resolution != null)
            {
                device.resolution.Width = p.Configurations.VideoEncoder.Resolution.Width;
                device.resolution.Height = p.Configurations.VideoEncoder.Resolution.Height;
            }
            else
            {
                // Unlike the two fallbacks above, this request uses cts.Token, so the deadline can
                // cancel it. Any failure is logged, the resolution stays 0 by 0, and the profile
                // is still added.
                try
                {
                    var pr3 =
                        await soap
                            .CallAsync(Ns + "/GetProfiles",
                                       GetProfilesBody(p.token,
                                        ["VideoEncoder"]),
                                       cts.Token)
                            .ConfigureAwait(false);
                    var res = OnvifSoapClient.ReadAll<MediaProfile>(pr3, "Profiles")
                              .FirstOrDefault()?.Configurations?.VideoEncoder
                                  ?.Resolution;
                    if (res != null)
                    {
                        device.resolution.Width = res.Width;
                        device.resolution.Height = res.Height;
                    }
                }
                catch (Exception e)
                {
                    Utilities.Logger.LogException( e ,_owner._camera);
                }
            }

            // Registers the profile as soon as it is built, so profiles added before a later
            // exception stay with the owner.
            _owner.AddProfile(device);
        }

        // This is reached only when the stream-URI catch removed every profile. The other lookups
        // never remove one.
        if (profiles.Count == 0)
            throw new ApplicationException(
                "No usable Media2 profiles (all GetStreamUri requests failed)");
    }

    /// <summary>
    /// Asks the device for a synchronization point on one profile through the cached client. The
    /// local function only wraps that single call, and errors or cancellation from ct reach the
    /// caller.
    /// </summary>
    internal async Task RequestKeyFrameAsync(EndpointAddress ep,
        string profileToken, CancellationToken ct)
    {
        var soap = EnsureClient(ep);

        Task SetSyncPoint() =>
            soap.CallAsync(Ns + "/SetSynchronizationPoint",
                           new(Tr2 + "SetSynchronizationPoint",
                               OnvifSoapClient.Text(Tr2 + "ProfileToken",
                                                    profileToken)),
                           ct);

        await SetSyncPoint().ConfigureAwait(false);
    }
}
