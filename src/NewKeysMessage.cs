using System.Globalization;
using ComponentPro.Net;

internal class NewKeysMessage : c_HG {
  public override void c_GUB(PacketWriter writer) {
    c_HG.c_GUB(writer, (byte) c_KGA.SSH_MSG_NEWKEYS);
  }

  public NewKeysMessage() {
  }

  public NewKeysMessage(byte[] data, int offset, int count, System.Text.Encoding encoding) {
    PacketReader reader = new PacketReader(data, offset, count, encoding);
    byte num = reader.ReadByte();
    if (num != (byte) c_KGA.SSH_MSG_NEWKEYS)
      throw new SshException(c_GHA.ProtocolError, string.Format(CultureInfo.InvariantCulture, "Unexpected packet {0}.", num));
  }
}
