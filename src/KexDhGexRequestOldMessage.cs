/// <summary>
/// Builds the older single-value group-exchange request: after the type byte it writes only the
/// preferred bit size, as an unsigned 32-bit value.
/// </summary>
internal class KexDhGexRequestOldMessage : SshMessage {
  private readonly int preferredBits;

  public override void Write(PacketWriter writer) {
    SshMessage.Write(writer, (byte) SshMessageType.SSH_MSG_KEX_DH_GEX_REQUEST_OLD);
    SshMessage.Write(writer, (uint) this.preferredBits);
  }

  public KexDhGexRequestOldMessage(int preferredBits) {
    this.preferredBits = preferredBits;
  }
}
