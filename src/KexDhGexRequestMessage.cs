/// <summary>
/// Builds the group-exchange request. After the type byte it writes the minimum, preferred and
/// maximum bit sizes in that order, each int cast to an unsigned 32-bit value.
/// </summary>
internal class KexDhGexRequestMessage : SshMessage {
  private readonly int minBits;
  private readonly int preferredBits;
  private readonly int maxBits;

  public override void Write(PacketWriter writer) {
    SshMessage.Write(writer, (byte) SshMessageType.SSH_MSG_KEX_DH_GEX_REQUEST);
    SshMessage.Write(writer, (uint) this.minBits);
    SshMessage.Write(writer, (uint) this.preferredBits);
    SshMessage.Write(writer, (uint) this.maxBits);
  }

  public KexDhGexRequestMessage(int minBits, int preferredBits, int maxBits) {
    this.minBits = minBits;
    this.preferredBits = preferredBits;
    this.maxBits = maxBits;
  }
}
