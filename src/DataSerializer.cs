/*
 * Reads SSH wire-format fields from a slice of a byte array, and supplies a MemoryStream that
 * carries a text encoding. PacketReader keeps a position and a remaining count, which every read
 * checks first and then advances together. A short slice, an oversized length field or a malformed
 * value raises InvalidOperationException with one of the reader's message constants. Integers are
 * big-endian, and strings and blobs carry a 4-byte length prefix.
 */
using System;
using System.Text;
using System.IO;

using ComponentPro;

internal class PacketReader {
    public const string NotEnoughData = "Not enough data.";
    public const string DataTooLong = "Data too long.";
    public const string InvalidData = "Invalid data.";

    private readonly Encoding _encoding;
    private readonly byte[] _data;
    private int _position;
    private int _remaining;

    public byte[] GetData() {
        return _data;
    }
    public int Position {
        get {
            return _position;
        }
    }
    public int Remaining {
        get {
            return _remaining;
        }
    }

    /// <summary>
    /// The constructor does no bounds checks; later reads stay within offset to offset plus count
    /// because each one is limited by _remaining.
    /// </summary>
    public PacketReader(byte[] data, int offset, int count, Encoding encoding) {
        _data = data;
        _position = offset;
        _remaining = count;
        _encoding = encoding;
    }

    public byte ReadByte() {
        if (_remaining == 0) {
            throw new InvalidOperationException(PacketReader.NotEnoughData);
        }
        byte value = _data[_position];
        ++_position;
        --_remaining;
        return value;
    }

    public bool ReadBoolean() {
        byte value = ReadByte();
        return value != 0;
    }

    public uint ReadUInt32() {
        if (_remaining < 4) {
            throw new InvalidOperationException(PacketReader.NotEnoughData);
        }
        // Big-endian: bytes 00 00 01 02 give 258.
        uint value = (uint)_data[_position] * 0x1000000u + (uint)_data[_position + 1] * 0x10000u + (uint)_data[_position + 2] * 0x100u + (uint)_data[_position + 3];
        _position += 4;
        _remaining -= 4;
        return value;
    }

    public long ReadInt64() {
        uint high = ReadUInt32();
        uint low = ReadUInt32();
        // A high word with its top bit set yields a negative long; FFFFFFFF followed by FFFFFFFF
        // gives -1.
        ulong value = ((ulong)high << 32) + low;
        return (long)value;
    }

    public byte[] ReadBytes(int count) {
        if (_remaining < count) {
            throw new InvalidOperationException(PacketReader.NotEnoughData);
        }
        byte[] result = new byte[count];
        Array.Copy(_data, _position, result, 0, count);
        _position += count;
        _remaining -= count;
        return result;
    }

    public byte[] ReadMpint(bool stripLeadingZero) {
        uint length = ReadUInt32();
        // Lengths above 0xffff are refused before anything is copied, which also keeps the later
        // cast to int in range.
        if (length > 0xffff) {
            throw new InvalidOperationException(PacketReader.DataTooLong);
        }
        if (_remaining < length) {
            throw new InvalidOperationException(PacketReader.NotEnoughData);
        }
        if (length == 0) {
            return new byte[0];
        }
        if (!stripLeadingZero) {
            return ReadBytes((int)length);
        }
        // With stripping on, a first byte of 0x80 or more (a negative two's-complement value) is
        // rejected and one leading zero is dropped, so 00 80 01 comes back as 80 01.
        if (_data[_position] >= 128) {
            throw new InvalidOperationException(PacketReader.InvalidData);
        }
        if (_data[_position] == 0) {
            --length;
            ++_position;
            --_remaining;
        }
        return ReadBytes((int)length);
    }

    public byte[] ReadBlob() {
        uint length = ReadUInt32();
        // Blobs allow up to 65536 bytes, one more than mpints, and the cap keeps the cast to int
        // in range.
        if (length > 65536) {
            throw new InvalidOperationException(PacketReader.DataTooLong);
        }
        if (_remaining < length) {
            throw new InvalidOperationException(PacketReader.NotEnoughData);
        }
        return ReadBytes((int)length);
    }

    public string ReadString() {
        byte[] bytes = ReadBlob();
        string text = _encoding.GetString(bytes, 0, bytes.Length);
        StringBuilder builder = new StringBuilder();
        for (int i = 0; i < text.Length; ++i) {
            char c = text[i];
            // Control characters below space are dropped except tab, line feed and carriage
            // return, so a decoded a, BEL, b becomes ab.
            if (c < ' ') {
                switch (c) {
                    case '\t':
                    case '\n':
                    case '\r':
                        break;
                    default:
                        continue;
                }
            }
            builder.Append(c);
        }
        return builder.ToString();
    }

    public string[] ReadNameList() {
        string value = ReadString();
        // Splitting an empty string yields one empty element, so an empty list reads as a single
        // empty name.
        return value.Split(',');
    }

    public byte[] ReadRemaining() {
        // Consumes everything left and leaves Remaining at zero; an empty remainder gives an empty
        // array.
        return ReadBytes(_remaining);
    }
}

internal class PacketWriter : MemoryStream {
    private Encoding _encoding;

    public PacketWriter(Encoding encoding) : base() {
        _encoding = encoding;
    }

    public Encoding Encoding {
        get {
            return _encoding;
        }
        set {
            _encoding = value;
        }
    }
}
