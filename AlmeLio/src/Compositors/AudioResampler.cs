/*
 * Caches format converters keyed by source and target format, so a pair already in the cache
 * returns its existing converter. Dispose disposes every cached converter and empties the cache.
 */
using AlmeLio.Utilities;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System.Collections.Concurrent;
using AlmeLio.Sources.Audio;
using AlmeLio.Talk;
using System.Runtime.InteropServices;


namespace AlmeLio.Compositors
{
    internal class AudioResampler : IDisposable
    {
        private readonly ConcurrentDictionary<(WaveFormat from, WaveFormat to), WaveFormatConverter> _converters = new();

        internal WaveFormatConverter GetConverter(WaveFormat fromFormat, WaveFormat toFormat = null)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(AudioResampler));

            if (fromFormat == null) throw new ArgumentNullException(nameof(fromFormat));
            // A missing target falls back to the shared output format; if that is also null, the
            // call throws.
            toFormat ??= Statics.OutFormat ?? throw new ArgumentNullException(nameof(toFormat));

            var key = (fromFormat, toFormat);
            return _converters.GetOrAdd(key, _ => new WaveFormatConverter(fromFormat, toFormat));
        }

        private bool _disposed;

        public void Dispose()
        {
            // Repeated calls return without disposing again.
            if (_disposed) return;
            foreach (var converter in _converters.Values) converter.Dispose();
            _converters.Clear();
            _disposed = true;
            GC.SuppressFinalize(this);
        }
    }
}
