/*
 * Adapts BouncyCastle engines to .NET's SymmetricAlgorithm and ICryptoTransform. BlowfishAlgorithm
 * hands its key, IV and Mode to a CipherTransform, which wraps the engine in CbcBlockCipher for
 * CBC and transforms only whole blocks, with no padding. The same CipherTransform also carries
 * stream ciphers, with a block size of one. Each transform is initialised once in its constructor,
 * so the chaining state runs on across successive TransformBlock calls.
 */
using System;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

/// <summary>
/// Blowfish (64-bit blocks, keys of 32 to 448 bits), ECB or CBC, no padding.
/// </summary>
internal class BlowfishAlgorithm : SymmetricAlgorithm {
    public BlowfishAlgorithm() {
        LegalBlockSizesValue = new[] { new KeySizes(64, 64, 0) };
        // Keys from 4 to 56 bytes, in steps of one byte.
        LegalKeySizesValue = new[] { new KeySizes(32, 448, 8) };
        BlockSizeValue = 64;
        KeySizeValue = 128;
        ModeValue = CipherMode.CBC;
        PaddingValue = PaddingMode.None;
    }

    public override ICryptoTransform CreateDecryptor(byte[] rgbKey, byte[] rgbIV) {
        // Mode is read when the transform is made, so changing Mode later affects only new
        // transforms. Any mode other than ECB or CBC throws in the CipherTransform constructor.
        return new CipherTransform(new BlowfishEngine(), Mode, false, rgbKey, rgbIV);
    }

    public override ICryptoTransform CreateEncryptor(byte[] rgbKey, byte[] rgbIV) {
        return new CipherTransform(new BlowfishEngine(), Mode, true, rgbKey, rgbIV);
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

/// <summary>
/// Runs a block cipher in ECB or CBC mode, or a stream cipher, as an ICryptoTransform over whole
/// blocks.
/// </summary>
internal class CipherTransform : ICryptoTransform {
    private readonly IBlockCipher blockCipher;
    private readonly IStreamCipher streamCipher;
    private readonly int blockSize;

    public CipherTransform(IBlockCipher engine, CipherMode mode, bool encrypt, byte[] key, byte[] iv) {
        ICipherParameters parameters = new KeyParameter(key);
        if (mode == CipherMode.CBC) {
            blockCipher = new CbcBlockCipher(engine);
            // In CBC the IV is passed in together with the key; in ECB the iv argument is not read
            // and may be null.
            parameters = new ParametersWithIV(parameters, iv);
        } else if (mode == CipherMode.ECB) {
            blockCipher = engine;
        } else {
            throw new CryptographicException("Unsupported cipher mode.");
        }
        blockCipher.Init(encrypt, parameters);
        blockSize = blockCipher.GetBlockSize();
    }

    public CipherTransform(IStreamCipher engine, byte[] key) {
        streamCipher = engine;
        // A stream cipher's keystream is the same in both directions, so the engine is always
        // initialised for encryption.
        streamCipher.Init(true, new KeyParameter(key));
        blockSize = 1;
    }

    public bool CanReuseTransform {
        get {
            // Cannot be reused because the cipher's state after one message (the CBC chain or the
            // keystream position) carries on into the next.
            return false;
        }
    }

    public bool CanTransformMultipleBlocks {
        get {
            return true;
        }
    }

    public int InputBlockSize {
        get {
            return blockSize;
        }
    }

    public int OutputBlockSize {
        get {
            return blockSize;
        }
    }

    public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset) {
        if (streamCipher != null) {
            streamCipher.ProcessBytes(inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset);
            return inputCount;
        }
        // Block input must be whole blocks: 24 bytes for Blowfish is three blocks, while 20 bytes
        // throws, since nothing pads the rest.
        if (inputCount % blockSize != 0)
            throw new CryptographicException("The input is not a whole number of blocks.");
        for (int i = 0; i < inputCount; i += blockSize)
            blockCipher.ProcessBlock(inputBuffer, inputOffset + i, outputBuffer, outputOffset + i);
        return inputCount;
    }

    public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount) {
        byte[] output = new byte[inputCount];
        // The final block takes the same path, so with a block cipher it too must be whole blocks;
        // an empty final block yields an empty array.
        TransformBlock(inputBuffer, inputOffset, inputCount, output, 0);
        return output;
    }

    public void Dispose() {
    }
}
