/*
 * Parses the server's Diffie-Hellman reply into three blobs (host key, server public value and
 * signature) and decodes the host key and signature on demand. The protected constructor takes the
 * expected type byte, so subclasses reuse the same layout; the public one expects the plain reply
 * type. The key getters re-read the stored host key on every call and throw NotSupportedException
 * when its format name does not match.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using ComponentPro.Net;

internal class KexDhReplyMessage : SshMessage {
  private readonly byte[] hostKey;
  private readonly byte[] serverPublicValue;
  private readonly byte[] signature;

  public byte[] GetServerPublicValue() {
    return this.serverPublicValue;
  }

  public RSAParameters GetRsaParameters() {
    PacketReader reader = new PacketReader(this.hostKey, 0, this.hostKey.Length, System.Text.Encoding.ASCII);
    string str = reader.ReadString();
    if (str != "ssh-rsa")
      throw new NotSupportedException();
    // Fields are taken in host-key blob order, exponent before modulus, so swapping the
    // initializers would misread the key.
    return new RSAParameters() {
      Exponent = reader.ReadMpint(true),
      Modulus = reader.ReadMpint(true)
    };
  }

  public DSAParameters GetDsaParameters() {
    PacketReader reader = new PacketReader(this.hostKey, 0, this.hostKey.Length, System.Text.Encoding.ASCII);
    string str = reader.ReadString();
    if (str != "ssh-dss")
      throw new NotSupportedException();
    return new DSAParameters() {
      P = reader.ReadMpint(true),
      Q = reader.ReadMpint(true),
      G = reader.ReadMpint(true),
      Y = reader.ReadMpint(true)
    };
  }

  public byte[] GetSignature() {
    // A 40-byte signature paired with a DSS host key is returned as is; any other signature is
    // unwrapped from its format name and inner blob.
    if (this.signature.Length == 40) {
      PacketReader reader = new PacketReader(this.hostKey, 0, this.hostKey.Length, System.Text.Encoding.ASCII);
      if (reader.ReadString() == "ssh-dss")
        return this.signature;
    }
    PacketReader signatureReader = new PacketReader(this.signature, 0, this.signature.Length, System.Text.Encoding.ASCII);
    string format = signatureReader.ReadString();
    // Only the two format names checked here are unwrapped; a null or any other name throws.
    if (format == null || !(format == "ssh-dss") && !(format == "ssh-rsa"))
      throw new NotSupportedException();
    return signatureReader.ReadBlob();
  }

  public byte[] GetHostKey() {
    return this.hostKey;
  }

  protected KexDhReplyMessage(byte[] data, int offset, int count, SshMessageType expectedType, System.Text.Encoding encoding) {
    PacketReader reader = new PacketReader(data, offset, count, encoding);
    byte num = reader.ReadByte();
    if (num != (byte) expectedType)
      throw new SshException(DisconnectReason.ProtocolError, string.Format(CultureInfo.InvariantCulture, "Unexpected packet {0}.", num));
    this.hostKey = reader.ReadBlob();
    this.serverPublicValue = reader.ReadBlob();
    this.signature = reader.ReadBlob();
  }

  public KexDhReplyMessage(byte[] data, int offset, int count, System.Text.Encoding encoding)
    : this(data, offset, count, SshMessageType.SSH_MSG_KEXDH_REPLY, encoding) {
  }
}
