internal class KexDhGexRequestOldMessage : c_HG {
  private readonly int preferredBits;

  public override void c_GUB(PacketWriter writer) {
    c_HG.c_GUB(writer, (byte) c_KGA.SSH_MSG_KEX_DH_GEX_REQUEST_OLD);
    c_HG.c_GUB(writer, (uint) this.preferredBits);
  }

  public KexDhGexRequestOldMessage(int preferredBits) {
    this.preferredBits = preferredBits;
  }
}
