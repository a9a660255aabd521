/*
 * Derives SSH session keys by hashing a fixed prefix, a one-letter tag and the session id, then
 * extending the output by re-hashing until enough bytes exist. The constructor builds that prefix
 * once: a 4-byte big-endian length, the shared secret bytes, then the exchange hash. DeriveKey
 * reuses it in every round.
 */
using System;
using System.Security.Cryptography;
using System.Text;

internal class SshKeyDerivation {
    private readonly HashAlgorithm _hashAlgorithm;
    private readonly byte[] _prefix;
    private readonly byte[] _sessionId;

    public SshKeyDerivation(HashAlgorithm hashAlgorithm, byte[] sharedSecret, byte[] exchangeHash, byte[] sessionId) {
        _hashAlgorithm
            = hashAlgorithm;

        _prefix
            = new byte[4 + sharedSecret.Length + exchangeHash.Length];

        // BitConverter yields host byte order, so it is reversed on little-endian machines; a
        // 257-byte secret is written as 00 00 01 01.
        byte[] lengthBytes = BitConverter.GetBytes(sharedSecret.Length);
        if (BitConverter.IsLittleEndian) {
            Array.Reverse(lengthBytes, 0, lengthBytes.Length);
        }
        lengthBytes.CopyTo(_prefix, 0);

        sharedSecret.CopyTo(_prefix, 4);
        exchangeHash.CopyTo(_prefix, 4 + sharedSecret.Length);

        _sessionId
            = sessionId;
    }

    public byte[] DeriveKey(char letter, int length) {
        byte[] block = new byte[1 + _sessionId.Length];
        block[0] = (byte)letter;
        _sessionId.CopyTo(block, 1);
        int hashLength = _hashAlgorithm.HashSize / 8;
        // Rounds up to whole hashes: with a 20-byte hash and length 32 this gives 40 bytes over
        // two rounds, later cut to 32; length 0 still runs one round and returns an empty array.
        int totalLength = ((length - 1) / hashLength + 1) * hashLength;
        byte[] result = new byte[totalLength];
        for (int i = 0; i < totalLength; i += hashLength) {
            // Initialize resets the hash so each round starts from a clean state.
            _hashAlgorithm.Initialize();

            _hashAlgorithm.TransformBlock(_prefix, 0, _prefix.Length, _prefix, 0);
            _hashAlgorithm.TransformBlock(block, 0, block.Length, block, 0);
            _hashAlgorithm.TransformFinalBlock(new byte[0], 0, 0);

            // From the second round on, the hashed block is all the key output so far rather than
            // letter plus session id.
            _hashAlgorithm.Hash.CopyTo(result, i);
            block = new byte[i + hashLength];
            Array.Copy(result, block, block.Length);
        }
        // When length is an exact multiple of the hash size the buffer is returned without
        // copying.
        if (length == result.Length) {
            return result;
        }
        byte[] key = new byte[length];
        Array.Copy(result, 0, key, 0, length);
        return key;
    }
}
