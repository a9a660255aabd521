/*
 * Builds symmetric ciphers from SSH algorithm names, including a counter-mode wrapper and an RC4
 * variant that skips early keystream. SshCipherFactory.CreateAlgorithm maps a name to a cipher,
 * key size and block size, wraps "-ctr" names in CounterModeAlgorithm and applies the FIPS
 * restriction. It then sets key size, block size and, for CBC names, mode and padding.
 * CounterModeAlgorithm hands out CounterModeTransform objects built on its inner cipher's ECB
 * encryptor. Each transform encrypts successive counter blocks into a buffer of at most 4096 bytes
 * and XORs them with the data, so one transform serves both directions.
 */
using System;
using System.Security.Cryptography;

using ComponentPro.Net;
using ComponentPro.Security;

/// <summary>
/// Presents a block cipher as a counter-mode SymmetricAlgorithm; key, IV, key size and block size
/// pass straight through to the wrapped instance.
/// </summary>
internal class CounterModeAlgorithm : SymmetricAlgorithm {
    private readonly SymmetricAlgorithm _algorithm;

    internal Type GetInnerType() {
        return _algorithm.GetType();
    }

    /// <summary>
    /// The inner cipher is only used to encrypt counter blocks one at a time, which is why it is
    /// switched to ECB here.
    /// </summary>
    public CounterModeAlgorithm(SymmetricAlgorithm algorithm) {
        _algorithm = algorithm;
        _algorithm.Mode = CipherMode.ECB;
        _algorithm.BlockSize = algorithm.BlockSize;
    }

    public override int KeySize {
        get {
            return _algorithm.KeySize;
        }
        set {
            _algorithm.KeySize = value;
        }
    }

    public override byte[] Key {
        get {
            return _algorithm.Key;
        }
        set {
            _algorithm.Key = value;
        }
    }

    public override byte[] IV {
        get {
            return _algorithm.IV;
        }
        set {
            _algorithm.IV = value;
        }
    }

    public override int BlockSize {
        get {
            return _algorithm.BlockSize;
        }
        set {
            _algorithm.BlockSize = value;
        }
    }

    /// <summary>
    /// Mode and Padding are fixed for the wrapper and their setters throw NotSupportedException, so
    /// callers such as SshCipherFactory must not set them on a counter-mode instance.
    /// </summary>
    public override CipherMode Mode {
        get {
            return default(CipherMode);
        }
        set {
            throw new NotSupportedException();
        }
    }

    public override PaddingMode Padding {
        get {
            return PaddingMode.None;
        }
        set {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Counter mode decrypts by encrypting: the inner encryptor turns counter blocks into keystream
    /// and gets no IV because ECB does not chain, while the given iv becomes the starting counter.
    /// </summary>
    public override ICryptoTransform CreateDecryptor(byte[] key, byte[] iv) {
        return new CounterModeTransform(
            _algorithm.CreateEncryptor(key, null), iv);
    }

    /// <summary>
    /// Encryption is the same operation as decryption because XOR with the same keystream undoes
    /// itself.
    /// </summary>
    public override ICryptoTransform CreateEncryptor(byte[] key, byte[] iv) {
        return CreateDecryptor(key, iv);
    }

    public override void GenerateIV() {
        _algorithm.GenerateIV();
    }

    public override void GenerateKey() {
        _algorithm.GenerateKey();
    }
}

internal class CounterModeTransform : ICryptoTransform {
    private readonly int _blockSize;
    private readonly ICryptoTransform _transform;
    /// <summary>
    /// Starting counter; this is the very array handed to the constructor, advanced in place as
    /// keystream is produced, and its length sets the block size.
    /// </summary>
    private readonly byte[] _counter;
    private readonly byte[] _buffer;

    public CounterModeTransform(ICryptoTransform transform, byte[] counter) {
        _blockSize = counter.Length;
        _counter = counter;
        _transform = transform;
        // The scratch buffer holds a whole number of blocks up to 4096 bytes; with 16-byte blocks
        // that is 256 blocks, so a 10000-byte call runs in chunks of 4096, 4096 and 1808.
        _buffer = new byte[4096 / _blockSize * _blockSize];
    }

    public bool CanReuseTransform {
        get {
            return _transform.CanReuseTransform;
        }
    }

    public bool CanTransformMultipleBlocks {
        get {
            return _transform.CanTransformMultipleBlocks;
        }
    }

    public int InputBlockSize {
        get {
            return _transform.InputBlockSize;
        }
    }

    public int OutputBlockSize {
        get {
            return _transform.OutputBlockSize;
        }
    }

    /// <summary>
    /// Returns inputCount; input and output may be the same array at the same offset, since each
    /// output byte is written only after its input byte is read.
    /// </summary>
    public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset) {
        int total = inputCount;
        while (inputCount > 0) {
            int chunk = Math.Min(_buffer.Length, inputCount);
            int position = 0;
            // Fill the buffer with consecutive counter values, one block-sized copy per block of
            // the chunk.
            for (int remaining = chunk; remaining > 0; remaining -= _blockSize) {
                Array.Copy(_counter, 0, _buffer, position, _blockSize);
                position += _blockSize;
                // Big-endian increment with carry: a byte rolling from 0xFF to 0 carries left, so
                // 00 01 FF FF becomes 00 02 00 00, and the carry stops at the first byte.
                for (int i = _blockSize - 1; ++_counter[i] == 0 && i > 0; --i) {}
            }
            // Encrypting the counter blocks in place turns the buffer into keystream for this
            // chunk.
            _transform.TransformBlock(_buffer, 0, chunk, _buffer, 0);
            for (int i = 0; i < chunk; ++i) {
                outputBuffer[outputOffset++] = (byte)(inputBuffer[inputOffset++] ^ _buffer[i]);
            }
            inputCount -= chunk;
        }
        return total;
    }

    public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount) {
        throw new NotSupportedException();
    }

    public void Dispose() {
        if (_transform != null) {
            _transform.Dispose();
        }
    }
}

// Discard the first 1536 bytes of keystream.
internal class ArcfourDropAlgorithm : ArcfourAlgorithm
{
    /// <summary>
    /// Pushes a zero-filled scratch array through the fresh transform and ignores the output, so
    /// the returned transform is already advanced past that stretch.
    /// </summary>
    public override ICryptoTransform CreateDecryptor(byte[] key, byte[] iv) {
        ICryptoTransform transform = base.CreateDecryptor(key, iv);
        byte[] discard = new byte[1536];
        transform.TransformBlock(discard, 0, discard.Length, discard, 0);
        return transform;
    }

    /// <summary>
    /// Encryption shares this path, so both directions skip the same amount and stay in step.
    /// </summary>
    public override ICryptoTransform CreateEncryptor(byte[] key, byte[] iv) {
        return CreateDecryptor(key, iv);
    }
}

internal static class SshCipherFactory {
    /// <summary>
    /// Returns null with encryptionAlgorithm None and keyBits 0 for an unknown name, and for every
    /// cipher other than AES and triple DES under FIPS-only settings; keySize and blockSize are
    /// counted in bytes and converted to bits at the end.
    /// </summary>
    internal static SymmetricAlgorithm CreateAlgorithm(
        string name, out SshEncryptionAlgorithm encryptionAlgorithm, out int keyBits) {
        int keySize, blockSize;
        SymmetricAlgorithm algorithm;

        switch (name) {
            case "3des-ctr":
            case "3des-cbc":
                // keyBits reports 168 for triple DES, while the key size applied below comes from
                // 24 bytes, that is 192 bits.
                keyBits = 168;
                encryptionAlgorithm = SshEncryptionAlgorithm.TripleDES;
                algorithm = new TripleDESCryptoServiceProvider();    // CSP
                keySize = 24;
                blockSize = 8;
                break;
            case "aes256-ctr":
            case "aes256-cbc":
                keyBits = 256;
                encryptionAlgorithm = SshEncryptionAlgorithm.AES;
                algorithm = SshCrypto.CreateAlgorithm("AES", true);
                keySize = 32;
                blockSize = 16;
                break;
            case "aes192-ctr":
            case "aes192-cbc":
                keyBits = 192;
                encryptionAlgorithm = SshEncryptionAlgorithm.AES;
                algorithm = SshCrypto.CreateAlgorithm("AES", true);
                keySize = 24;
                blockSize = 16;
                break;
            case "aes128-ctr":
            case "aes128-cbc":
                keyBits = 128;
                encryptionAlgorithm = SshEncryptionAlgorithm.AES;
                algorithm = SshCrypto.CreateAlgorithm("AES", true);
                keySize = 16;
                blockSize = 16;
                break;
            case "arcfour":
                if (SecuritySettings.FipsAlgorithmsOnly) {
                    keyBits = 0;
                    encryptionAlgorithm = SshEncryptionAlgorithm.None;
                    return null;
                }
                keyBits = 128;
                encryptionAlgorithm = SshEncryptionAlgorithm.RC4;
                algorithm = new ArcfourAlgorithm();
                keySize = 16;
                // A block size of 1 marks a stream cipher, so the block-size, mode and padding
                // settings at the end are skipped for it.
                blockSize = 1;
                break;
            case "arcfour128":
                if (SecuritySettings.FipsAlgorithmsOnly) {
                    keyBits = 0;
                    encryptionAlgorithm = SshEncryptionAlgorithm.None;
                    return null;
                }
                keyBits = 128;
                encryptionAlgorithm = SshEncryptionAlgorithm.RC4;
                algorithm = new ArcfourDropAlgorithm();
                keySize = 16;
                blockSize = 1;
                break;
            case "arcfour256":
                if (SecuritySettings.FipsAlgorithmsOnly) {
                    keyBits = 0;
                    encryptionAlgorithm = SshEncryptionAlgorithm.None;
                    return null;
                }
                keyBits = 256;
                encryptionAlgorithm = SshEncryptionAlgorithm.RC4;
                algorithm = new ArcfourDropAlgorithm();
                keySize = 32;
                blockSize = 1;
                break;
            case "blowfish-ctr":
            case "blowfish-cbc":
                if (SecuritySettings.FipsAlgorithmsOnly) {
                    keyBits = 0;
                    encryptionAlgorithm = SshEncryptionAlgorithm.None;
                    return null;
                }
                keyBits = 128;
                encryptionAlgorithm = SshEncryptionAlgorithm.Blowfish;
                algorithm = new BlowfishAlgorithm();
                keySize = 16;
                blockSize = 8;
                break;
            case "twofish-cbc":
            case "twofish256-ctr":
            case "twofish256-cbc":
                if (SecuritySettings.FipsAlgorithmsOnly) {
                    keyBits = 0;
                    encryptionAlgorithm = SshEncryptionAlgorithm.None;
                    return null;
                }
                keyBits = 256;
                encryptionAlgorithm = SshEncryptionAlgorithm.Twofish;
                algorithm = new TwofishAlgorithm();
                keySize = 32;
                blockSize = 16;
                break;
            case "twofish192-ctr":
            case "twofish192-cbc":
                if (SecuritySettings.FipsAlgorithmsOnly) {
                    keyBits = 0;
                    encryptionAlgorithm = SshEncryptionAlgorithm.None;
                    return null;
                }
                keyBits = 192;
                encryptionAlgorithm = SshEncryptionAlgorithm.Twofish;
                algorithm = new TwofishAlgorithm();
                keySize = 24;
                blockSize = 16;
                break;
            case "twofish128-ctr":
            case "twofish128-cbc":
                if (SecuritySettings.FipsAlgorithmsOnly) {
                    keyBits = 0;
                    encryptionAlgorithm = SshEncryptionAlgorithm.None;
                    return null;
                }
                keyBits = 128;
                encryptionAlgorithm = SshEncryptionAlgorithm.Twofish;
                algorithm = new TwofishAlgorithm();
                keySize = 16;
                blockSize = 16;
                break;
            default:
                keyBits = 0;
                encryptionAlgorithm = SshEncryptionAlgorithm.None;
                return null;
        }
        // Wrapping comes before the sizes are set, so KeySize and BlockSize below reach the inner
        // cipher through the wrapper's pass-through properties.
        if (name.EndsWith("-ctr")) {
            algorithm = new CounterModeAlgorithm(algorithm);
        }

        // Under FIPS-only settings the cipher, or the one inside a counter-mode wrapper, is
        // accepted only when its type name ends in CryptoServiceProvider; triple DES qualifies
        // because it is created as TripleDESCryptoServiceProvider.
        if (SecuritySettings.FipsAlgorithmsOnly) {
            Type innerType;
            CounterModeAlgorithm counterMode = algorithm as CounterModeAlgorithm;
            if (counterMode != null) {
                innerType = counterMode.GetInnerType();
            } else {
                innerType = algorithm.GetType();
            }
            // A rejection here returns null, but encryptionAlgorithm and keyBits have already been
            // set to describe the named cipher.
            if (!innerType.Name.EndsWith("CryptoServiceProvider")) {
                return null;
            }
        }

        // For "aes192-ctr" this sets KeySize 192 and BlockSize 128 on the inner cipher, whose Mode
        // stays ECB from the wrapper's constructor.
        algorithm.KeySize = keySize * 8;
        if (blockSize > 1) {
            algorithm.BlockSize = blockSize * 8;
            // CBC names get chained mode with no padding; counter-mode names skip this because the
            // wrapper's Mode and Padding setters throw.
            if (!name.EndsWith("-ctr")) {
                algorithm.Mode = CipherMode.CBC;
                algorithm.Padding = PaddingMode.None;
            }
        }
        return algorithm;
    }
}
