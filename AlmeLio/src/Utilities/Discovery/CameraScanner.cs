using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace AlmeLio.Utilities.Discovery
{
    /// <summary>
    /// Finds the stream addresses one camera answers: every address of its make in the camera
    /// database (of every make for an unlisted one) is built for the camera's host, channel and
    /// login and tried through URLDiscovery. Entries whose version names the model are tried
    /// first. The addresses that answered are collected in DeviceScanResults.
    /// </summary>
    public class CameraScanner
    {
        private const int MaxParallel = 6;
        private static readonly Lock _resultsLock = new();
        private static List<DeviceScanResult> _results;
        private CancellationTokenSource _cts;
        private volatile bool _running;

        /// <summary>The scanner the add-device wizard drives.</summary>
        public static CameraScanner DeviceScanner { get; } = new CameraScanner();

        /// <summary>The addresses found so far by the last scan; null before any scan.</summary>
        public static List<DeviceScanResult> DeviceScanResults
        {
            get
            {
                using (_resultsLock.EnterScope())
                    return _results?.ToList();
            }
        }

        public int Channel { get; set; }
        public string Make { get; set; }
        public string Model { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public Uri Uri { get; set; }

        public bool Running => _running;

        /// <summary>
        /// Starts a scan of Uri with the entries of <paramref name="make"/> (all makes when null);
        /// a running scan is stopped first.
        /// </summary>
        public void ScanCamera(ConfigurationData.ManufacturersManufacturer make, string lc)
        {
            Stop();
            var entries = Candidates(make);
            var uri = Uri;
            string username = Username ?? "", password = Password ?? "";
            int channel = Channel;
            using (_resultsLock.EnterScope())
                _results = new List<DeviceScanResult>();
            var cts = new CancellationTokenSource();
            _cts = cts;
            _running = true;
            _ = Task.Run(async () =>
            {
                try
                {
                    using var discoverer = new URLDiscovery(uri, username, password, lc);
                    await Parallel.ForEachAsync(entries, new ParallelOptions { MaxDegreeOfParallelism = MaxParallel, CancellationToken = cts.Token },
                        async (entry, ct) =>
                        {
                            var pair = await discoverer.GetAddr(entry, channel, username, password).ConfigureAwait(false);
                            if (pair == null || ct.IsCancellationRequested)
                                return;
                            using (_resultsLock.EnterScope())
                                _results.Add(new DeviceScanResult { Source = entry.Source, URL = pair.Address.AbsoluteUri, DisplayURL = pair.DisplayAddress, ID = entry.id });
                        }).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex, null, nameof(CameraScanner));
                }
                finally
                {
                    if (_cts == cts)
                        _running = false;
                }
            });
        }

        public void Stop()
        {
            _cts?.Cancel();
            _running = false;
        }

        private List<ConfigurationData.ManufacturersManufacturerUrl> Candidates(ConfigurationData.ManufacturersManufacturer make)
        {
            var makes = make != null ? new List<ConfigurationData.ManufacturersManufacturer> { make } : Statics.Sources;
            string model = (Model ?? "").Trim();
            // The same address appears under many models; each is tried once, the model's own first.
            return makes.SelectMany(m => m.url ?? new List<ConfigurationData.ManufacturersManufacturerUrl>())
                .OrderByDescending(u => model.Length > 0 && string.Equals(u.version, model, StringComparison.OrdinalIgnoreCase))
                .GroupBy(u => ((u.prefix ?? "").ToLowerInvariant(), u.url ?? "", u.port, (u.Source ?? "").ToLowerInvariant()))
                .Select(g => g.First())
                .ToList();
        }

        /// <summary>One address a camera answered: its source type, address, address without password and database entry id.</summary>
        public class DeviceScanResult
        {
            public string Source { get; set; }
            public string URL { get; set; }
            public string DisplayURL { get; set; }
            public int ID { get; set; }
        }
    }
}
