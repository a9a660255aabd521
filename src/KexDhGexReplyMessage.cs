/// <summary>
/// Parses the group-exchange reply, reusing the base reply layout with its own expected type.
/// </summary>
internal class KexDhGexReplyMessage : KexDhReplyMessage {
  public KexDhGexReplyMessage(byte[] data, int offset, int count, System.Text.Encoding encoding) : base(data, offset, count, SshMessageType.SSH_MSG_KEX_DH_GEX_REPLY, encoding) {
  }
}
