internal class KexDhGexInitMessage : KexDhInitMessage {
  public override void c_GUB(PacketWriter writer) {
    c_HG.c_GUB(writer, (byte) c_KGA.SSH_MSG_KEX_DH_GEX_INIT);
    byte[] publicValue = this.GetPublicValue();
    c_HG.c_GUB(writer, publicValue, false);
  }

  public KexDhGexInitMessage(byte[] generator, byte[] prime)
    : base(generator, prime) {
  }
}
