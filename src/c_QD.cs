using System;
using System.Security.Cryptography;

/// <summary>
/// Placeholder until the ciphers issue is done: the Blowfish cipher.
/// </summary>
internal class c_QD : SymmetricAlgorithm {
    public override ICryptoTransform CreateDecryptor(byte[] rgbKey, byte[] rgbIV) {
        throw new NotSupportedException();
    }

    public override ICryptoTransform CreateEncryptor(byte[] rgbKey, byte[] rgbIV) {
        throw new NotSupportedException();
    }

    public override void GenerateIV() {
        throw new NotSupportedException();
    }

    public override void GenerateKey() {
        throw new NotSupportedException();
    }
}
