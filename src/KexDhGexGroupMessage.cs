/*
 * Parses a server's group message for Diffie-Hellman group exchange. The constructor checks the
 * leading type byte and throws a protocol-error SshException on a mismatch. It then reads the
 * prime and generator blobs in that order, and the getters return them.
 */
using System.Globalization;
using ComponentPro.Net;

internal class KexDhGexGroupMessage : SshMessage {
  private readonly byte[] prime;
  private readonly byte[] generator;

  public byte[] GetPrime() {
    return this.prime;
  }

  public byte[] GetGenerator() {
    return this.generator;
  }

  public KexDhGexGroupMessage(byte[] data, int offset, int count, System.Text.Encoding encoding) {
    PacketReader reader = new PacketReader(data, offset, count, encoding);
    byte num = reader.ReadByte();
    if (num != (byte) SshMessageType.SSH_MSG_KEX_DH_GEX_GROUP)
      throw new SshException(DisconnectReason.ProtocolError, string.Format(CultureInfo.InvariantCulture, "Unexpected packet {0}.", num));
    this.prime = reader.ReadBlob();
    this.generator = reader.ReadBlob();
  }
}
