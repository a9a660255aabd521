/*
 * Parses two server authentication replies from raw packet bytes into read-only objects. Each
 * constructor wraps the given slice in a PacketReader, consumes the leading message identifier
 * byte, then reads fields in wire order. The password change request takes a prompt string and a
 * language tag. The failure reply takes a comma-separated method list and a partial-success flag.
 * Only the failure reply checks the identifier: anything other than 51 raises an SshException
 * carrying DisconnectReason.ProtocolError, and short data surfaces as the reader's
 * InvalidOperationException.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

using ComponentPro.Net;
using ComponentPro;

internal class PasswordChangeRequestMessage : SshMessage {
    private readonly string _prompt;
    private readonly string _language;

    public PasswordChangeRequestMessage(byte[] data, int offset, int count, Encoding encoding)
    {
        PacketReader reader = new PacketReader(data, offset, count, encoding);
        reader.ReadByte();  // Skip 1 byte (Identifier).

        _prompt
            = reader.ReadString();
        _language = reader.ReadString();
    }

    public string Prompt {
        get {
            return _prompt;
        }
    }

    public string Language {
        get {
            return _language;
        }
    }
}

internal class UserAuthFailureMessage : SshMessage {
    private const byte UserAuthFailure = 51;

    private readonly string[] _authenticationMethods;
    private readonly bool _partialSuccess;

    public UserAuthFailureMessage(byte[] data, int offset, int count, Encoding encoding)
    {
        PacketReader reader = new PacketReader(data, offset, count, encoding);

        byte messageId = reader.ReadByte();
        if (messageId != UserAuthFailure) {
            throw new SshException(
                DisconnectReason.ProtocolError,
                String.Format(
                    CultureInfo.InvariantCulture,
                    "Unexpected packet {0}.", messageId));
        }

        _authenticationMethods = reader.ReadNameList();
        _partialSuccess = reader.ReadBoolean();
    }

    public string[] AuthenticationMethods {
        get {
            return _authenticationMethods;
        }
    }

    public bool PartialSuccess {
        get {
            return _partialSuccess;
        }
    }
}
