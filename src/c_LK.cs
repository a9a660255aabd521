using System;
using ComponentPro.Net;

/// <summary>
/// Placeholder until the compression issue is done: the zlib compressor.
/// </summary>
internal class c_LK : IDataCodec {
    public CompressionKind Kind {
        get {
            return CompressionKind.Zlib;
        }
    }

    public CodecState State {
        get {
            throw new NotSupportedException();
        }
    }

    public void Write(byte[] buffer, int offset, int count, FlushMode flush) {
        throw new NotSupportedException();
    }

    public int Read(byte[] buffer, int offset, int count) {
        throw new NotSupportedException();
    }

    public int Finish() {
        throw new NotSupportedException();
    }
}
