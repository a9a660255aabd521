using System;
using System.IO;
using System.IO.Compression;
using ComponentPro.Net;

/// <summary>
/// The zlib compressor of a packet stream: raw deflate (the two zlib header bytes are written by
/// PacketEncoder), flushed at the end of each packet so the peer can expand it at once.
/// </summary>
internal class ZlibCompressor : IDataCodec {
    private readonly MemoryStream output = new MemoryStream();
    private readonly DeflateStream deflater;
    private int readPosition;

    public ZlibCompressor() {
        deflater = new DeflateStream(output, CompressionLevel.Optimal, true);
    }

    public CompressionKind Kind {
        get {
            return CompressionKind.Zlib;
        }
    }

    /// <summary>
    /// Idle once all compressed output has been read.
    /// </summary>
    public CodecState State {
        get {
            return readPosition < output.Length ? CodecState.Running : CodecState.Idle;
        }
    }

    public void Write(byte[] buffer, int offset, int count, FlushMode flush) {
        deflater.Write(buffer, offset, count);
        if ((flush & FlushMode.Partial) != 0)
            deflater.Flush();
    }

    public int Read(byte[] buffer, int offset, int count) {
        int length = (int)Math.Min(count, output.Length - readPosition);
        Array.Copy(output.GetBuffer(), readPosition, buffer, offset, length);
        readPosition += length;
        if (readPosition == output.Length) {
            output.SetLength(0);
            readPosition = 0;
        }
        return length;
    }

    /// <summary>
    /// Ends the deflate stream; its last bytes wait to be read. Returns their count.
    /// </summary>
    public int Finish() {
        deflater.Dispose();
        return (int)output.Length - readPosition;
    }
}
