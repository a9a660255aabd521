/*
 * Enums and an interface for a stream codec: an IDataCodec reports its CompressionKind, takes
 * input through Write with a FlushMode, returns output through Read as a byte count, and has a
 * Finish step; CodecResult lists status codes.
 */
using System;

internal enum CompressionKind
{
    None = 1,
    Zlib = 2,
    DelayedZlib = 3
}

internal enum CodecState
{
    Idle = 0,
    Running = 1,
    Finished = 2
}

internal interface IDataCodec
{
    CompressionKind Kind { get; }
    void Write(byte[] buffer, int offset, int count, FlushMode flush);
    int Read(byte[] buffer, int offset, int count);
    int Finish();
}

[Flags]
internal enum FlushMode
{
    None = 0,
    Partial = 1,
    /// <summary>
    /// Full is 3, so it includes the Partial bit: (mode &amp; Partial) != 0 is true for both
    /// Partial and Full.
    /// </summary>
    Full = 3
}

internal enum PacketDirection
{
    Incoming = 1,
    Outgoing = 2
}

internal enum CompressionMode
{
    Compress = 0,
    Decompress = 1
}

internal enum SessionState
{
    Disconnected = 0,
    Connecting = 1,
    Connected = 2
}

internal enum CodecResult
{
    Success = 0,
    End = 1,
    NeedInput = 3,
    NeedOutput = 4,
    DataError = 5,
    BufferError = 6,
    Fatal = 15
}
