/*
 * Defines the SSH message types used for user authentication, global request replies and channel
 * traffic, plus a small ring buffer for bytes. Outgoing messages override Write, which emits the
 * type byte and then each field in protocol order through the shared SshMessage.Write overloads.
 * Incoming messages are parsed by constructors that take a buffer, offset, count and encoding,
 * read the type byte first, and in most cases throw an SshException with ProtocolError when it
 * does not match the class. CircularBuffer is separate from the messages: a fixed-capacity FIFO
 * whose reads and writes share one lock.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

using ComponentPro.Net;

#pragma warning disable 0169, 1591, 0183, 0219

/// <summary>
/// Outgoing user authentication request. Each constructor fixes the method name and, except for
/// "none", pre-encodes that method's own fields into methodData, which Write appends after the
/// common header.
/// </summary>
internal class UserAuthRequestMessage : SshMessage {
    /// <summary>
    /// Field order here is type, user, service, method. The publickey constructor repeats this
    /// order when it builds the data it signs.
    /// </summary>
    public override void Write(PacketWriter writer) {
        SshMessage.Write(writer, (byte)SshMessageType.SSH_MSG_USERAUTH_REQUEST);
        SshMessage.Write(writer, userName);
        SshMessage.Write(writer, serviceName);
        SshMessage.Write(writer, methodName);
        // methodData is null only for the "none" method, so that request ends right after the
        // method name. The true flag appends the bytes as they are, because the constructors
        // already wrote any length prefixes inside methodData.
        if (methodData != null)
            SshMessage.Write(writer, methodData, true);
    }

    private readonly string userName;
    private readonly string serviceName;
    private readonly string methodName;
    /// <summary>
    /// Method-specific fields in their final encoded form. Only the "none" constructor leaves this
    /// null.
    /// </summary>
    private readonly byte[] methodData;

    /// <summary>
    /// GSSAPI request for the user name: a mechanism count, then each mechanism OID wrapped as a
    /// length-prefixed DER object.
    /// </summary>
    public UserAuthRequestMessage(string serviceName, string[] mechanisms, string userName) {
        this.serviceName = serviceName;
        this.userName = userName;
        this.methodName = "gssapi-with-mic";
        // ASCII suffices because this writer only emits counts, tag bytes and OID bytes.
        var writer = new PacketWriter(System.Text.Encoding.ASCII);
        SshMessage.Write(writer, (uint)mechanisms.Length);
        foreach (var mechanismName in mechanisms) {
            byte[] oid = (new ObjectIdentifier(mechanismName)).GetBytes();
            // Each entry is a uint length covering the DER tag, the DER length byte and the OID
            // bytes. For example, a 9-byte OID gives 11, then 0x06, then 0x09, then the 9 bytes.
            SshMessage.Write(writer, (uint)(oid.Length + 2));
            SshMessage.Write(writer, (byte)0x06);
            SshMessage.Write(writer, (byte)oid.Length);
            // The OID bytes are written raw here because their length was already written by hand
            // on the lines above.
            SshMessage.Write(writer, oid, true);
        }
        this.methodData = writer.ToArray();
    }

    /// <summary>
    /// The "none" method has no method data. The other constructors chain through this one to set
    /// the service and user names, then overwrite the method name.
    /// </summary>
    public UserAuthRequestMessage(string serviceName, string userName) {
        this.serviceName = serviceName;
        this.userName = userName;
        this.methodName = "none";
    }

    /// <summary>
    /// Plain password login. The false flag says no new password follows, and the password is
    /// encoded with the caller's encoding.
    /// </summary>
    public UserAuthRequestMessage(string serviceName, string userName, string password, Encoding encoding)
        : this(serviceName, userName) {
        this.methodName = "password";
        var writer = new PacketWriter(encoding);
        SshMessage.Write(writer, false);
        SshMessage.Write(writer, password);
        this.methodData = writer.ToArray();
    }

    /// <summary>
    /// Password change request. The true flag announces a second string, so the old password is
    /// written first and the new password after it.
    /// </summary>
    public UserAuthRequestMessage(string serviceName, string userName, string oldPassword, string newPassword, Encoding encoding)
        : this(serviceName, userName) {
        this.methodName = "password";
        var writer = new PacketWriter(encoding);
        SshMessage.Write(writer, true);
        SshMessage.Write(writer, oldPassword);
        SshMessage.Write(writer, newPassword);
        this.methodData = writer.ToArray();
    }

    /// <summary>
    /// Keyboard-interactive: an empty language tag comes first, then the submethods through the
    /// string-array overload of Write.
    /// </summary>
    public UserAuthRequestMessage(string serviceName, string userName, string[] submethods) : this(serviceName, userName) {
        this.methodName = "keyboard-interactive";
        var writer = new PacketWriter(System.Text.Encoding.ASCII);
        SshMessage.Write(writer, "");
        SshMessage.Write(writer, submethods);
        this.methodData = writer.ToArray();
    }

    /// <summary>
    /// Publickey login with a signature. The true flag says a signature is included. The signature
    /// is computed over the session id, the request header and the fields written so far, then
    /// appended to the same writer.
    /// </summary>
    public UserAuthRequestMessage(string serviceName, string userName, byte[] sessionId, SecureShellKey key)
        : this(serviceName, userName) {
        this.methodName = "publickey";
        var writer = new PacketWriter(System.Text.Encoding.ASCII);
        SshMessage.Write(writer, true);
        SshMessage.Write(writer, key.AlgorithmName);
        SshMessage.Write(writer, key.GetPublicKey(), false);
        // This snapshot is taken before the signature is written, so publicKeyData holds exactly
        // the flag, the algorithm name and the key blob that the signature covers.
        byte[] publicKeyData = writer.ToArray();

        // The digest is always SHA-1 here, whatever the key's algorithm name is.
        System.Security.Cryptography.HashAlgorithm hashAlgorithm = System.Security.Cryptography.SHA1.Create();

        // The signed data repeats the header written by Write (type 50, user, service, method)
        // after the session id. If either the order here or the order in Write changes, the
        // server's signature check fails.
        var signedDataWriter = new PacketWriter(System.Text.Encoding.ASCII);
        // The session id is length-prefixed (false flag) in the signed data, unlike the raw header
        // fields that follow it.
        SshMessage.Write(signedDataWriter, sessionId, false);
        SshMessage.Write(signedDataWriter, (byte)SshMessageType.SSH_MSG_USERAUTH_REQUEST);
        SshMessage.Write(signedDataWriter, this.userName);
        SshMessage.Write(signedDataWriter, this.serviceName);
        SshMessage.Write(signedDataWriter, this.methodName);
        byte[] signedData = signedDataWriter.ToArray();

        // Hashing the two parts one after the other equals hashing their concatenation, so the
        // signed data and publicKeyData never have to be joined into one array.
        hashAlgorithm.TransformBlock(signedData, 0, signedData.Length, signedData, 0);
        hashAlgorithm.TransformBlock(publicKeyData, 0, publicKeyData.Length, publicKeyData, 0);
        // An empty final block closes the hash so that Hash can be read.
        hashAlgorithm.TransformFinalBlock(new byte[0], 0, 0);
        // The key signs the precomputed digest, and the encoding of the signature is up to the
        // key.
        byte[] signature = key.SignHash(hashAlgorithm.Hash);

        // The writer still holds the flag, the algorithm and the key. The signature is appended
        // after them with a length prefix, and the whole writer becomes methodData.
        SshMessage.Write(writer, signature, false);
        this.methodData = writer.ToArray();
    }
}

/// <summary>
/// Parses a server banner into printable text. The trailing language tag is read and dropped.
/// </summary>
internal class UserAuthBannerMessage : SshMessage {
    private readonly string message;

    public string Message {
        get {
            return message;
        }
    }

    public UserAuthBannerMessage(byte[] data, int offset, int count, Encoding encoding) {
        var reader = new PacketReader(data, offset, count, encoding);

        byte messageType = reader.ReadByte();
        // This type check appears in nearly every parser. A message handed to the wrong class
        // fails here before any field is read.
        if (messageType != (byte)SshMessageType.SSH_MSG_USERAUTH_BANNER)
            throw new ComponentPro.Net.SshException(DisconnectReason.ProtocolError, string.Format("Unexpected packet {0}.", messageType));

        var text = reader.ReadString();
        var builder = new StringBuilder();
        // Every character below 0x20, and DEL, becomes a space, so line breaks and tabs are
        // flattened. For example, "a\r\nb" becomes "a  b".
        for (var i = 0; i < text.Length; i++) {
            char ch = text[i];
            if (ch >= 0x20 && ch != 0x7f)
                builder.Append(ch);
            else
                builder.Append(' ');
        }
        this.message = builder.ToString();

        // The language tag is consumed but not kept.
        reader.ReadString();
    }
}

/// <summary>
/// Parses a keyboard-interactive prompt set. Prompts and echo flags are parallel arrays of equal
/// length. The language is stored but has no property.
/// </summary>
internal class UserAuthInfoRequestMessage : SshMessage {
    private string name;
    private string instruction;
    private string language;
    private string[] prompts;
    private bool[] echoes;

    public string Name {
        get {
            return name;
        }
    }

    public string Instruction {
        get {
            return instruction;
        }
    }

    public string[] Prompts {
        get {
            return prompts;
        }
    }

    public bool[] Echoes {
        get {
            return echoes;
        }
    }

    public UserAuthInfoRequestMessage(byte[] data, int offset, int count, Encoding encoding) {
        var reader = new PacketReader(data, offset, count, encoding);

        byte messageType = reader.ReadByte();
        if (messageType != (byte)SshMessageType.SSH_MSG_USERAUTH_INFO_REQUEST)
            throw new ComponentPro.Net.SshException(DisconnectReason.ProtocolError, string.Format("Unexpected packet {0}.", messageType));

        this.name = reader.ReadString();
        this.instruction = reader.ReadString();
        this.language = reader.ReadString();

        uint promptCount = reader.ReadUInt32();
        // The prompt count is capped at 1024 before the arrays are allocated. A larger count
        // throws InvalidOperationException and allocates nothing.
        if (promptCount > 1024)
            throw new InvalidOperationException();
        this.prompts = new string[promptCount];
        this.echoes = new bool[promptCount];
        // On the wire each prompt string is followed directly by its echo flag, so both arrays are
        // filled in the same pass.
        for (var i = 0; i < this.prompts.Length; i++) {
            this.prompts[i] = reader.ReadString();
            this.echoes[i] = reader.ReadBoolean();
        }
    }
}

/// <summary>
/// Reply to a keyboard-interactive prompt set: the response count, then each response as a string,
/// in the order given.
/// </summary>
internal class UserAuthInfoResponseMessage : SshMessage {
    private readonly string[] responses;

    public override void Write(PacketWriter writer) {
        SshMessage.Write(writer, (byte)SshMessageType.SSH_MSG_USERAUTH_INFO_RESPONSE);
        SshMessage.Write(writer, (uint)this.responses.Length);
        for (var i = 0; i < this.responses.Length; i++)
            SshMessage.Write(writer, this.responses[i]);
    }

    /// <summary>
    /// Because this is a params array, calling it with no arguments writes a count of zero and no
    /// strings.
    /// </summary>
    public UserAuthInfoResponseMessage(params string[] responses) {
        this.responses = responses;
    }
}

/// <summary>
/// Parses the server's choice of GSSAPI mechanism. The mechanism arrives as a blob and is decoded
/// from DER by ObjectIdentifier.FromDer.
/// </summary>
internal class GssapiResponseMessage : SshMessage {
    private readonly ObjectIdentifier mechanism;

    public ObjectIdentifier Mechanism {
        get {
            return mechanism;
        }
    }

    public GssapiResponseMessage(byte[] data, int offset, int count, Encoding encoding) {
        var reader = new PacketReader(data, offset, count, encoding);

        byte messageType = reader.ReadByte();
        if (messageType != (byte)SshMessageType.SSH_MSG_USERAUTH_GSSAPI_RESPONSE)
            throw new ComponentPro.Net.SshException(DisconnectReason.ProtocolError, string.Format("Unexpected packet {0}.", messageType));

        var oidData = reader.ReadBlob();
        this.mechanism = ObjectIdentifier.FromDer(oidData);
    }
}

/// <summary>
/// GSSAPI token exchanged in both directions. It is built from raw bytes for sending, or parsed
/// from a received packet.
/// </summary>
internal class GssapiTokenMessage : SshMessage {
    private readonly byte[] token;

    public override void Write(PacketWriter writer) {
        SshMessage.Write(writer, (byte)SshMessageType.SSH_MSG_USERAUTH_GSSAPI_TOKEN);
        // The token is written length-prefixed (false flag), which matches how the parsing
        // constructor reads it with ReadBlob.
        SshMessage.Write(writer, token, false);
    }

    public byte[] Token {
        get {
            return token;
        }
    }

    public GssapiTokenMessage(byte[] token) {
        this.token = token;
    }

    public GssapiTokenMessage(byte[] data, int offset, int count, Encoding encoding) {
        var reader = new PacketReader(data, offset, count, encoding);

        byte messageType = reader.ReadByte();
        if (messageType != (byte)SshMessageType.SSH_MSG_USERAUTH_GSSAPI_TOKEN)
            throw new ComponentPro.Net.SshException(DisconnectReason.ProtocolError, string.Format("Unexpected packet {0}.", messageType));

        this.token = reader.ReadBlob();
    }
}

/// <summary>
/// Outgoing GSSAPI MIC. It has only a constructor for sending and no parser.
/// </summary>
internal class GssapiMicMessage : SshMessage {
    private readonly byte[] mic;

    public override void Write(PacketWriter writer) {
        SshMessage.Write(writer, (byte)SshMessageType.SSH_MSG_USERAUTH_GSSAPI_MIC);
        // The MIC is written length-prefixed, right after the type byte.
        SshMessage.Write(writer, mic, false);
    }

    public byte[] Mic {
        get {
            return mic;
        }
    }

    public GssapiMicMessage(byte[] mic) {
        this.mic = mic;
    }
}

/// <summary>
/// Success reply to a global request. Data holds the decoded payload as boxed values.
/// </summary>
internal class RequestSuccessMessage : SshMessage {
    private readonly object[] data;

    public object[] Data {
        get {
            return this.data;
        }
    }

    public override void Write(PacketWriter writer) {
        SshMessage.Write(writer, (byte)SshMessageType.SSH_MSG_REQUEST_SUCCESS);
        SshMessage.Write(writer, this.data);
    }

    /// <summary>
    /// The reply does not say which request it answers, so the caller supplies requestType to
    /// decide the payload shape. Only ForwardAnyPort carries a value (one uint); unknown types throw
    /// NotSupportedException.
    /// </summary>
    public RequestSuccessMessage(byte[] buffer, int offset, int count, Encoding encoding, GlobalRequestType requestType) {
        var reader = new PacketReader(buffer, offset, count, encoding);

        byte messageType = reader.ReadByte();
        if (messageType != (byte)SshMessageType.SSH_MSG_REQUEST_SUCCESS)
            throw new ComponentPro.Net.SshException(DisconnectReason.ProtocolError, string.Format("Unexpected packet {0}.", messageType));

        switch (requestType) {
            case GlobalRequestType.ForwardPort:
            case GlobalRequestType.CancelForwarding:
                this.data = new object[0];
                break;
            case GlobalRequestType.ForwardAnyPort:
                // The single value is boxed as a uint, so Data[0] must be unboxed as uint and not
                // as int.
                this.data = new object[1] { reader.ReadUInt32() };
                break;
            default:
                throw new NotSupportedException();
        }
    }

    /// <summary>
    /// The parameterless constructor leaves data null and is used for sending.
    /// </summary>
    public RequestSuccessMessage() {
    }
}

/// <summary>
/// Failure reply to a global request. It carries no fields after the type byte.
/// </summary>
internal class RequestFailureMessage : SshMessage {
    public override void Write(PacketWriter writer) {
        SshMessage.Write(writer, (byte)SshMessageType.SSH_MSG_REQUEST_FAILURE);
    }

    public RequestFailureMessage(byte[] data, int offset, int count, Encoding encoding) {
        var reader = new PacketReader(data, offset, count, encoding);

        byte messageType = reader.ReadByte();
        if (messageType != (byte)SshMessageType.SSH_MSG_REQUEST_FAILURE)
            throw new ComponentPro.Net.SshException(DisconnectReason.ProtocolError, string.Format("Unexpected packet {0}.", messageType));
    }

    public RequestFailureMessage() {
    }
}

/// <summary>
/// Channel open request, either parsed from the peer or built from a local SshChannel.
/// </summary>
internal class ChannelOpenMessage : SshMessage {
    public const string SessionChannelType = "session";
    public const string DirectTcpIpChannelType = "direct-tcpip";
    public const string ForwardedTcpIpChannelType = "forwarded-tcpip";

    private readonly string channelType;
    private readonly uint senderChannel;
    private readonly uint initialWindowSize;
    private readonly uint maximumPacketSize;
    /// <summary>
    /// Null for session channels. For the two TCP/IP types it holds two address/port pairs, each a
    /// string followed by a uint.
    /// </summary>
    private readonly object[] data;

    public string ChannelType {
        get {
            return this.channelType;
        }
    }

    public uint SenderChannel {
        get {
            return this.senderChannel;
        }
    }

    public uint InitialWindowSize {
        get {
            return this.initialWindowSize;
        }
    }

    public uint MaximumPacketSize {
        get {
            return this.maximumPacketSize;
        }
    }

    public object[] Data {
        get {
            return this.data;
        }
    }

    public override void Write(PacketWriter writer) {
        SshMessage.Write(writer, (byte)SshMessageType.SSH_MSG_CHANNEL_OPEN);
        SshMessage.Write(writer, this.channelType);
        SshMessage.Write(writer, this.senderChannel);
        SshMessage.Write(writer, this.initialWindowSize);
        SshMessage.Write(writer, this.maximumPacketSize);
        SshMessage.Write(writer, this.data);
    }

    public ChannelOpenMessage(byte[] buffer, int offset, int count, Encoding encoding) {
        var reader = new PacketReader(buffer, offset, count, encoding);

        byte messageType = reader.ReadByte();
        if (messageType != (byte)SshMessageType.SSH_MSG_CHANNEL_OPEN)
            throw new ComponentPro.Net.SshException(DisconnectReason.ProtocolError, string.Format("Unexpected packet {0}.", messageType));

        this.channelType = reader.ReadString();
        this.senderChannel = reader.ReadUInt32();
        this.initialWindowSize = reader.ReadUInt32();
        this.maximumPacketSize = reader.ReadUInt32();

        // Session opens carry no extra fields, so data stays null. The two TCP/IP types read four
        // more fields in the order string, uint, string, uint.
        switch (this.channelType) {
            case ChannelOpenMessage.SessionChannelType:
                break;
            case ChannelOpenMessage.ForwardedTcpIpChannelType:
            case ChannelOpenMessage.DirectTcpIpChannelType:
                this.data = new object[4] {
					reader.ReadString(),
					reader.ReadUInt32(),
					reader.ReadString(),
					reader.ReadUInt32()
				};
                break;
            default:
                // Any other channel type name throws NotSupportedException after the common fields
                // have been read.
                throw new NotSupportedException();
        }
    }

    public ChannelOpenMessage(SshChannel channel, object[] arguments) {
        switch (channel.ChannelType) {
            case ComponentPro.Net.ChannelType.Session:
                channelType = SessionChannelType;
                // A session open takes no arguments, and data stays null so Write emits nothing
                // after the packet size.
                if (arguments.Length != 0)
                    throw new NotSupportedException();
                break;
            case ComponentPro.Net.ChannelType.DirectTcpIp:
                channelType = DirectTcpIpChannelType;
                data = new object[4] {
					(string)arguments[0], 
					(uint)(int)arguments[1], 
					"0.0.0.0", 
					(uint)0
				};
                break;
            case ComponentPro.Net.ChannelType.ForwardedTcpIp:
                channelType = ForwardedTcpIpChannelType;
                data = new object[4] {
					(string)arguments[0], 
					(uint)(int)arguments[1], 
					"0.0.0.0", 
					(uint)0
				};
                break;
            default:
                throw new NotSupportedException();
        }
        this.senderChannel = channel.LocalId;
        this.initialWindowSize = (uint)channel.WindowSize;
        // The maximum packet size is the window size capped at 0x4000 (16384). A window of 8192
        // gives 8192, and a window of 1048576 gives 16384.
        this.maximumPacketSize = Math.Min(this.initialWindowSize, 0x4000);
    }
}

/// <summary>
/// Channel open refusal: the recipient channel, a reason code, a description and a language tag.
/// </summary>
internal class ChannelOpenFailureMessage : SshMessage {
    private readonly uint recipientChannel;
    private readonly uint reasonCode;
    private readonly string description;
    private readonly string language;

    public override void Write(PacketWriter writer) {
        SshMessage.Write(writer, (byte)SshMessageType.SSH_MSG_CHANNEL_OPEN_FAILURE);
        SshMessage.Write(writer, recipientChannel);
        SshMessage.Write(writer, reasonCode);
        SshMessage.Write(writer, description);
        SshMessage.Write(writer, language);
    }

    public uint RecipientChannel {
        get {
            return recipientChannel;
        }
    }

    public uint ReasonCode {
        get {
            return reasonCode;
        }
    }

    public string Description {
        get {
            return description;
        }
    }

    public ChannelOpenFailureMessage(uint recipientChannel, uint reasonCode, string description) {
        this.recipientChannel = recipientChannel;
        this.reasonCode = reasonCode;
        this.description = description;
        // Outgoing refusals always use an empty language tag.
        language = "";
    }

    public ChannelOpenFailureMessage(byte[] data, int offset, int count, Encoding encoding) {
        var reader = new PacketReader(data, offset, count, encoding);

        byte messageType = reader.ReadByte();
        if (messageType != (byte)SshMessageType.SSH_MSG_CHANNEL_OPEN_FAILURE)
            throw new ComponentPro.Net.SshException(DisconnectReason.ProtocolError, string.Format("Unexpected packet {0}.", messageType));

        this.recipientChannel = reader.ReadUInt32();
        this.reasonCode = reader.ReadUInt32();
        this.description = reader.ReadString();
        this.language = reader.ReadString();
    }
}

/// <summary>
/// Channel open acceptance, either parsed from the peer or built to answer a peer's open.
/// </summary>
internal class ChannelOpenConfirmationMessage : SshMessage {
    private readonly uint recipientChannel;
    private readonly uint senderChannel;
    private readonly uint initialWindowSize;
    private readonly uint maximumPacketSize;

    public uint RecipientChannel {
        get {
            return recipientChannel;
        }
    }

    public uint SenderChannel {
        get {
            return senderChannel;
        }
    }

    public uint InitialWindowSize {
        get {
            return initialWindowSize;
        }
    }

    public int MaximumPacketSize {
        get {
            // The wire value is a uint but this property is an int, so anything above int.MaxValue
            // is clamped. For example, 0xFFFFFFFF reads as 2147483647.
            return maximumPacketSize <= int.MaxValue ? (int)maximumPacketSize : int.MaxValue;
        }
    }

    public override void Write(PacketWriter writer) {
        SshMessage.Write(writer, (byte)SshMessageType.SSH_MSG_CHANNEL_OPEN_CONFIRMATION);
        SshMessage.Write(writer, recipientChannel);
        SshMessage.Write(writer, senderChannel);
        SshMessage.Write(writer, initialWindowSize);
        SshMessage.Write(writer, maximumPacketSize);
    }

    public ChannelOpenConfirmationMessage(byte[] data, int offset, int count, Encoding encoding) {
        var reader = new PacketReader(data, offset, count, encoding);

        byte messageType = reader.ReadByte();
        if (messageType != (byte)SshMessageType.SSH_MSG_CHANNEL_OPEN_CONFIRMATION)
            throw new ComponentPro.Net.SshException(DisconnectReason.ProtocolError, string.Format("Unexpected packet {0}.", messageType));

        this.recipientChannel = reader.ReadUInt32();
        this.senderChannel = reader.ReadUInt32();
        this.initialWindowSize = reader.ReadUInt32();
        this.maximumPacketSize = reader.ReadUInt32();
    }

    public ChannelOpenConfirmationMessage(uint recipientChannel, uint senderChannel, uint initialWindowSize) {
        this.recipientChannel = recipientChannel;
        this.senderChannel = senderChannel;
        this.initialWindowSize = initialWindowSize;
        // Same rule as the outgoing open: the maximum packet size is the window capped at 0x4000.
        maximumPacketSize = Math.Min(initialWindowSize, 0x4000);
    }
}

/// <summary>
/// Tells the peer how many more bytes it may send on a channel: the recipient channel, then the
/// byte count to add.
/// </summary>
internal class ChannelWindowAdjustMessage : SshMessage {
    private readonly uint recipientChannel;
    private readonly uint bytesToAdd;

    public uint RecipientChannel {
        get {
            return recipientChannel;
        }
    }

    public uint BytesToAdd {
        get {
            return bytesToAdd;
        }
    }

    public override void Write(PacketWriter writer) {
        SshMessage.Write(writer, (byte)SshMessageType.SSH_MSG_CHANNEL_WINDOW_ADJUST);
        SshMessage.Write(writer, recipientChannel);
        SshMessage.Write(writer, bytesToAdd);
    }

    public ChannelWindowAdjustMessage(uint recipientChannel, uint bytesToAdd) {
        this.recipientChannel = recipientChannel;
        this.bytesToAdd = bytesToAdd;
    }

    public ChannelWindowAdjustMessage(byte[] data, int offset, int count, Encoding encoding) {
        var reader = new PacketReader(data, offset, count, encoding);

        byte messageType = reader.ReadByte();
        if (messageType != (byte)SshMessageType.SSH_MSG_CHANNEL_WINDOW_ADJUST)
            throw new ComponentPro.Net.SshException(DisconnectReason.ProtocolError, string.Format("Unexpected packet {0}.", messageType));

        this.recipientChannel = reader.ReadUInt32();
        this.bytesToAdd = reader.ReadUInt32();
    }
}

/// <summary>
/// Channel message made only of a type byte and the recipient channel.
/// </summary>
internal class ChannelMessage : SshMessage {
    private readonly SshMessageType messageType;
    private readonly uint recipientChannel;

    public override void Write(PacketWriter writer) {
        SshMessage.Write(writer, (byte)messageType);
        SshMessage.Write(writer, recipientChannel);
    }

    public ChannelMessage(SshMessageType messageType, uint recipientChannel) {
        // Only these five types are accepted for building a message. Any other type throws
        // NotSupportedException.
        switch (messageType) {
            case SshMessageType.SSH_MSG_CHANNEL_DATA:
            case SshMessageType.SSH_MSG_CHANNEL_EOF:
            case SshMessageType.SSH_MSG_CHANNEL_CLOSE:
            case SshMessageType.SSH_MSG_CHANNEL_SUCCESS:
            case SshMessageType.SSH_MSG_CHANNEL_FAILURE:
                break;
            default:
                throw new NotSupportedException();
        }
        this.messageType = messageType;
        this.recipientChannel = recipientChannel;
    }

    public SshMessageType MessageType {
        get {
            return messageType;
        }
    }

    /// <summary>
    /// Parses a channel message that carries only the recipient channel (EOF, CLOSE, SUCCESS,
    /// FAILURE).
    /// </summary>
    public ChannelMessage(byte[] data, int offset, int count, Encoding encoding) {
        var reader = new PacketReader(data, offset, count, encoding);
        // Unlike the other parsers, this one takes the type byte as it is without checking it, so
        // the caller must choose which types reach it.
        this.messageType = (SshMessageType)reader.ReadByte();
        this.recipientChannel = reader.ReadUInt32();
    }
}

/// <summary>
/// Channel data message. When sending, it refers to a slice of the caller's array. When parsing, it
/// holds the payload read from the packet.
/// </summary>
internal class ChannelDataMessage : SshMessage {
    private readonly uint recipientChannel;
    private readonly byte[] buffer;
    private readonly int offset;
    private readonly int count;

    public override void Write(PacketWriter writer) {
        SshMessage.Write(writer, (byte)SshMessageType.SSH_MSG_CHANNEL_DATA);
        SshMessage.Write(writer, recipientChannel);
        // The slice is written length-prefixed. Since only the array reference is stored, the
        // caller must not change those bytes before Write runs.
        SshMessage.Write(writer, buffer, offset, count, false);
    }

    public ChannelDataMessage(uint recipientChannel, byte[] data, int offset, int count) {
        this.recipientChannel = recipientChannel;
        // The reference is stored here and the bytes are not copied.
        buffer = data;
        this.offset = offset;
        this.count = count;
    }

    public byte[] Buffer {
        get {
            return buffer;
        }
    }

    public int Offset {
        get {
            return offset;
        }
    }

    public int Count {
        get {
            return count;
        }
    }

    public ChannelDataMessage(byte[] data, int offset, int count, Encoding encoding) {
        var reader = new PacketReader(data, offset, count, encoding);

        byte messageType = reader.ReadByte();
        if (messageType != (byte)SshMessageType.SSH_MSG_CHANNEL_DATA)
            throw new ComponentPro.Net.SshException(DisconnectReason.ProtocolError, string.Format("Unexpected packet {0}.", messageType));

        this.recipientChannel = reader.ReadUInt32();
        this.buffer = reader.ReadBlob();
        // For parsed data the offset stays 0 and the count is the blob length. That lets Buffer,
        // Offset and Count describe the payload the same way in both directions.
        this.count = this.buffer.Length;
    }
}

/// <summary>
/// Parsed extended channel data: the recipient channel, a data type code, then the payload blob.
/// </summary>
internal class ChannelExtendedDataMessage : SshMessage {
    private readonly uint recipientChannel;
    private readonly uint dataTypeCode;
    private readonly byte[] data;

    public uint DataTypeCode {
        get {
            return dataTypeCode;
        }
    }

    public byte[] Data {
        get {
            return data;
        }
    }

    public ChannelExtendedDataMessage(byte[] buffer, int offset, int count, Encoding encoding) {
        var reader = new PacketReader(buffer, offset, count, encoding);

        byte messageType = reader.ReadByte();
        if (messageType != (byte)SshMessageType.SSH_MSG_CHANNEL_EXTENDED_DATA)
            throw new ComponentPro.Net.SshException(DisconnectReason.ProtocolError, string.Format("Unexpected packet {0}.", messageType));

        this.recipientChannel = reader.ReadUInt32();
        this.dataTypeCode = reader.ReadUInt32();
        this.data = reader.ReadBlob();
    }
}

/// <summary>
/// A channel request (type 98): the request type, want-reply, then the type's own fields, which
/// a parsed request keeps as bytes.
/// </summary>
internal class ChannelRequestMessage : SshMessage {
    private readonly uint recipientChannel;
    private readonly string requestType;
    private readonly bool wantReply;
    private readonly object[] data;
    private readonly byte[] requestData;

    public string RequestType {
        get {
            return requestType;
        }
    }

    public bool WantReply {
        get {
            return wantReply;
        }
    }

    public byte[] RequestData {
        get {
            return requestData;
        }
    }

    /// <summary>
    /// Outgoing requests write the type's fields from data. requestData is not used when writing.
    /// </summary>
    public override void Write(PacketWriter writer) {
        SshMessage.Write(writer, (byte)SshMessageType.SSH_MSG_CHANNEL_REQUEST);
        SshMessage.Write(writer, recipientChannel);
        SshMessage.Write(writer, requestType);
        SshMessage.Write(writer, wantReply);
        SshMessage.Write(writer, data);
    }

    public ChannelRequestMessage(uint recipientChannel, string requestType, bool wantReply, object[] data) {
        this.recipientChannel = recipientChannel;
        this.requestType = requestType;
        this.wantReply = wantReply;
        this.data = data;
    }

    /// <summary>
    /// Parsing keeps the type's own fields undecoded. data stays null, and the caller decodes
    /// RequestData according to RequestType.
    /// </summary>
    public ChannelRequestMessage(byte[] buffer, int offset, int count, Encoding encoding) {
        var reader = new PacketReader(buffer, offset, count, encoding);

        byte messageType = reader.ReadByte();
        if (messageType != (byte)SshMessageType.SSH_MSG_CHANNEL_REQUEST)
            throw new ComponentPro.Net.SshException(DisconnectReason.ProtocolError, string.Format("Unexpected packet {0}.", messageType));

        this.recipientChannel = reader.ReadUInt32();
        this.requestType = reader.ReadString();
        this.wantReply = reader.ReadBoolean();
        // Everything after the want-reply flag up to the end of the packet becomes RequestData.
        this.requestData = reader.ReadRemaining();
    }
}

/// <summary>
/// Fixed-capacity FIFO of bytes stored in a ring. start is the index of the oldest byte and length
/// is the number of stored bytes. Write and Read both run under the same private lock.
/// </summary>
internal class CircularBuffer {
    private readonly byte[] buffer;
    private int start;
    private int length;

    public int Capacity {
        get {
            return buffer.Length;
        }
    }

    public int FreeSpace {
        get {
            return buffer.Length - length;
        }
    }

    public int Length {
        get {
            return length;
        }
    }

    /// <summary>
    /// Only Write and Read take this lock. The Capacity, FreeSpace and Length properties read the
    /// fields without it.
    /// </summary>
    private readonly object syncRoot = new object();

    public CircularBuffer(int capacity) {
        buffer = new byte[capacity];
    }

    /// <summary>
    /// Writing is all or nothing: if count exceeds FreeSpace the method throws and the buffer is
    /// left unchanged.
    /// </summary>
    public void Write(byte[] data, int offset, int count) {
        lock (syncRoot) {
            if (count > FreeSpace)
                throw new InvalidOperationException("Not enough space in the buffer.");

            // Writing continues right after the newest byte, wrapping past the end. For example,
            // with capacity 10, start 7 and length 2, the write position is 9.
            int writePosition = (start + length) % buffer.Length;
            length += count;
            int spaceToEnd = buffer.Length - writePosition;

            // Continuing the example, writing 4 bytes leaves spaceToEnd at 1. One byte goes to
            // index 9 and three go to indexes 0 to 2, and length becomes 6.
            if (count <= spaceToEnd)
                Array.Copy(data, offset, buffer, writePosition, count);
            else {
                Array.Copy(data, offset, buffer, writePosition, spaceToEnd);
                Array.Copy(data, offset + spaceToEnd, buffer, 0, count - spaceToEnd);
            }
        }
    }

    /// <summary>
    /// Returns at most the requested count and at most what is stored. It returns 0 when the buffer
    /// is empty and never blocks.
    /// </summary>
    public int Read(byte[] data, int offset, int count) {
        lock (syncRoot) {
            count = Math.Min(count, length);
            if (count == 0)
                return 0;

            int bytesToEnd = buffer.Length - start;

            // The modulo sends start back to 0 when a read ends exactly at the end of the array.
            if (count <= bytesToEnd) {
                Array.Copy(buffer, start, data, offset, count);
                start = (start + count) % buffer.Length;
            } else {
                Array.Copy(buffer, start, data, offset, bytesToEnd);
                // For a wrapped read, start becomes the number of bytes taken from the front. For
                // example, with capacity 10, start 8 and 5 bytes to read, 2 bytes come from
                // indexes 8 and 9, then 3 from indexes 0 to 2, leaving start at 3.
                start = count - bytesToEnd;
                Array.Copy(buffer, 0, data, offset + bytesToEnd, start);
            }
            length -= count;
            return count;
        }
    }
}

#pragma warning restore 0169, 1591, 0183, 0219
