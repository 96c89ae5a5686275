/*
 * Serves one live audio feed to an HTTP client, with StartFeed blocking the request thread until
 * the feed stops. Microphone data is copied into an inbound queue, the loop passes it to an
 * AudioEncoder, the encoder's output is copied into an outbound queue, and the same loop writes
 * that queue to the response. Both queues are capped at 100 entries and drop new data beyond that.
 * The loop ends on client disconnect, request abort, the microphone finishing, or four seconds
 * without encoded output; it then unsubscribes and closes the encoder.
 */
namespace AlmeLio.RealTime;

using AlmeLio.Objects;
using System;
using System.Collections.Concurrent;
using System.Threading;
using AlmeLio.Sources;
using LocalServer;
using Sources.Audio;
using Utilities;

/// <summary>
/// Streams a microphone's encoded audio to an HTTP client
/// </summary>
public class AudioStreamer
{
    private struct DataPacket
    {
        public byte[] Data;
        public int Length;
    }

    private readonly ConcurrentQueue<DataPacket> _audioQueueIn = new();
    private readonly ConcurrentQueue<DataPacket> _audioQueueOut = new();
    private readonly AutoResetEvent _frame = new(false);

    /// <summary>
    /// This starts at construction, so the four-second timeout also covers the wait for the first
    /// encoded block.
    /// </summary>
    private DateTime _lastFrame = DateTime.UtcNow;
    private AudioEncoder? _enc;
    private volatile bool abort;

    private static string getContentType(string extension) => extension switch {
        "mp3" => "mpeg",
        _ => extension
    };

    public void StartFeed(Microphone vol, IHttpContext req, string extension = "mp3")
    {
        using var resp = req.Response;
        try {
            // "mp3" maps to audio/mpeg; any other extension is used as the subtype as it stands.
            resp.ContentType = "audio/" + getContentType(extension);
            resp.KeepAlive = false;
            resp.AddHeader("Access-Control-Allow-Origin", "*");
            resp.AddHeader("Pragma", "no-cache");
            resp.AddHeader("Cache-Control", "no-cache, must-revalidate");
            resp.AddHeader("Expires", "0");
            resp.StatusCode = 200;

            // The name only selects the container format by its extension; the encoder sends
            // output through its event and never opens the file.
            _enc = new AudioEncoder("temp." + extension, vol);
            _enc.AudioAvailable += EncAudioAvailable;

            vol.AudioAvailable += VlAudioAvailable;
            vol.PlayingFinished += Vol_PlayingFinished;

            CancellationToken abortToken = req.RequestAborted;

            while (!abort && !abortToken.IsCancellationRequested) {
                // Wakes when encoded output arrives, or after at most 10 ms, so inbound audio is
                // encoded with little delay.
                _frame.WaitOne(10);
                try {
                    // IN — drain the inbound audio queue into the encoder.
                    while (_audioQueueIn.TryDequeue(out DataPacket data)) {
                        _enc.WriteAudio(data.Data, data.Length);
                    }

                    // OUT — drain encoder output to the HTTP stream, flushing
                    // once per batch rather than per packet.
                    bool wrote = false;
                    while (_audioQueueOut.TryDequeue(out DataPacket send)) {
                        try {
                            resp.OutputStream.Write(send.Data, 0, send.Length);
                            wrote = true;
                        }
                        catch {
                            // Client disconnected — exit the feed loop cleanly
                            // instead of throwing inside the write path.
                            abort = true;
                            break;
                        }
                    }
                    if (wrote) {
                        try {
                            resp.OutputStream.Flush();
                        }
                        catch {
                            abort = true;
                        }
                    }

                    // No new encoded frames for 4s? Stop the feed so the
                    // request thread is released.
                    if (_lastFrame < DateTime.UtcNow.AddSeconds(-4)) {
                        // Setting abort ends the loop on its next check, and the cleanup below
                        // still runs.
                        abort = true;
                    }
                }
                catch (Exception ex) {
                    Logger.LogException(ex, source: nameof(StartFeed));
                    // Any other failure in the loop ends the feed, and the same cleanup runs.
                    break;
                }
            }

            vol.AudioAvailable -= VlAudioAvailable;
            vol.PlayingFinished -= Vol_PlayingFinished;

            _enc.AudioAvailable -= EncAudioAvailable;
            _enc.Close();

            // The queues are cleared after the handlers are removed, so no late callback refills
            // them.
            _frame.Close();
            _audioQueueOut.Clear();
            _audioQueueIn.Clear();
        }
        catch (Exception ex) {
            if (Helper.IsClientDisconnect(ex)) {
                Logger.LogDebug("Audio client disconnected", source: nameof(StartFeed));
            }
            else {
                Logger.LogException(ex, source: nameof(StartFeed));
            }
        }
        resp.Close();
    }

    private void Vol_PlayingFinished(IAgentControl sender, PlayingFinishedEventArgs e)
    {
        abort = true;
    }

    private void EncAudioAvailable(object sender, DataAvailableEventArgs e)
    {
        // Data is copied because the sender reuses its event-args object; once 100 blocks are
        // waiting, new output is dropped rather than queued.
        if (e.BytesRecorded <= 0 || _audioQueueOut.Count >= 100) {
            return;
        }

        var buffer = new byte[e.BytesRecorded];
        System.Buffer.BlockCopy(e.RawData, 0, buffer, 0, e.BytesRecorded);

        _audioQueueOut.Enqueue(new DataPacket {
            Data = buffer,
            Length = e.BytesRecorded
        });
        _frame.Set();
        // Each encoded block resets the inactivity timer that the loop checks.
        _lastFrame = DateTime.UtcNow;
    }

    private void VlAudioAvailable(object sender, DataAvailableEventArgs e)
    {
        if (e.BytesRecorded <= 0 || _audioQueueIn.Count >= 100) {
            return;
        }

        var buffer = new byte[e.BytesRecorded];
        System.Buffer.BlockCopy(e.RawData, 0, buffer, 0, e.BytesRecorded);

        _audioQueueIn.Enqueue(new DataPacket {
            Data = buffer,
            Length = e.BytesRecorded
        });
    }
}
