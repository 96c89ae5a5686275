using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using AlmeLio.Objects;
using AlmeLio.Utilities;

namespace AlmeLio.Cloud;

/// <summary>
/// The cloud providers by their key ("s3", "nextcloud", "drive") and the one upload queue they
/// share. A device's cloud settings name its provider and the remote folder and path its files go
/// to.
/// </summary>
public static class CloudGateway
{
    /// <summary>
    /// Keyed by each provider's CloudBase.Provider. Declared before the queue, which starts one
    /// worker per key when it is built.
    /// </summary>
    public static readonly Dictionary<string, ICloudProviderAsync> Providers =
        new ICloudProviderAsync[] { new S3(), new NextCloud(), new Drive() }
            .ToDictionary(p => ((CloudBase)p).Provider);

    private static readonly CloudUploadManager _uploads = new CloudUploadManager();
    private static int _stopped;

    public static ICloudProviderAsync GetProvider(string provider)
    {
        if (string.IsNullOrEmpty(provider))
            return null;
        return Providers.TryGetValue(provider.ToLowerInvariant().Replace(" ", ""), out var p) ? p : null;
    }

    /// <summary>
    /// Queues a file of a device for upload to the device's provider. Returns the status text in
    /// the language lc; ok is true once the file is queued.
    /// </summary>
    public static string Upload(IAgentControl ctrl, string file, string lc, out bool ok)
    {
        ok = false;
        string provider, remoteFolder, path;
        switch (ctrl?.DataObject)
        {
            case ConfigurationData.objectsCamera cam:
                provider = cam.settings.cloudprovider.provider;
                remoteFolder = cam.settings.cloudprovider.remoteFolder;
                path = cam.settings.cloudprovider.path;
                break;
            case ConfigurationData.objectsMicrophone mic:
                provider = mic.settings.cloudprovider.provider;
                remoteFolder = mic.settings.cloudprovider.remoteFolder;
                path = mic.settings.cloudprovider.path;
                break;
            default:
                return LocRm.GetString("failed", lc);
        }

        var cp = GetProvider(provider);
        if (cp == null || !cp.Configured)
            return LocRm.GetString("cloudaddsettings", lc);

        // Photos sit in the device's grabs folder; recordings are video for a camera and audio
        // for a microphone, the names of the media folders they are kept in.
        var folder = Path.GetFileName(Path.GetDirectoryName(file) ?? "");
        var mediaType = string.Equals(folder, "grabs", StringComparison.OrdinalIgnoreCase) ? "grabs" : ctrl.ObjectTypeID == 1 ? "audio" : "video";
        path = (path ?? "").Replace("{MEDIATYPE}", mediaType, StringComparison.OrdinalIgnoreCase)
            .Replace("{NAME}", ctrl.ObjectName, StringComparison.OrdinalIgnoreCase);

        var entry = new UploadEntry
        {
            Provider = ((CloudBase)cp).Provider,
            SourceFilename = file,
            DestinationPath = (remoteFolder ?? "").TrimEnd('/', '\\') + "/" + path,
            DestinationFilename = Path.GetFileName(file)
        };
        if (!_uploads.TryEnqueue(entry, out var error))
            return LocRm.GetString(error, lc);

        ok = true;
        return LocRm.GetString("uploadqueued", lc);
    }

    /// <summary>Queues a file of a device for upload and logs a refusal.</summary>
    public static void Upload(IAgentControl ctrl, string file)
    {
        var msg = Upload(ctrl, file, "en", out bool ok);
        if (!ok)
            Logger.LogError("Cloud upload of " + Path.GetFileName(file) + " not queued: " + msg, ctrl, false, "CloudUpload");
    }

    /// <summary>
    /// Stops the queue and the providers. Uploads under way are cancelled and later uploads are
    /// refused; the queue saved on disk is taken up again at the next start.
    /// </summary>
    public static void StopAll()
    {
        if (Interlocked.Exchange(ref _stopped, 1) != 0)
            return;
        _uploads.Dispose();
        foreach (var p in Providers.Values)
            p.Stop();
    }
}
