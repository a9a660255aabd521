internal class KexDhInitMessage : c_HG {
  private byte[] prime;
  private byte[] publicValue;
  private byte[] privateExponent;

  public override void c_GUB(PacketWriter writer) {
    c_HG.c_GUB(writer, (byte) c_KGA.SSH_MSG_KEXDH_INIT);
    c_HG.c_GUB(writer, this.publicValue, false);
  }

  public byte[] GetPublicValue() {
    return this.publicValue;
  }

  public byte[] ComputeSharedSecret(byte[] serverPublicValue) {
    return c_SD.c_L3C(this.prime, this.privateExponent, serverPublicValue);
  }

  public KexDhInitMessage(byte[] generator, byte[] prime) {
    this.prime = prime;
    c_SD.c_E3C(generator, this.prime, out this.privateExponent, out this.publicValue);
  }
}
