/*
 * Event arguments for one block of recorded audio: raw bytes, the count of valid bytes, the wave
 * format and a level value. The SetData overloads let one instance be refilled for each block.
 */
using NAudio.Wave;

namespace AlmeLio.Sources.Audio;

public class DataAvailableEventArgs : EventArgs
{
    public byte[] RawData { get; set; }
    public int BytesRecorded;
    public WaveFormat Format;
    public int Level;

    public DataAvailableEventArgs()
    {
    }

    public DataAvailableEventArgs(byte[] rawData, int bytesRecorded, WaveFormat format)
    {
        SetData(rawData, bytesRecorded, format);
    }

    public void SetData(ReadOnlySpan<byte> data , WaveFormat format)
    {
        Format = format;
        // The span overload copies into RawData and keeps the existing array when it is large
        // enough, so RawData may be longer than the data. Readers should rely on BytesRecorded.
        // The array overloads store the caller's array as it is.
        if (RawData == null || RawData.Length < data.Length)
            RawData = new byte[data.Length];
        data.CopyTo(RawData);
        BytesRecorded = data.Length;
    }

    public void SetData(byte[] raw)
    {
        RawData = raw;
        BytesRecorded = raw.Length;
    }

    public void SetData(byte[] rawData , int bytesRecorded)
    {
        RawData = rawData;
        BytesRecorded = bytesRecorded;
    }

    public void SetData(byte[] rawData , int bytesRecorded , WaveFormat format)
    {
        RawData = rawData;
        BytesRecorded = bytesRecorded;
        Format = format;
    }

    public void SetData(byte[] rawData , int bytesRecorded , WaveFormat format , int level)
    {
        RawData = rawData;
        BytesRecorded = bytesRecorded;
        Format = format;
        Level = level;
    }
}
