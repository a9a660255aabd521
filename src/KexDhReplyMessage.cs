using System;
using System.Globalization;
using System.Security.Cryptography;
using ComponentPro.Net;

internal class KexDhReplyMessage : c_HG {
  private readonly byte[] hostKey;
  private readonly byte[] serverPublicValue;
  private readonly byte[] signature;

  public byte[] GetServerPublicValue() {
    return this.serverPublicValue;
  }

  public RSAParameters GetRsaParameters() {
    c_VGA reader = new c_VGA(this.hostKey, 0, this.hostKey.Length, System.Text.Encoding.ASCII);
    string str = reader.c_HWF();
    if (str != "ssh-rsa")
      throw new NotSupportedException();
    return new RSAParameters() {
      Exponent = reader.c_H1M(true),
      Modulus = reader.c_H1M(true)
    };
  }

  public DSAParameters GetDsaParameters() {
    c_VGA reader = new c_VGA(this.hostKey, 0, this.hostKey.Length, System.Text.Encoding.ASCII);
    string str = reader.c_HWF();
    if (str != "ssh-dss")
      throw new NotSupportedException();
    return new DSAParameters() {
      P = reader.c_H1M(true),
      Q = reader.c_H1M(true),
      G = reader.c_H1M(true),
      Y = reader.c_H1M(true)
    };
  }

  public byte[] GetSignature() {
    if (this.signature.Length == 40) {
      c_VGA reader = new c_VGA(this.hostKey, 0, this.hostKey.Length, System.Text.Encoding.ASCII);
      if (reader.c_HWF() == "ssh-dss")
        return this.signature;
    }
    c_VGA signatureReader = new c_VGA(this.signature, 0, this.signature.Length, System.Text.Encoding.ASCII);
    string format = signatureReader.c_HWF();
    if (format == null || !(format == "ssh-dss") && !(format == "ssh-rsa"))
      throw new NotSupportedException();
    return signatureReader.c_LHM();
  }

  public byte[] GetHostKey() {
    return this.hostKey;
  }

  protected KexDhReplyMessage(byte[] data, int offset, int count, c_KGA expectedType, System.Text.Encoding encoding) {
    c_VGA reader = new c_VGA(data, offset, count, encoding);
    byte num = reader.c_O7D();
    if (num != (byte) expectedType)
      throw new SshException(c_GHA.ProtocolError, string.Format(CultureInfo.InvariantCulture, "Unexpected packet {0}.", num));
    this.hostKey = reader.c_LHM();
    this.serverPublicValue = reader.c_LHM();
    this.signature = reader.c_LHM();
  }

  public KexDhReplyMessage(byte[] data, int offset, int count, System.Text.Encoding encoding)
    : this(data, offset, count, c_KGA.KexDhReply, encoding) {
  }
}
