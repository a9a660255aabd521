internal class KexDhGexRequestOldMessage : c_HG {
  private readonly int preferredBits;

  public override void c_GUB(c_WGA writer) {
    c_HG.c_GUB(writer, (byte) c_KGA.KexDhGexRequestOld);
    c_HG.c_GUB(writer, (uint) this.preferredBits);
  }

  public KexDhGexRequestOldMessage(int preferredBits) {
    this.preferredBits = preferredBits;
  }
}
