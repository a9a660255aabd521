using System.Globalization;
using ComponentPro.Net;

internal class NewKeysMessage : c_HG {
  public override void c_GUB(c_WGA writer) {
    c_HG.c_GUB(writer, (byte) c_KGA.NewKeys);
  }

  public NewKeysMessage() {
  }

  public NewKeysMessage(byte[] data, int offset, int count, System.Text.Encoding encoding) {
    c_VGA reader = new c_VGA(data, offset, count, encoding);
    byte num = reader.c_O7D();
    if (num != (byte) c_KGA.NewKeys)
      throw new SshException(c_GHA.ProtocolError, string.Format(CultureInfo.InvariantCulture, "Unexpected packet {0}.", num));
  }
}
