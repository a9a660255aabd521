/// <summary>
/// Holds the local side of a Diffie-Hellman exchange. The constructor keeps the prime and derives a
/// private exponent and public value, Write sends the public value, and ComputeSharedSecret
/// combines the stored prime and exponent with the server's value.
/// </summary>
internal class KexDhInitMessage : SshMessage {
  private byte[] prime;
  private byte[] publicValue;
  private byte[] privateExponent;

  public override void Write(PacketWriter writer) {
    SshMessage.Write(writer, (byte) SshMessageType.SSH_MSG_KEXDH_INIT);
    SshMessage.Write(writer, this.publicValue, false);
  }

  public byte[] GetPublicValue() {
    return this.publicValue;
  }

  public byte[] ComputeSharedSecret(byte[] serverPublicValue) {
    return SshCrypto.ComputeDhSharedSecret(this.prime, this.privateExponent, serverPublicValue);
  }

  public KexDhInitMessage(byte[] generator, byte[] prime) {
    this.prime = prime;
    SshCrypto.CreateDhKeyPair(generator, this.prime, out this.privateExponent, out this.publicValue);
  }
}
