/*
 * Contract for a cloud storage provider: authorisation, file upload with an out success flag,
 * stopping, status flags, and UI markup.
 */
using AlmeLio.SQL;

namespace AlmeLio.Cloud;

public interface ICloudProvider
{
    string CloudName { get; }
    string Upload(string filename, string folder, string path, string destinationFilename, out bool success);
    void Stop();
    bool Authorise(string code, string username, string password);
    bool Failed { get; }
    bool Configured { get; }
    string AuthURL { get; }
    string UI(string authURL, string lc);
    string Button(string lc);
}
