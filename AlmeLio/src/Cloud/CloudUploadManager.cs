/*
 * Keeps a queue of file uploads per cloud provider and saves the pending entries to a JSON-lines
 * file so they survive a restart. A shared index keyed by entry key sets the queue limit, catches
 * duplicates and decides what is written to disk. Each provider has an unbounded channel that
 * feeds a single background worker. The worker moves entries into a local heap ordered by due
 * time, waits until the earliest one is due or a new entry arrives, and then uploads it. Failed
 * uploads are retried with exponential backoff, and Dispose cancels the workers and completes the
 * channels.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using AlmeLio.Objects;

using AlmeLio.Utilities;

namespace AlmeLio.Cloud;

public sealed class CloudUploadManager : IDisposable
{
    /// <summary>
    /// Files larger than this are ignored at load time instead of being read.
    /// </summary>
    private const long MaxPersistedQueueBytes = 10L * 1024 * 1024;

    /// <summary>
    /// Limit on index entries, checked both in TryEnqueue and while restoring from disk.
    /// </summary>
    private readonly int _maxQueue;

    public int Count => _index.Count;
    private readonly string _persistPath = Path.Combine(Statics.AppDataPath, "cloud-queue.jsonl");

    private readonly ConcurrentDictionary<string, Channel<UploadEntry>> _queues = new();
    /// <summary>
    /// Pending entries by key, shared by all workers; Count, the duplicate check and PersistAll all
    /// read this.
    /// </summary>
    private readonly ConcurrentDictionary<string, UploadEntry> _index = new();
    private readonly ConcurrentDictionary<string, Task> _workers = new();
    private readonly CancellationTokenSource _cts = new();

    public CloudUploadManager(int maxQueue = 999)
    {
        _maxQueue = maxQueue;
        // Loading happens before the requeue below, so restored entries keep their saved Attempt
        // and NextDue and take their place in the heap by due time.
        LoadPersisted();

        // Workers start here only for providers registered now; any other provider gets its worker
        // on its first TryEnqueue.
        foreach (string provider in CloudGateway.Providers.Keys)
            StartWorker(provider);

        // Requeue everything restored from disk
        foreach (UploadEntry entry in _index.Values)
            GetOrCreateChannel(entry.Provider).Writer.TryWrite(entry);
    }

    private Channel<UploadEntry>? GetOrCreateChannel(string provider)
    {
        // SingleReader matches the one worker per provider, and any thread may write through
        // TryEnqueue; because the channel is unbounded, TryWrite fails only once the writer is
        // completed by Dispose.
        return _queues.GetOrAdd(provider, _ => Channel.CreateUnbounded<UploadEntry>(
             new UnboundedChannelOptions
             {
                 SingleReader = true,
                 SingleWriter = false
             }));
    }

    private void StartWorker(string provider)
    {
        // If a worker task is already registered for this provider, it is returned and no new one
        // starts.
        _workers.GetOrAdd(provider, p => Task.Run(() => WorkerLoop(p, _cts.Token)));
    }

    /// <summary>
    /// Returns false with a short error code. The checks run in this order: missing source file,
    /// full queue, key already queued.
    /// </summary>
    public bool TryEnqueue(UploadEntry entry, out string error)
    {
        error = null;

        if (!File.Exists(entry.SourceFilename))
        {
            error = "filemissing";
            return false;
        }

        if (_index.Count >= _maxQueue)
        {
            error = "uploadqueuefull";
            return false;
        }

        // TryAdd claims the key and detects a duplicate in one atomic step.
        if (!_index.TryAdd(entry.Key, entry))
        {
            error = "fileinqueue";
            return false; // already enqueued
        }

        // Resetting these makes the entry due at once, and it is saved to disk before it reaches
        // the worker.
        entry.Attempt = 0;
        entry.NextDue = DateTimeOffset.UtcNow;
        PersistAll();

        Channel<UploadEntry>? ch = GetOrCreateChannel(entry.Provider);
        if (!ch.Writer.TryWrite(entry))
        {
            // The key is removed so the same entry can be enqueued again later.
            _index.TryRemove(entry.Key, out _);
            error = "queuebusy";
            return false;
        }

        StartWorker(entry.Provider);

        return true;
    }

    private async Task WorkerLoop(string provider, CancellationToken ct)
    {
        ICloudProviderAsync? prov;
        // With no matching provider the worker exits, and its entries stay in the channel and the
        // index.
        if (CloudGateway.Providers.TryGetValue(provider, out ICloudProviderAsync? p) && p is not null)
            prov = p;
        else
        {
            Logger.LogError($"No provider '{provider}' found for worker.");
            return;
        }

        Channel<UploadEntry> channel = GetOrCreateChannel(provider);

        // Min-heap keyed on NextDue
        PriorityQueue<UploadEntry, long> localPriorityQueue = new();

        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Drain all items currently in the channel (non-blocking)
                while (channel.Reader.TryRead(out UploadEntry item))
                    localPriorityQueue.Enqueue(item, item.NextDue.ToUnixTimeMilliseconds());

                // An empty heap means nothing is scheduled, so the loop waits for the channel
                // instead of spinning.
                if (localPriorityQueue.Count == 0)
                {
                    // Block until something arrives
                    await channel.Reader.WaitToReadAsync(ct).ConfigureAwait(false);
                    continue;
                }

                localPriorityQueue.TryPeek(out UploadEntry? entry, out long _);
                TimeSpan delay = entry.NextDue - DateTimeOffset.UtcNow;

                // The head is not due yet, so the loop waits for whichever comes first, the due
                // time or a new item. Example: the head is due in 40 s and a new entry arrives at
                // 5 s; the loop wakes, drains it, and if its NextDue is now it becomes the new
                // head.
                if (delay > TimeSpan.Zero)
                {
                    // Linked CTS: cancel the delay early if the channel gets a new item
                    using CancellationTokenSource delayCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    Task timerTask = Task.Delay(delay, delayCts.Token);
                    ValueTask<bool> channelTask = channel.Reader.WaitToReadAsync(delayCts.Token);

                    await Task.WhenAny(timerTask, channelTask.AsTask()).ConfigureAwait(false);
                    // Cancelling the linked source ends whichever wait lost, so no Task.Delay or
                    // WaitToReadAsync is left pending.
                    await delayCts.CancelAsync();
                    // Loop back: drain channel, re-evaluate head
                    continue;
                }

                localPriorityQueue.Dequeue();
                // Uploads for one provider run one at a time, because the loop awaits each before
                // reading again.
                await ProcessUpload(prov, entry, localPriorityQueue, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                // A one-second pause before the loop resumes.
                await Task.Delay(TimeSpan.FromSeconds(1), ct).ConfigureAwait(false);
            }
        }
    }

    private async Task ProcessUpload(ICloudProviderAsync prov, UploadEntry entry, PriorityQueue<UploadEntry, long> local, CancellationToken ct)
    {
        try
        {
            UploadResult res = await prov.UploadAsync(entry, ct).ConfigureAwait(false);

            if (res.Success)
            {
                _index.TryRemove(entry.Key, out _);
                PersistAll();
                Logger.LogMessage("Upload OK: " + entry.DestinationFilename);
                return;
            }

            // Attempt is raised only in HandleRetry, so once it reaches 10, any further returned
            // failure drops the entry.
            if (res.PermanentFailure || entry.Attempt >= 10)
            {
                _index.TryRemove(entry.Key, out _);
                PersistAll();
                Logger.LogError("Upload failed permanently: " + res.Error);
                return;
            }

            // Transient failure — schedule backoff
            HandleRetry(entry, res.Error, local);
        }
        catch (Exception ex)
        {
            // A thrown exception always leads to a retry, without the attempt-limit check.
            HandleRetry(entry, ex.Message, local);
            Logger.LogException(ex, null, "ProcessUpload");

        }
    }

    private void HandleRetry(UploadEntry entry, string error, PriorityQueue<UploadEntry, long> local)
    {
        entry.Attempt++;
        entry.LastError = error;
        // exp backoff, cap at ~1h
        entry.NextDue = DateTimeOffset.UtcNow.AddSeconds(Math.Min(3600, 10 * Math.Pow(2, entry.Attempt)));

        // The new attempt count and due time are saved before the entry goes back into the
        // worker's own heap.
        PersistAll();

        // re-enter the same worker-local heap immediately
        local.Enqueue(entry, entry.NextDue.ToUnixTimeMilliseconds());
    }

    private void LoadPersisted()
    {
        try
        {
            if (!File.Exists(_persistPath))
                return;

            FileInfo info = new(_persistPath);
            if (info.Length > MaxPersistedQueueBytes)
            {
                Logger.LogError("Cloud upload queue file is too large; ignoring persisted queue.");
                return;
            }

            foreach (string line in File.ReadLines(_persistPath))
            {
                // Reading stops at the limit, and lines not read are gone after the next
                // PersistAll rewrites the file.
                if (_index.Count >= _maxQueue)
                    break;

                if (string.IsNullOrWhiteSpace(line))
                    continue;

                // Null results are skipped; when a key repeats, the first line wins.
                UploadEntry v = Json.Deserialize<UploadEntry>(line);
                if (v is not null)
                    _index.TryAdd(v.Key, v);
            }
        }
        catch (Exception ex)
        {
            // If an exception occurs, the entries loaded before it are kept.
            Logger.LogException(ex);
        }
    }


    private void PersistAll()
    {
        try
        {
            string? dir = Path.GetDirectoryName(_persistPath);
            if (dir != null)
                Directory.CreateDirectory(dir);

            // One entry per line matches the line-by-line read in LoadPersisted, and the whole
            // file is rewritten on every call.
            IEnumerable<string> lines = _index.Values.Select(v => JsonSerializer.Serialize(v));
            File.WriteAllLines(_persistPath, lines);
        }
        catch (Exception ex)
        {
            Logger.LogException(ex);
        }
    }

    public void Dispose()
    {
        // Cancelling first ends the workers' waits; completing the writers afterwards makes any
        // later TryWrite fail.
        _cts.Cancel();

        foreach (Channel<UploadEntry> ch in _queues.Values)
            ch.Writer.TryComplete();

        _cts.Dispose();
    }

}
