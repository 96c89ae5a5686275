using System.Threading;
using System.Threading.Tasks;

namespace AlmeLio.Cloud;

/// <summary>
/// A cloud storage provider the upload queue hands files to. UploadAsync reports the outcome in
/// its result rather than by throwing; the settings pages use the rest.
/// </summary>
public interface ICloudProviderAsync
{
    string CloudName { get; }
    bool Configured { get; }
    string AuthURL { get; }
    bool Authorise(string code, string username, string password);
    void Reset();
    void Stop();
    Task<UploadResult> UploadAsync(UploadEntry ue, CancellationToken ct);
    string UI(string authURL, string lc);
    string Button(string lc);
}
