// Stand-in for the NDI SDK's .NET wrapper (namespace NewTek.NDI; not served here): a plain stand-in
// for the device SDK. Without an NDI runtime no source is ever found, so Sources stays empty.
using System.Collections.ObjectModel;

namespace NewTek.NDI
{
    public class Source
    {
        public string Name { get; set; }
        public Uri Uri { get; set; }
    }

    public class Finder : IDisposable
    {
        public Finder(bool showLocalSources = false, string groups = null, string extraIps = null)
        {
        }

        public ObservableCollection<Source> Sources { get; } = new ObservableCollection<Source>();

        public void Dispose()
        {
        }
    }
}
