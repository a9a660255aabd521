using System;
using System.Numerics;
using System.Security.Cryptography;

/// <summary>
/// Diffie-Hellman arithmetic and the creation of algorithms by name. Numbers are passed as mpint
/// bytes (big-endian two's complement without the length), as they are hashed and sent.
/// </summary>
internal static class SshCrypto {
    private static BigInteger ToInteger(byte[] mpint) {
        return new BigInteger(mpint, false, true);
    }

    private static byte[] ToMpint(BigInteger value) {
        return value.ToByteArray(false, true);
    }

    /// <summary>
    /// Chooses a random private exponent x and computes the public value e = g^x mod p.
    /// </summary>
    public static void CreateDhKeyPair(byte[] generator, byte[] prime, out byte[] privateExponent, out byte[] publicValue) {
        BigInteger p = ToInteger(prime);
        int length = Math.Min(64, prime.Length - 1);
        byte[] random = new byte[length];
        BigInteger x;
        do {
            RandomGenerator.GetBytes(random, 0, length);
            random[0] &= 0x7F;
            x = ToInteger(random);
        } while (x < 2);
        privateExponent = ToMpint(x);
        publicValue = ToMpint(BigInteger.ModPow(ToInteger(generator), x, p));
    }

    /// <summary>
    /// The shared secret K = f^x mod p.
    /// </summary>
    public static byte[] ComputeDhSharedSecret(byte[] prime, byte[] privateExponent, byte[] serverPublicValue) {
        return ToMpint(BigInteger.ModPow(ToInteger(serverPublicValue), ToInteger(privateExponent), ToInteger(prime)));
    }

    /// <summary>
    /// Creates the framework's algorithm of that name ("AES", "SHA1", "MD5"), or null.
    /// </summary>
    public static object CreateAlgorithm(string name) {
        return CryptoConfig.CreateFromName(name);
    }

    /// <summary>
    /// Creates a symmetric algorithm by name; with fallback, AES falls back to the managed
    /// Rijndael where the framework has no AES provider.
    /// </summary>
    public static SymmetricAlgorithm CreateAlgorithm(string name, bool fallback) {
        SymmetricAlgorithm algorithm = CreateAlgorithm(name) as SymmetricAlgorithm;
        if (algorithm == null && fallback && name == "AES")
            algorithm = new RijndaelManaged();
        return algorithm;
    }
}

/// <summary>
/// HMAC (RFC 2104) over a hash algorithm given by its type, with a 64-byte block.
/// </summary>
internal class HmacAlgorithm : KeyedHashAlgorithm {
    private const int BlockSize = 64;
    private readonly Type hashType;
    private HashAlgorithm inner;
    private bool started;

    public HmacAlgorithm(Type hashType) {
        this.hashType = hashType;
        inner = (HashAlgorithm)Activator.CreateInstance(hashType);
        HashSizeValue = inner.HashSize;
        KeyValue = new byte[0];
    }

    public override byte[] Key {
        get {
            return (byte[])KeyValue.Clone();
        }
        set {
            KeyValue = value.Length > BlockSize ? ((HashAlgorithm)Activator.CreateInstance(hashType)).ComputeHash(value) : (byte[])value.Clone();
            Initialize();
        }
    }

    private byte[] Pad(byte value) {
        byte[] pad = new byte[BlockSize];
        for (int i = 0; i < BlockSize; i++)
            pad[i] = (byte)((i < KeyValue.Length ? KeyValue[i] : 0) ^ value);
        return pad;
    }

    public override void Initialize() {
        inner.Initialize();
        started = false;
    }

    protected override void HashCore(byte[] array, int ibStart, int cbSize) {
        if (!started) {
            byte[] innerPad = Pad(0x36);
            inner.TransformBlock(innerPad, 0, BlockSize, innerPad, 0);
            started = true;
        }
        inner.TransformBlock(array, ibStart, cbSize, array, ibStart);
    }

    protected override byte[] HashFinal() {
        HashCore(new byte[0], 0, 0);
        inner.TransformFinalBlock(new byte[0], 0, 0);
        byte[] innerHash = inner.Hash;
        HashAlgorithm outer = (HashAlgorithm)Activator.CreateInstance(hashType);
        byte[] outerPad = Pad(0x5C);
        outer.TransformBlock(outerPad, 0, BlockSize, outerPad, 0);
        outer.TransformFinalBlock(innerHash, 0, innerHash.Length);
        started = false;
        return outer.Hash;
    }
}

/// <summary>
/// RSA signatures with PKCS#1 v1.5 padding.
/// </summary>
internal class RsaSigner {
    private readonly RSA rsa = RSA.Create();

    public void ImportParameters(RSAParameters parameters) {
        rsa.ImportParameters(parameters);
    }

    public int KeySize {
        get {
            return rsa.KeySize;
        }
    }

    /// <summary>
    /// Signs a hash that was already computed with the named algorithm.
    /// </summary>
    public byte[] SignHash(byte[] hash, string hashName) {
        return rsa.SignHash(hash, new HashAlgorithmName(hashName), RSASignaturePadding.Pkcs1);
    }

    /// <summary>
    /// Hashes data with the given SHA-1 instance and checks the signature against that hash.
    /// </summary>
    public bool VerifyData(byte[] data, HashAlgorithm hash, byte[] signature) {
        return rsa.VerifyHash(hash.ComputeHash(data), signature, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);
    }
}

/// <summary>
/// DSA signatures as the 40-byte r || s that ssh-dss uses.
/// </summary>
internal class DsaSigner {
    private readonly DSA dsa = DSA.Create();

    public void ImportParameters(DSAParameters parameters) {
        dsa.ImportParameters(parameters);
    }

    public byte[] SignHash(byte[] hash) {
        return dsa.CreateSignature(hash);
    }

    public bool VerifyData(byte[] data, HashAlgorithm hash, byte[] signature) {
        return dsa.VerifySignature(hash.ComputeHash(data), signature);
    }
}
