using AlmeLio.Objects.Helpers;

namespace AlmeLio.Imaging;

/// <summary>
/// Shared JPEG encoders; take one with Get and hand it back with Return when done.
/// </summary>
public static class EncoderPool
{
    public static readonly ObjectPool<Encoder> Pool = new(() => new Encoder());
}

/// <summary>
/// Shared image decoders; take one with Get and hand it back with Return when done.
/// </summary>
public static class DecoderPool
{
    public static readonly ObjectPool<Decoder> Pool = new(() => new Decoder());
}
