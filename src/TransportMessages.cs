/*
 * Defines the transport-layer SSH messages this client sends or parses. Outgoing messages
 * serialise through Write, field by field in wire order, using the static SshMessage writers.
 * Incoming ones parse in a constructor from a byte range through a PacketReader. The constructor
 * first checks that the leading byte is the message's own number, and otherwise throws a
 * ProtocolError SshException naming the number received. Disconnect and global request go both
 * ways. Unimplemented, service request and ignore are only written, and service accept is only
 * parsed.
 */
using System;
using System.Globalization;
using System.Text;

using ComponentPro.Net;

/// <summary>
/// Disconnect (type 1): a reason code, a description and a language tag.
/// </summary>
internal class DisconnectMessage : SshMessage {
    /// <summary>
    /// Kept as the raw wire code; the Reason property casts it on each read.
    /// </summary>
    private readonly uint reason;
    private readonly string description;

    public string Description {
        get {
            return description;
        }
    }

    public DisconnectReason Reason {
        get {
            // The cast has no range check, so a code outside DisconnectReason comes back as an
            // unnamed enum value.
            return (DisconnectReason)reason;
        }
    }

    public override void Write(PacketWriter writer) {
        SshMessage.Write(writer, (byte)SshMessageType.SSH_MSG_DISCONNECT);
        SshMessage.Write(writer, reason);
        SshMessage.Write(writer, description);
        // The language tag is always sent empty.
        SshMessage.Write(writer, "");
    }

    public DisconnectMessage(uint reason, string description) {
        this.reason = reason;
        this.description = description;
    }

    public DisconnectMessage(byte[] data, int offset, int count, Encoding encoding) {
        var reader = new PacketReader(data, offset, count, encoding);
        byte messageType = reader.ReadByte();
        if (messageType != (byte)SshMessageType.SSH_MSG_DISCONNECT)
            throw new SshException(DisconnectReason.ProtocolError, string.Format(CultureInfo.InvariantCulture, "Unexpected packet {0}.", messageType));
        this.reason = reader.ReadUInt32();
        // The trailing language tag is left unread.
        this.description = reader.ReadString();
    }
}

/// <summary>
/// Unimplemented (type 3): the sequence number of the packet that is not understood.
/// </summary>
internal class UnimplementedMessage : SshMessage {
    private readonly uint sequenceNumber;

    public override void Write(PacketWriter writer) {
        SshMessage.Write(writer, (byte)SshMessageType.SSH_MSG_UNIMPLEMENTED);
        SshMessage.Write(writer, sequenceNumber);
    }

    public UnimplementedMessage(uint sequenceNumber) {
        this.sequenceNumber = sequenceNumber;
    }
}

/// <summary>
/// Service request (type 5).
/// </summary>
internal class ServiceRequestMessage : SshMessage {
    private readonly string serviceName;

    public override void Write(PacketWriter writer) {
        SshMessage.Write(writer, (byte)SshMessageType.SSH_MSG_SERVICE_REQUEST);
        SshMessage.Write(writer, serviceName);
    }

    public ServiceRequestMessage(string serviceName) {
        this.serviceName = serviceName;
    }
}

/// <summary>
/// Service accept (type 6); any other packet throws.
/// </summary>
internal class ServiceAcceptMessage : SshMessage {
    public ServiceAcceptMessage(byte[] data, int offset, int count, Encoding encoding) {
        var reader = new PacketReader(data, offset, count, encoding);
        byte messageType = reader.ReadByte();
        if (messageType != (byte)SshMessageType.SSH_MSG_SERVICE_ACCEPT)
            throw new SshException(DisconnectReason.ProtocolError, string.Format(CultureInfo.InvariantCulture, "Unexpected packet {0}.", messageType));
        // The service name is read and dropped, so the caller learns only that the server
        // accepted.
        reader.ReadString();
    }
}

/// <summary>
/// Ignore (type 2): a string the peer throws away; null sends an empty one.
/// </summary>
internal class IgnoreMessage : SshMessage {
    private readonly byte[] data;

    public override void Write(PacketWriter writer) {
        SshMessage.Write(writer, (byte)SshMessageType.SSH_MSG_IGNORE);
        SshMessage.Write(writer, data, false);
    }

    public IgnoreMessage(byte[] data) {
        // Null becomes an empty array so Write can take its Length; the peer then receives a
        // zero-length string.
        this.data = data ?? new byte[0];
    }
}

/// <summary>
/// Global request (type 80). A tcpip-forward request keeps its address and port (as uint) in
/// Data; a parsed request keeps the bytes that follow want-reply.
/// </summary>
internal class GlobalRequestMessage : SshMessage {
    private readonly string requestName;
    private readonly bool wantReply;
    private readonly object[] data;

    public bool WantReply {
        get {
            return wantReply;
        }
    }

    public object[] Data {
        get {
            return data;
        }
    }

    public override void Write(PacketWriter writer) {
        SshMessage.Write(writer, (byte)SshMessageType.SSH_MSG_GLOBAL_REQUEST);
        SshMessage.Write(writer, requestName);
        SshMessage.Write(writer, wantReply);
        // Each item of data is written by its runtime type. For the address and port constructor,
        // the string goes out as an SSH string and the uint as 4 big-endian bytes.
        SshMessage.Write(writer, data);
    }

    public GlobalRequestMessage(string requestName, bool wantReply, string address, int port) {
        this.requestName = requestName;
        this.wantReply = wantReply;
        // The int port is cast to uint without a check, so port 0 is sent as 0.
        this.data = new object[] { address, (uint)port };
    }

    public GlobalRequestMessage(byte[] buffer, int offset, int count, Encoding encoding) {
        var reader = new PacketReader(buffer, offset, count, encoding);
        byte messageType = reader.ReadByte();
        if (messageType != (byte)SshMessageType.SSH_MSG_GLOBAL_REQUEST)
            throw new SshException(DisconnectReason.ProtocolError, string.Format(CultureInfo.InvariantCulture, "Unexpected packet {0}.", messageType));
        this.requestName = reader.ReadString();
        this.wantReply = reader.ReadBoolean();
        // Everything after want-reply is kept unparsed as one byte array, because its layout
        // depends on the request name.
        this.data = new object[] { reader.ReadRemaining() };
    }
}
