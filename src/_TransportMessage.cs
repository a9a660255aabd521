using System;
using System.Globalization;
using System.Text;

using ComponentPro.Net;

/// <summary>
/// Disconnect (type 1): a reason code, a description and a language tag.
/// </summary>
internal class c_EFA : c_HG {
    private readonly uint reason;
    private readonly string description;

    public string c_KUD {
        get {
            return description;
        }
    }

    public c_GHA c_T3L {
        get {
            return (c_GHA)reason;
        }
    }

    public override void c_GUB(PacketWriter writer) {
        c_HG.c_GUB(writer, (byte)c_KGA.SSH_MSG_DISCONNECT);
        c_HG.c_GUB(writer, reason);
        c_HG.c_GUB(writer, description);
        c_HG.c_GUB(writer, "");
    }

    public c_EFA(uint reason, string description) {
        this.reason = reason;
        this.description = description;
    }

    public c_EFA(byte[] data, int offset, int count, Encoding encoding) {
        var reader = new PacketReader(data, offset, count, encoding);
        byte messageType = reader.ReadByte();
        if (messageType != (byte)c_KGA.SSH_MSG_DISCONNECT)
            throw new SshException(c_GHA.ProtocolError, string.Format(CultureInfo.InvariantCulture, "Unexpected packet {0}.", messageType));
        this.reason = reader.ReadUInt32();
        this.description = reader.ReadString();
    }
}

/// <summary>
/// Unimplemented (type 3): the sequence number of the packet that is not understood.
/// </summary>
internal class c_IFA : c_HG {
    private readonly uint sequenceNumber;

    public override void c_GUB(PacketWriter writer) {
        c_HG.c_GUB(writer, (byte)c_KGA.SSH_MSG_UNIMPLEMENTED);
        c_HG.c_GUB(writer, sequenceNumber);
    }

    public c_IFA(uint sequenceNumber) {
        this.sequenceNumber = sequenceNumber;
    }
}

/// <summary>
/// Service request (type 5).
/// </summary>
internal class c_HFA : c_HG {
    private readonly string serviceName;

    public override void c_GUB(PacketWriter writer) {
        c_HG.c_GUB(writer, (byte)c_KGA.SSH_MSG_SERVICE_REQUEST);
        c_HG.c_GUB(writer, serviceName);
    }

    public c_HFA(string serviceName) {
        this.serviceName = serviceName;
    }
}

/// <summary>
/// Service accept (type 6); any other packet throws.
/// </summary>
internal class c_GFA : c_HG {
    public c_GFA(byte[] data, int offset, int count, Encoding encoding) {
        var reader = new PacketReader(data, offset, count, encoding);
        byte messageType = reader.ReadByte();
        if (messageType != (byte)c_KGA.SSH_MSG_SERVICE_ACCEPT)
            throw new SshException(c_GHA.ProtocolError, string.Format(CultureInfo.InvariantCulture, "Unexpected packet {0}.", messageType));
        reader.ReadString();
    }
}

/// <summary>
/// Ignore (type 2): a string the peer throws away; null sends an empty one.
/// </summary>
internal class c_FFA : c_HG {
    private readonly byte[] data;

    public override void c_GUB(PacketWriter writer) {
        c_HG.c_GUB(writer, (byte)c_KGA.SSH_MSG_IGNORE);
        c_HG.c_GUB(writer, data, false);
    }

    public c_FFA(byte[] data) {
        this.data = data ?? new byte[0];
    }
}

/// <summary>
/// Global request (type 80). A tcpip-forward request keeps its address and port (as uint) in
/// c_FXG; a parsed request keeps the bytes that follow want-reply.
/// </summary>
internal class c_AGA : c_HG {
    private readonly string requestName;
    private readonly bool wantReply;
    private readonly object[] data;

    public bool c_XEQ {
        get {
            return wantReply;
        }
    }

    public object[] c_FXG {
        get {
            return data;
        }
    }

    public override void c_GUB(PacketWriter writer) {
        c_HG.c_GUB(writer, (byte)c_KGA.SSH_MSG_GLOBAL_REQUEST);
        c_HG.c_GUB(writer, requestName);
        c_HG.c_GUB(writer, wantReply);
        c_HG.c_GUB(writer, data);
    }

    public c_AGA(string requestName, bool wantReply, string address, int port) {
        this.requestName = requestName;
        this.wantReply = wantReply;
        this.data = new object[] { address, (uint)port };
    }

    public c_AGA(byte[] buffer, int offset, int count, Encoding encoding) {
        var reader = new PacketReader(buffer, offset, count, encoding);
        byte messageType = reader.ReadByte();
        if (messageType != (byte)c_KGA.SSH_MSG_GLOBAL_REQUEST)
            throw new SshException(c_GHA.ProtocolError, string.Format(CultureInfo.InvariantCulture, "Unexpected packet {0}.", messageType));
        this.requestName = reader.ReadString();
        this.wantReply = reader.ReadBoolean();
        this.data = new object[] { reader.ReadRemaining() };
    }
}
