internal class KexDhGexRequestMessage : c_HG {
  private readonly int minBits;
  private readonly int preferredBits;
  private readonly int maxBits;

  public override void c_GUB(PacketWriter writer) {
    c_HG.c_GUB(writer, (byte) c_KGA.SSH_MSG_KEX_DH_GEX_REQUEST);
    c_HG.c_GUB(writer, (uint) this.minBits);
    c_HG.c_GUB(writer, (uint) this.preferredBits);
    c_HG.c_GUB(writer, (uint) this.maxBits);
  }

  public KexDhGexRequestMessage(int minBits, int preferredBits, int maxBits) {
    this.minBits = minBits;
    this.preferredBits = preferredBits;
    this.maxBits = maxBits;
  }
}
