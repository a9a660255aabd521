/*
 * Fits a BouncyCastle Twofish engine into the .NET SymmetricAlgorithm model. Each call to
 * CreateEncryptor or CreateDecryptor wraps a new engine in a CipherTransform that uses the Mode
 * current at that call.
 */
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Engines;

/// <summary>
/// Twofish (128-bit blocks, keys of 128, 192 or 256 bits), ECB or CBC, no padding.
/// </summary>
internal class TwofishAlgorithm : SymmetricAlgorithm {
    public TwofishAlgorithm() {
        LegalBlockSizesValue = new[] { new KeySizes(128, 128, 0) };
        // Key sizes step by 64 bits from 128 to 256, so 128, 192 or 256 bits are legal.
        LegalKeySizesValue = new[] { new KeySizes(128, 256, 64) };
        BlockSizeValue = 128;
        KeySizeValue = 256;
        ModeValue = CipherMode.CBC;
        PaddingValue = PaddingMode.None;
    }

    public override ICryptoTransform CreateDecryptor(byte[] rgbKey, byte[] rgbIV) {
        return new CipherTransform(new TwofishEngine(), Mode, false, rgbKey, rgbIV);
    }

    public override ICryptoTransform CreateEncryptor(byte[] rgbKey, byte[] rgbIV) {
        return new CipherTransform(new TwofishEngine(), Mode, true, rgbKey, rgbIV);
    }

    public override void GenerateIV() {
        IVValue = new byte[BlockSizeValue / 8];
        RandomGenerator.GetBytes(IVValue, 0, IVValue.Length);
    }

    public override void GenerateKey() {
        KeyValue = new byte[KeySizeValue / 8];
        RandomGenerator.GetBytes(KeyValue, 0, KeyValue.Length);
    }
}
