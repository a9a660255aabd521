/*
 * Carries the message that switches to newly negotiated keys. It has no payload, so writing emits
 * only the type byte and parsing only checks it, throwing a protocol-error SshException on a
 * mismatch.
 */
using System.Globalization;
using ComponentPro.Net;

internal class NewKeysMessage : SshMessage {
  public override void Write(PacketWriter writer) {
    SshMessage.Write(writer, (byte) SshMessageType.SSH_MSG_NEWKEYS);
  }

  public NewKeysMessage() {
  }

  public NewKeysMessage(byte[] data, int offset, int count, System.Text.Encoding encoding) {
    PacketReader reader = new PacketReader(data, offset, count, encoding);
    byte num = reader.ReadByte();
    if (num != (byte) SshMessageType.SSH_MSG_NEWKEYS)
      throw new SshException(DisconnectReason.ProtocolError, string.Format(CultureInfo.InvariantCulture, "Unexpected packet {0}.", num));
  }
}
