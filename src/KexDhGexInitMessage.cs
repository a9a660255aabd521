internal class KexDhGexInitMessage : KexDhInitMessage {
  public override void c_GUB(c_WGA writer) {
    c_HG.c_GUB(writer, (byte) c_KGA.KexDhGexInit);
    byte[] publicValue = this.GetPublicValue();
    c_HG.c_GUB(writer, publicValue, false);
  }

  public KexDhGexInitMessage(byte[] generator, byte[] prime)
    : base(generator, prime) {
  }
}
