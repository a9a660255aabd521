using System.Globalization;
using ComponentPro.Net;

internal class KexDhGexGroupMessage : c_HG {
  private readonly byte[] prime;
  private readonly byte[] generator;

  public byte[] GetPrime() {
    return this.prime;
  }

  public byte[] GetGenerator() {
    return this.generator;
  }

  public KexDhGexGroupMessage(byte[] data, int offset, int count, System.Text.Encoding encoding) {
    c_VGA reader = new c_VGA(data, offset, count, encoding);
    byte num = reader.c_O7D();
    if (num != (byte) c_KGA.KexDhGexGroup)
      throw new SshException(c_GHA.ProtocolError, string.Format(CultureInfo.InvariantCulture, "Unexpected packet {0}.", num));
    this.prime = reader.c_LHM();
    this.generator = reader.c_LHM();
  }
}
