/*
 * Keeps the write side and the lifetime of the analytics database. Enqueue filters events and puts
 * them in a bounded channel. The first Enqueue or Ready starts one writer task, which opens the
 * file (moving an unreadable one aside), completes _opened, and then drains the channel in batches
 * of up to 5000, each written in one transaction through Write. Write turns each event into source
 * rows, raw rows and hourly HourTotal upserts, and the _sources cache saves a lookup per event.
 * PruneAsync removes old raw rows at open and every six hours, and Close stops intake, gives the
 * writer up to five seconds, and closes the connection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using System.Threading.Tasks;
using AlmeLio.Utilities;
using SQLite;

namespace AlmeLio.Analytics
{
    /// <summary>
    /// A queryable history per camera, zone and line, kept for the last N days.
    ///
    /// One SQLite file, one writer task: the analysis threads hand over small records and a
    /// single background loop writes them in transactions about once a second. Queries read
    /// through the same async connection; the database runs in WAL mode. A batch that fails to
    /// write is logged and dropped.
    ///
    /// Per hour it keeps how many objects were seen, object-seconds and zone-seconds, zone
    /// entries, line crossings each way, tailgating, and the largest object, zone and queue
    /// counts. Object visits, zone visits, line crossings, heat grids, counter buckets and speed
    /// samples are kept as rows as well.
    /// </summary>
    public sealed partial class AnalyticsStore
    {
        /// <summary>
        /// Built by the parameterless constructor: no path and no retention override, so FilePath
        /// and the configured retention are used.
        /// </summary>
        public static readonly AnalyticsStore Instance = new();

        /// <summary>
        /// The upper edges of the dwell bands, in seconds. Six edges give seven bands, and the last
        /// one has no upper bound.
        /// </summary>
        public static readonly int[] DwellEdges = {10, 30, 60, 120, 300, 900};

        /// <summary>
        /// When 20000 events are waiting, DropOldest discards the oldest queued one to make room,
        /// so TryWrite never blocks the analysis threads and the newest events are kept.
        /// SingleReader holds because only WriteLoop reads.
        /// </summary>
        private readonly Channel<AnalyticsEvent> _queue = Channel.CreateBounded<AnalyticsEvent>(
            new BoundedChannelOptions(20000)
            {
                SingleReader = true,
                FullMode = BoundedChannelFullMode.DropOldest,
            });

        private readonly object _startLock = new();
        private Task _writer;
        /// <summary>
        /// Volatile so a Close on one thread is seen at once by Enqueue, Ready and the writer on
        /// others.
        /// </summary>
        private volatile bool _closing;
        private SQLiteAsyncConnection _db;
        private DateTime _lastPrune = DateTime.MinValue;
        private readonly string _path;

        /// <summary>
        /// Completes with true once the file is open, and with false when opening fails or Close
        /// runs first. RunContinuationsAsynchronously keeps waiting queries from running inline on
        /// the thread that completes it.
        /// </summary>
        private readonly TaskCompletionSource<bool> _opened =
            new(TaskCreationOptions.RunContinuationsAsynchronously);

        private AnalyticsStore()
        {
        }

        /// <summary>
        /// Opens a store on the given file with its own retention in days, in place of FilePath and
        /// the configured value.
        /// </summary>
        internal AnalyticsStore(string path, int retentionDays)
        {
            _path = path;
            _retentionDays = retentionDays;
        }

        public static string FilePath => Path.Combine(Statics.AppDataPath, "XML", "analytics.db3");

        /// <summary>
        /// A path given to the constructor takes precedence over the default file.
        /// </summary>
        private string PathInUse => _path ?? FilePath;

        /// Queues an event for the writer and returns straight away; events the store does not
        /// keep are ignored.
        public void Enqueue(AnalyticsEvent e)
        {
            if (_closing || e == null)
            {
                return;
            }

            // Counter and speed events are keyed by CounterId and need no camera identity.
            if (e.Type is AnalyticsEventType.CounterCount or AnalyticsEventType.Speed)
            {
                if (string.IsNullOrEmpty(e.CounterId))
                {
                    return;
                }

                EnsureStarted();
                _queue.Writer.TryWrite(e);
                return;
            }

            if (string.IsNullOrEmpty(e.CameraIdent))
            {
                return;
            }

            // Only these event types are stored; any other type is dropped before it reaches the
            // queue.
            switch (e.Type)
            {
                case AnalyticsEventType.ObjectDisappeared:
                case AnalyticsEventType.ZoneJoined:
                case AnalyticsEventType.ZoneLeft:
                case AnalyticsEventType.LineCrossed:
                case AnalyticsEventType.ZoneCount:
                case AnalyticsEventType.CameraCount:
                case AnalyticsEventType.Heat:
                case AnalyticsEventType.ZoneQueue:
                    break;
                default:
                    return;
            }

            EnsureStarted();
            // The result of TryWrite is not checked: with DropOldest it fails only after Close has
            // completed the channel.
            _queue.Writer.TryWrite(e);
        }

        // The file is only opened once something is written or asked for.
        private void EnsureStarted()
        {
            // After the writer has started this returns without locking. The lock, with the second
            // check inside it, makes sure only one WriteLoop starts when two threads arrive
            // together.
            if (_writer != null)
            {
                return;
            }

            lock (_startLock)
            {
                if (_writer == null)
                {
                    _writer = Task.Run(WriteLoop);
                }
            }
        }

        public async Task<bool> Ready()
        {
            if (_closing)
            {
                return false;
            }

            // A query may be the store's first use, so it starts the writer to get the file
            // opened. It then waits for opening and checks _closing again, because Close may have
            // begun meanwhile.
            EnsureStarted();
            return await _opened.Task.ConfigureAwait(false) && !_closing;
        }

        public async Task Close()
        {
            _closing = true;
            // Completing the channel stops new events, and WaitToReadAsync in WriteLoop returns
            // false once the rest is drained, which ends the loop.
            _queue.Writer.TryComplete();
            var task = _writer;
            if (task != null)
            {
                // Waits at most five seconds for the last batches; the connection is closed after
                // that whether or not the writer has finished.
                await Task.WhenAny(task, Task.Delay(5000)).ConfigureAwait(false);
            }

            // Releases any Ready callers still waiting if the writer never got the file open; when
            // opening has already finished this does nothing.
            _opened.TrySetResult(false);
            try
            {
                if (_db != null)
                {
                    await _db.CloseAsync().ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        // ---- Writing -----------------------------------------------------------------

        private async Task WriteLoop()
        {
            try
            {
                // When opening fails, _opened becomes false and the loop returns before reading
                // the channel, so every later Ready call returns false.
                await OpenAsync().ConfigureAwait(false);
                _opened.TrySetResult(true);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, "Analytics database could not be opened - analytics data will not be stored");
                _opened.TrySetResult(false);
                return;
            }

            var reader = _queue.Reader;
            var batch = new List<AnalyticsEvent>();
            try
            {
                // WaitToReadAsync returns false only once the channel has been completed and
                // emptied.
                while (await reader.WaitToReadAsync().ConfigureAwait(false))
                {
                    // While closing the delay is skipped, so what is left is written quickly
                    // within Close's five-second wait.
                    if (!_closing)
                    {
                        // Gather what arrives in the next second, so it goes out in one transaction.
                        await Task.Delay(1000).ConfigureAwait(false);
                    }

                    batch.Clear();
                    // At most 5000 events go into one transaction. Any remainder stays queued, and
                    // the next pass sees it at once through WaitToReadAsync.
                    while (batch.Count < 5000 && reader.TryRead(out var e))
                    {
                        batch.Add(e);
                    }

                    if (batch.Count == 0)
                    {
                        continue;
                    }

                    try
                    {
                        var rows = batch.ToArray();
                        // The callback runs the synchronous Write for each event on the underlying
                        // connection. An exception rolls back the whole batch, so all of those
                        // events are lost together.
                        await _db.RunInTransactionAsync(conn =>
                        {
                            foreach (var e in rows)
                            {
                                Write(conn, e);
                            }
                        }).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        _sources.Clear(); // cached source rows may not have been stored
                        Logger.LogException(ex, "Analytics write failed");
                    }

                    // Prunes at most once every six hours, counted from the last prune, including
                    // the one done at open.
                    if (!_closing && (DateTime.UtcNow - _lastPrune).TotalHours >= 6)
                    {
                        await PruneAsync().ConfigureAwait(false);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, "Analytics writer stopped");
            }
        }

        private async Task OpenAsync()
        {
            var path = PathInUse;
            // The folder is created first, because SQLite creates the database file but not
            // missing directories.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);

            try
            {
                await OpenAtAsync(path).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // An unreadable database is moved aside and a new one started, rather than
                // losing analytics for ever.
                Logger.LogException(ex, "Analytics database is unreadable - starting a new one");
                try
                {
                    // The failed connection is closed before the file is moved; errors are ignored
                    // because the file is being replaced anyway.
                    if (_db != null)
                    {
                        await _db.CloseAsync().ConfigureAwait(false);
                    }
                }
                catch
                {
                }

                _db = null;

                // The UTC timestamp, to the second, keeps each damaged copy under its own name.
                var damaged = path + ".damaged-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss",
                    CultureInfo.InvariantCulture);
                if (File.Exists(path))
                {
                    File.Move(path, damaged);
                }

                // The WAL and shared-memory files belong to the old database; if left in place,
                // the new file of the same name would take them up.
                foreach (var part in new[] {"-wal", "-shm"})
                {
                    if (File.Exists(path + part))
                    {
                        File.Delete(path + part);
                    }
                }

                // A second failure is not caught here. It reaches WriteLoop, which marks the store
                // as not opened.
                await OpenAtAsync(path).ConfigureAwait(false);
            }

            // Prunes once at open, which also sets _lastPrune for the six-hour check.
            await PruneAsync().ConfigureAwait(false);
        }

        private async Task OpenAtAsync(string path)
        {
            // FullMutex serializes use of the connection between the query callers and the writer.
            _db = new SQLiteAsyncConnection(path, SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create
                | SQLiteOpenFlags.FullMutex, true);

            // Check the file up front, so a damaged database is found here and not on a later write.
            var check = await _db.ExecuteScalarAsync<string>("PRAGMA quick_check(1);").ConfigureAwait(false);
            // quick_check(1) returns the single text "ok" for a sound file. Anything else throws,
            // which sends OpenAsync into its replace path.
            if (check != "ok")
            {
                throw new InvalidDataException("integrity check: " + check);
            }

            await _db.CreateTableAsync<AnalyticsSourceRow>().ConfigureAwait(false);
            await _db.CreateTableAsync<ObjectVisitRow>().ConfigureAwait(false);
            await _db.CreateTableAsync<ZoneVisitRow>().ConfigureAwait(false);
            await _db.CreateTableAsync<LineCrossingRow>().ConfigureAwait(false);
            await _db.CreateTableAsync<HourTotalRow>().ConfigureAwait(false);
            await _db.CreateTableAsync<HeatHourRow>().ConfigureAwait(false);
            await _db.CreateTableAsync<CounterBucketRow>().ConfigureAwait(false);
            await _db.CreateTableAsync<SpeedSampleRow>().ConfigureAwait(false);
            // These unique indexes are what the ON CONFLICT upserts in Write name; SQLite rejects
            // an ON CONFLICT target that has no matching unique index. ux_source also makes the
            // INSERT OR IGNORE in EnsureSources skip rows that already exist.
            await _db.ExecuteAsync("CREATE UNIQUE INDEX IF NOT EXISTS ux_counterbucket ON CounterBucket(CounterId, Bucket)")
                     .ConfigureAwait(false);
            await _db.ExecuteAsync("CREATE UNIQUE INDEX IF NOT EXISTS ux_heathour ON HeatHour(CameraSourceId, Label, Hour)")
                     .ConfigureAwait(false);
            await _db.ExecuteAsync("CREATE UNIQUE INDEX IF NOT EXISTS ux_source ON Source(CameraIdent, Kind, SourceKey)")
                     .ConfigureAwait(false);
            await _db.ExecuteAsync("CREATE UNIQUE INDEX IF NOT EXISTS ux_hourtotal ON HourTotal(SourceId, Label, Hour, Metric)")
                     .ConfigureAwait(false);
            // WAL mode lets queries read while the writer's transaction is open.
            await _db.EnableWriteAheadLoggingAsync().ConfigureAwait(false);
            await _db.ExecuteScalarAsync<long>("PRAGMA journal_size_limit=16777216;").ConfigureAwait(false);
            Logger.LogSystem("Analytics database ready: " + path);
        }

        private void Write(SQLiteConnection conn, AnalyticsEvent e)
        {
            // Event time as Unix milliseconds, the unit used by every time column except Hour and
            // Bucket.
            long utc = Ms(e.TimeUtc);
            if (e.Type == AnalyticsEventType.Speed)
            {
                // Only valid, positive speeds are kept.
                if (e.Speed > 0 && !double.IsInfinity(e.Speed) && !double.IsNaN(e.Speed))
                {
                    // Forward comes from the event's Right flag; samples are plain inserts, one
                    // row per measurement.
                    conn.Insert(new SpeedSampleRow
                    {
                        TrapId = e.CounterId,
                        TimeUtc = utc,
                        Label = e.Label ?? "",
                        Speed = e.Speed,
                        Forward = e.Right,
                    });
                }

                return;
            }

            if (e.Type == AnalyticsEventType.CounterCount)
            {
                // One row per five-minute bucket: the peak and the latest value.
                int count = Math.Max(0, e.Count);
                // The bucket is the time divided by 300000 (five minutes). Peak keeps the highest
                // count and Value the most recent one: counts 3, 7 and 5 in one bucket leave Peak
                // 7 and Value 5. Negative counts were raised to 0 above.
                conn.Execute(
                    "INSERT INTO CounterBucket(CounterId,Bucket,Peak,Value) VALUES(?,?,?,?) "
                    + "ON CONFLICT(CounterId,Bucket) DO UPDATE SET Peak=MAX(Peak,excluded.Peak), Value=excluded.Value",
                    e.CounterId, utc / 300000L, count, count);
                return;
            }

            // Every event belongs to its camera's source; zones and lines are sources of their own,
            // keyed within the camera.
            string label = e.Label ?? "";
            // The camera's own source is kind 0 with an empty key; it is looked up for every
            // camera event, which also keeps its name and last-seen time current.
            int camera = Source(conn, e, 0, "", 0, utc);
            switch (e.Type)
            {
                case AnalyticsEventType.ObjectDisappeared:
                    // Seconds is how long the object was seen, so its start is worked back from
                    // the time it disappeared; a negative value counts as 0.
                    long since = utc - (long) (Math.Max(0, e.Seconds) * 1000);
                    conn.Insert(new ObjectVisitRow
                    {
                        CameraSourceId = camera,
                        ObjectId = e.ObjectId,
                        Label = label,
                        StartUtc = since,
                        EndUtc = utc,
                        Path = e.Path,
                    });
                    // Counted in the hour the object arrived; its seconds are spread over the
                    // hours it stayed.
                    Add(conn, camera, label, since / 3600000L, 0, 1);
                    // Metric 0 counts the object once in its arrival hour, and metric 1 spreads
                    // its seconds over the hours it stayed.
                    SpreadSeconds(conn, camera, label, since, utc, 1);
                    break;

                case AnalyticsEventType.ZoneJoined:
                    if (string.IsNullOrEmpty(e.ZoneKey))
                    {
                        break;
                    }

                    // Zones are kind 1, keyed within the camera by ZoneKey, with Zone as their
                    // number.
                    int zone = Source(conn, e, 1, e.ZoneKey, e.Zone, utc, e.SourceName ?? "");
                    Add(conn, zone, label, utc / 3600000L, 2, 1);
                    break;

                case AnalyticsEventType.ZoneQueue:
                    // The largest queue length seen in the hour.
                    if (string.IsNullOrEmpty(e.ZoneKey) || e.Count <= 0)
                    {
                        break;
                    }

                    // The queue length goes into metric 9 through a MAX upsert, so each hour keeps
                    // its longest queue; counts of zero or less are skipped.
                    int theQueue = Source(conn, e, 1, e.ZoneKey, e.Zone, utc, e.SourceName ?? "");
                    conn.Execute(
                        "INSERT INTO HourTotal(SourceId,Label,Hour,Metric,Value) VALUES(?,?,?,?,?) "
                        + "ON CONFLICT(SourceId,Label,Hour,Metric) DO UPDATE SET Value=MAX(Value,excluded.Value)",
                        theQueue, label, utc / 3600000L, 9, (double) e.Count);
                    break;

                case AnalyticsEventType.ZoneLeft:
                    if (string.IsNullOrEmpty(e.ZoneKey))
                    {
                        break;
                    }

                    int leftZone = Source(conn, e, 1, e.ZoneKey, e.Zone, utc, e.SourceName ?? "");
                    // The previous zone is looked up without a name, so its stored name is left
                    // unchanged. 0 marks no previous zone, which ZoneFlow reports as such.
                    int prev = string.IsNullOrEmpty(e.FromZoneKey)
                        ? 0 : Source(conn, e, 1, e.FromZoneKey, e.FromZone, utc);
                    // The entry time is worked back from the leave time and the seconds spent, the
                    // same way visit starts are.
                    long enter = utc - (long) (Math.Max(0, e.Seconds) * 1000);
                    conn.Insert(new ZoneVisitRow
                    {
                        ZoneSourceId = leftZone,
                        CameraSourceId = camera,
                        FromZoneSourceId = prev,
                        ObjectId = e.ObjectId,
                        Label = label,
                        EnterUtc = enter,
                        Seconds = Math.Max(0, e.Seconds),
                    });
                    // Metric 3 spreads the zone-seconds over the hours of the visit; the entry
                    // itself was counted when ZoneJoined arrived.
                    SpreadSeconds(conn, leftZone, label, enter, utc, 3);
                    break;

                case AnalyticsEventType.LineCrossed:
                    if (string.IsNullOrEmpty(e.LineKey))
                    {
                        break;
                    }

                    // Lines are kind 2, keyed by LineKey and numbered by Wire.
                    int line = Source(conn, e, 2, e.LineKey, e.Wire, utc, e.SourceName ?? "");
                    conn.Insert(new LineCrossingRow
                    {
                        LineSourceId = line,
                        CameraSourceId = camera,
                        ObjectId = e.ObjectId,
                        Label = label,
                        Right = e.Right,
                        Tailgating = e.Tailgating,
                        TimeUtc = utc,
                    });
                    // Metric 6 counts right-hand crossings and metric 5 the others; tailgating
                    // crossings also add to metric 7.
                    Add(conn, line, label, utc / 3600000L, e.Right ? 6 : 5, 1);
                    if (e.Tailgating)
                    {
                        Add(conn, line, label, utc / 3600000L, 7, 1);
                    }

                    break;

                case AnalyticsEventType.Heat:
                    byte[] packed = AnalyticsHeat.Encode(e.HeatGrid);
                    // Encode returning null means there is no grid to store.
                    if (packed == null)
                    {
                        break;
                    }

                    // Heat is filed under the event's own HeatHour, not under the hour of its time
                    // stamp.
                    var stored = conn.Query<HeatHourRow>(
                        "SELECT * FROM HeatHour WHERE CameraSourceId = ? AND Label = ? AND Hour = ?",
                        camera, label, e.HeatHour).FirstOrDefault();
                    if (stored == null)
                    {
                        conn.Insert(new HeatHourRow
                        {
                            CameraSourceId = camera,
                            Label = label,
                            Hour = e.HeatHour,
                            Data = packed,
                        });
                    }
                    else
                    {
                        // Both packed grids are decoded into one grid, added together and encoded
                        // again. The existing row is updated in place, so ux_heathour keeps one
                        // row per camera, label and hour.
                        var grid = new float[3072];
                        AnalyticsHeat.AddInto(grid, stored.Data);
                        AnalyticsHeat.AddInto(grid, packed);
                        stored.Data = AnalyticsHeat.Encode(grid);
                        conn.Update(stored);
                    }

                    break;

                case AnalyticsEventType.ZoneCount:
                    // The largest number of objects in the zone at once in the hour; empty zones
                    // are skipped.
                    if (string.IsNullOrEmpty(e.ZoneKey) || e.Count <= 0)
                    {
                        break;
                    }

                    int z = Source(conn, e, 1, e.ZoneKey, e.Zone, utc, e.SourceName ?? "");
                    // Metric 4 keeps the hour's largest number in the zone at once, through the
                    // MAX upsert.
                    conn.Execute(
                        "INSERT INTO HourTotal(SourceId,Label,Hour,Metric,Value) VALUES(?,?,?,?,?) "
                        + "ON CONFLICT(SourceId,Label,Hour,Metric) DO UPDATE SET Value=MAX(Value,excluded.Value)",
                        z, label, utc / 3600000L, 4, (double) e.Count);
                    break;

                case AnalyticsEventType.CameraCount:
                    // The largest number of objects in the camera's view at once in the hour.
                    if (e.Count <= 0)
                    {
                        break;
                    }

                    // Metric 8 is stored on the camera's own source.
                    conn.Execute(
                        "INSERT INTO HourTotal(SourceId,Label,Hour,Metric,Value) VALUES(?,?,?,?,?) "
                        + "ON CONFLICT(SourceId,Label,Hour,Metric) DO UPDATE SET Value=MAX(Value,excluded.Value)",
                        camera, label, utc / 3600000L, 8, (double) e.Count);
                    break;
            }
        }

        private static void Add(SQLiteConnection conn, int source, string label, long hour, int metric, double value)
        {
            // The first value in an hour inserts the row, and later ones add to it; two crossings
            // in the same hour leave a Value of 2.
            conn.Execute(
                "INSERT INTO HourTotal(SourceId,Label,Hour,Metric,Value) VALUES(?,?,?,?,?) "
                + "ON CONFLICT(SourceId,Label,Hour,Metric) DO UPDATE SET Value=Value+excluded.Value",
                source, label, hour, metric, value);
        }

        /// Split a presence across the hours it spans, at most 744 hours.
        private static void SpreadSeconds(SQLiteConnection conn, int source, string label, long fromMs, long toMs, int metric)
        {
            long start = fromMs;
            int guard = 0;
            // Each pass fills up to the next hour boundary. From 3000000 to 4000000 ms, hour 0
            // gets 600 s and hour 1 gets 400 s. The guard stops after 744 hours (31 days), so a
            // longer presence only fills its first 744 hours.
            while (start < toMs && guard++ < 744)
            {
                long end = Math.Min((start / 3600000L + 1) * 3600000L, toMs);
                Add(conn, source, label, start / 3600000L, metric, (end - start) / 1000.0);
                start = end;
            }
        }

        private int Source(SQLiteConnection conn, AnalyticsEvent e, int kind, string key, int number, long t,
            string name = null)
        {
            var ident = e.CameraIdent;
            // Sources are cached by camera identity, kind and key, so most events skip the SELECT.
            var memo = (ident, kind, key);
            if (!_sources.TryGetValue(memo, out var row))
            {
                row = conn.Table<AnalyticsSourceRow>().Where(s =>
                        s.CameraIdent == ident && s.Kind == kind && s.SourceKey == key)
                    .FirstOrDefault();
                if (row == null)
                {
                    // A source not yet in the table is inserted with first- and last-seen both set
                    // to this event's time.
                    row = new AnalyticsSourceRow
                    {
                        CameraIdent = ident, Kind = kind, SourceKey = key, Number = number,
                        Name = name ?? "", CameraName = e.CameraName ?? "",
                        FirstUtc = t, LastUtc = t,
                    };
                    conn.Insert(row);
                }

                _sources[memo] = row;
            }

            // The row is rewritten only when the camera name or number changed, a given name
            // differs, or LastUtc is more than an hour behind. Last-seen therefore stays within an
            // hour without an update per event. A null name leaves Name as stored.
            if (row.CameraName != (e.CameraName ?? "") || row.Number != number
                || (name != null && (row.Name ?? "") != name) || t - row.LastUtc > 3_600_000)
            {
                row.CameraName = e.CameraName ?? "";
                row.Number = number;
                if (name != null)
                {
                    row.Name = name;
                }

                // Math.Max keeps an event arriving out of order from moving last-seen backwards.
                row.LastUtc = Math.Max(row.LastUtc, t);
                conn.Update(row);
            }

            return row.Id;
        }

        /// <summary>
        /// SpecifyKind only labels the value as UTC without converting it, so a local time passed
        /// in would be read as if it were UTC.
        /// </summary>
        private static long Ms(DateTime utc) => new DateTimeOffset(DateTime.SpecifyKind(utc, DateTimeKind.Utc))
            .ToUnixTimeMilliseconds();

        /// How long to keep, in days; when not set, the configured retention is used.
        private readonly int? _retentionDays;

        /// <summary>
        /// Source rows by camera identity, kind and key. Write fills it and WriteLoop clears it
        /// after a failed batch, both on the writer's path.
        /// </summary>
        private readonly Dictionary<(string, int, string), AnalyticsSourceRow> _sources = new();

        private async Task PruneAsync()
        {
            // Set before the work, so a prune that fails also waits six hours before the next try.
            _lastPrune = DateTime.UtcNow;
            try
            {
                // Zero or fewer days turns pruning off.
                int days = _retentionDays ?? Statics.Conf.AnalyticsRetentionDays;
                if (days <= 0 || _db == null)
                {
                    return;
                }

                // The cutoff is in milliseconds; HeatHour is compared in hours and CounterBucket
                // in five-minute units by dividing it. HourTotal and Source rows are not deleted
                // here, so hourly totals outlast the raw rows.
                long cutoff = Ms(DateTime.UtcNow.AddDays(-days));
                int removed = await _db.ExecuteAsync("DELETE FROM ObjectVisit WHERE StartUtc < ?", cutoff)
                    .ConfigureAwait(false);
                removed += await _db.ExecuteAsync("DELETE FROM ZoneVisit WHERE EnterUtc < ?", cutoff)
                    .ConfigureAwait(false);
                removed += await _db.ExecuteAsync("DELETE FROM LineCrossing WHERE TimeUtc < ?", cutoff)
                    .ConfigureAwait(false);
                removed += await _db.ExecuteAsync("DELETE FROM HeatHour WHERE Hour < ?", cutoff / 3600000L)
                    .ConfigureAwait(false);
                removed += await _db.ExecuteAsync("DELETE FROM CounterBucket WHERE Bucket < ?",
                    cutoff / 300000L).ConfigureAwait(false);
                removed += await _db.ExecuteAsync("DELETE FROM SpeedSample WHERE TimeUtc < ?", cutoff)
                    .ConfigureAwait(false);
                if (removed > 0)
                {
                    Logger.LogMessage("Analytics: removed " + removed.ToString(CultureInfo.InvariantCulture)
                        + " rows older than " + days.ToString(CultureInfo.InvariantCulture) + " days");
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, "Analytics prune failed");
            }
        }

        // ---- Monitoring ---------------------------------------------------------------

        public static string MetricName(int m)
        {
            // These are the numbers stored in HourTotal.Metric and Series.Metric; any other number
            // is returned as its digits.
            switch (m)
            {
                case 0:
                    return "objects";
                case 1:
                    return "objectseconds";
                case 2:
                    return "zoneentries";
                case 3:
                    return "zoneseconds";
                case 4:
                    return "zonemaxcount";
                case 5:
                    return "lineleft";
                case 6:
                    return "lineright";
                case 7:
                    return "linetailgating";
                case 8:
                    return "objectsmax";
                case 9:
                    return "zonequeue";
                default:
                    return m.ToString(CultureInfo.InvariantCulture);
            }
        }

        public static int MetricFromName(string name)
        {
            // The inverse of MetricName over 0 to 9, ignoring case; an unknown name gives -1,
            // which Totals takes as every metric.
            for (int m = 0; m <= 9; m++)
            {
                if (string.Equals(MetricName(m), name, StringComparison.OrdinalIgnoreCase))
                {
                    return m;
                }
            }

            return -1;
        }

        public async Task<string> StatsJson()
        {
            if (!await Ready().ConfigureAwait(false))
            {
                // The path is reported even when the database is not open.
                return "{\"open\":false,\"file\":" + JsonSerializer.Serialize(PathInUse) + "}";
            }

            var sb = new StringBuilder("{\"open\":true,\"file\":").Append(JsonSerializer.Serialize(PathInUse));
            // Row counts for these six tables only.
            foreach (var table in new[] {"Source", "ObjectVisit", "ZoneVisit", "LineCrossing", "HourTotal", "HeatHour"})
            {
                long n = await _db.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM " + table).ConfigureAwait(false);
                sb.Append(",\"").Append(table).Append("\":").Append(n.ToString(CultureInfo.InvariantCulture));
            }

            var sources = await _db.Table<AnalyticsSourceRow>().ToListAsync().ConfigureAwait(false);
            var byId = new Dictionary<int, AnalyticsSourceRow>();
            foreach (var s in sources)
            {
                byId[s.Id] = s;
            }

            // The 40 newest hour totals, newest hour first, then by source and metric.
            var latest = await _db.QueryAsync<HourTotalRow>(
                "SELECT * FROM HourTotal ORDER BY Hour DESC, SourceId, Metric LIMIT 40").ConfigureAwait(false);
            sb.Append(",\"latest\":[");
            for (int i = 0; i < latest.Count; i++)
            {
                var t = latest[i];
                byId.TryGetValue(t.SourceId, out var s);
                if (i > 0)
                {
                    sb.Append(',');
                }

                // The hour is shown in UTC. An unknown source shows "?"; kind 0 is "camera", kind
                // 1 "zone" with its number, and any other kind "line" with its number. Values are
                // rounded to one decimal.
                sb.Append("{\"hour\":").Append(JsonSerializer.Serialize(
                        DateTimeOffset.FromUnixTimeSeconds(t.Hour * 3600).UtcDateTime.ToString("yyyy-MM-dd HH:00",
                            CultureInfo.InvariantCulture)))
                    .Append(",\"camera\":").Append(JsonSerializer.Serialize(s?.CameraName ?? "?"))
                    .Append(",\"kind\":").Append(JsonSerializer.Serialize(
                        s == null ? "?" : s.Kind == 0 ? "camera" : s.Kind == 1 ? "zone " + s.Number : "line " + s.Number))
                    .Append(",\"label\":").Append(JsonSerializer.Serialize(t.Label ?? ""))
                    .Append(",\"metric\":").Append(JsonSerializer.Serialize(MetricName(t.Metric)))
                    .Append(",\"value\":").Append(Math.Round(t.Value, 1).ToString(CultureInfo.InvariantCulture))
                    .Append('}');
            }

            return sb.Append("]}").ToString();
        }
    }
}
