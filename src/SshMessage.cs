using System;
using System.Text;

using ComponentPro.Net;

/// <summary>
/// Base of every SSH message: a message writes itself through Write, and the static Write
/// overloads write the SSH wire types (RFC 4251 section 5) to a PacketWriter.
/// </summary>
internal abstract class SshMessage {
    private bool sent;

    /// <summary>
    /// Set once the message has been handed to the socket.
    /// </summary>
    public bool IsSent {
        get {
            return sent;
        }
        set {
            sent = value;
        }
    }

    /// <summary>
    /// Writes the message; a message that is only ever read throws.
    /// </summary>
    public virtual void Write(PacketWriter writer) {
        throw new NotSupportedException();
    }

    /// <summary>
    /// The serialised message, as it is hashed into the exchange hash.
    /// </summary>
    public byte[] GetBytes(Encoding encoding) {
        var writer = new PacketWriter(encoding);
        Write(writer);
        return writer.ToArray();
    }

    public static void Write(PacketWriter writer, byte value) {
        writer.WriteByte(value);
    }

    public static void Write(PacketWriter writer, uint value) {
        writer.WriteByte((byte)(value >> 24));
        writer.WriteByte((byte)(value >> 16));
        writer.WriteByte((byte)(value >> 8));
        writer.WriteByte((byte)value);
    }

    public static void Write(PacketWriter writer, bool value) {
        writer.WriteByte(value ? (byte)1 : (byte)0);
    }

    public static void Write(PacketWriter writer, string value) {
        byte[] bytes = writer.Encoding.GetBytes(value);
        Write(writer, bytes, 0, bytes.Length, false);
    }

    /// <summary>
    /// A name-list: the names joined by commas, written as one string.
    /// </summary>
    public static void Write(PacketWriter writer, string[] names) {
        Write(writer, string.Join(",", names));
    }

    /// <summary>
    /// Writes each item by its type; a null array writes nothing.
    /// </summary>
    public static void Write(PacketWriter writer, object[] values) {
        if (values == null)
            return;
        foreach (object value in values) {
            if (value is string)
                Write(writer, (string)value);
            else if (value is uint)
                Write(writer, (uint)value);
            else if (value is bool)
                Write(writer, (bool)value);
            else if (value is byte)
                Write(writer, (byte)value);
            else if (value is byte[])
                Write(writer, (byte[])value, false);
            else
                throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Raw bytes when raw is true, else an SSH string (a uint32 length, then the bytes).
    /// </summary>
    public static void Write(PacketWriter writer, byte[] data, bool raw) {
        Write(writer, data, 0, data.Length, raw);
    }

    public static void Write(PacketWriter writer, byte[] data, int offset, int count, bool raw) {
        if (!raw)
            Write(writer, (uint)count);
        writer.Write(data, offset, count);
    }

    /// <summary>
    /// Writes an unsigned big-endian number as an mpint: leading zeros dropped, and one zero
    /// byte put back where the top bit would otherwise mark it negative.
    /// </summary>
    public static void WriteMpint(PacketWriter writer, byte[] value) {
        int start = 0;
        while (start < value.Length && value[start] == 0)
            start++;
        int count = value.Length - start;
        if (count > 0 && value[start] >= 0x80) {
            Write(writer, (uint)(count + 1));
            writer.WriteByte(0);
        } else {
            Write(writer, (uint)count);
        }
        writer.Write(value, start, count);
    }
}

/// <summary>
/// SSH message numbers (RFC 4250 4.1, RFC 4252, RFC 4254, RFC 4256, RFC 4462).
/// </summary>
internal enum SshMessageType : byte {
    SSH_MSG_DISCONNECT = 1,
    SSH_MSG_IGNORE = 2,
    SSH_MSG_UNIMPLEMENTED = 3,
    SSH_MSG_DEBUG = 4,
    SSH_MSG_SERVICE_REQUEST = 5,
    SSH_MSG_SERVICE_ACCEPT = 6,
    SSH_MSG_KEXINIT = 20,
    SSH_MSG_NEWKEYS = 21,
    SSH_MSG_KEXDH_INIT = 30,
    SSH_MSG_KEXDH_REPLY = 31,
    SSH_MSG_KEX_DH_GEX_REQUEST_OLD = 30,
    SSH_MSG_KEX_DH_GEX_GROUP = 31,
    SSH_MSG_KEX_DH_GEX_INIT = 32,
    SSH_MSG_KEX_DH_GEX_REPLY = 33,
    SSH_MSG_KEX_DH_GEX_REQUEST = 34,
    SSH_MSG_USERAUTH_REQUEST = 50,
    SSH_MSG_USERAUTH_FAILURE = 51,
    SSH_MSG_USERAUTH_SUCCESS = 52,
    SSH_MSG_USERAUTH_BANNER = 53,
    SSH_MSG_USERAUTH_PASSWD_CHANGEREQ = 60,
    SSH_MSG_USERAUTH_INFO_REQUEST = 60,
    SSH_MSG_USERAUTH_GSSAPI_RESPONSE = 60,
    SSH_MSG_USERAUTH_INFO_RESPONSE = 61,
    SSH_MSG_USERAUTH_GSSAPI_TOKEN = 61,
    SSH_MSG_USERAUTH_GSSAPI_EXCHANGE_COMPLETE = 63,
    SSH_MSG_USERAUTH_GSSAPI_ERROR = 64,
    SSH_MSG_USERAUTH_GSSAPI_ERRTOK = 65,
    SSH_MSG_USERAUTH_GSSAPI_MIC = 66,
    SSH_MSG_GLOBAL_REQUEST = 80,
    SSH_MSG_REQUEST_SUCCESS = 81,
    SSH_MSG_REQUEST_FAILURE = 82,
    SSH_MSG_CHANNEL_OPEN = 90,
    SSH_MSG_CHANNEL_OPEN_CONFIRMATION = 91,
    SSH_MSG_CHANNEL_OPEN_FAILURE = 92,
    SSH_MSG_CHANNEL_WINDOW_ADJUST = 93,
    SSH_MSG_CHANNEL_DATA = 94,
    SSH_MSG_CHANNEL_EXTENDED_DATA = 95,
    SSH_MSG_CHANNEL_EOF = 96,
    SSH_MSG_CHANNEL_CLOSE = 97,
    SSH_MSG_CHANNEL_REQUEST = 98,
    SSH_MSG_CHANNEL_SUCCESS = 99,
    SSH_MSG_CHANNEL_FAILURE = 100
}
