using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Engines;

/// <summary>
/// Arcfour (RC4), a stream cipher: encrypting and decrypting are the same operation and the IV
/// is not used.
/// </summary>
internal class ArcfourAlgorithm : SymmetricAlgorithm {
    public ArcfourAlgorithm() {
        LegalBlockSizesValue = new[] { new KeySizes(8, 8, 0) };
        LegalKeySizesValue = new[] { new KeySizes(40, 2048, 8) };
        BlockSizeValue = 8;
        KeySizeValue = 128;
        ModeValue = CipherMode.ECB;
        PaddingValue = PaddingMode.None;
    }

    public override ICryptoTransform CreateDecryptor(byte[] rgbKey, byte[] rgbIV) {
        return new CipherTransform(new RC4Engine(), rgbKey);
    }

    public override ICryptoTransform CreateEncryptor(byte[] rgbKey, byte[] rgbIV) {
        return CreateDecryptor(rgbKey, rgbIV);
    }

    public override void GenerateIV() {
        IVValue = new byte[1];
    }

    public override void GenerateKey() {
        KeyValue = new byte[KeySizeValue / 8];
        RandomGenerator.GetBytes(KeyValue, 0, KeyValue.Length);
    }
}
