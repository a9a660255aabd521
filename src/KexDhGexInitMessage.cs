/// <summary>
/// Group-exchange init message: it inherits key-pair generation and shared-secret computation, and
/// overrides Write only to send a different type byte.
/// </summary>
internal class KexDhGexInitMessage : KexDhInitMessage {
  public override void Write(PacketWriter writer) {
    SshMessage.Write(writer, (byte) SshMessageType.SSH_MSG_KEX_DH_GEX_INIT);
    byte[] publicValue = this.GetPublicValue();
    SshMessage.Write(writer, publicValue, false);
  }

  public KexDhGexInitMessage(byte[] generator, byte[] prime)
    : base(generator, prime) {
  }
}
