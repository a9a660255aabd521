/*
 * Runs the client side of a Diffie-Hellman SSH key exchange over a fixed prime group with
 * generator 2. The constructor picks the prime once. Exchange sends the client's public value,
 * then waits for the server's reply on the transport queue. It derives the shared secret from the
 * server's public value, hashes the eight exchange inputs with SHA-1, and passes the hash,
 * signature and parsed reply to VerifySignature. The shared secret, exchange hash and host key
 * come back through out parameters.
 */
using System.Globalization;
using System.Numerics;
using System.Security.Cryptography;
using ComponentPro.Net;
using ComponentPro.Net.SecureShell;

/// <summary>
/// diffie-hellman-group1-sha1 (the 1024-bit group 2 of RFC 2409) and diffie-hellman-group14-sha1
/// (the 2048-bit group 14 of RFC 3526), both with generator 2 (RFC 4253 section 8).
/// </summary>
internal class SshDiffieHellmanKeyExchange : SshKeyExchange
{
    private const string Group2Prime = "00FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E088A67CC74020BBEA63B139B22514A08798E3404DDEF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7EDEE386BFB5A899FA5AE9F24117C4B1FE649286651ECE65381FFFFFFFFFFFFFFFF";

    private const string Group14Prime = "00FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E088A67CC74020BBEA63B139B22514A08798E3404DDEF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7EDEE386BFB5A899FA5AE9F24117C4B1FE649286651ECE45B3DC2007CB8A163BF0598DA48361C55D39A69163FA8FD24CF5F83655D23DCA3AD961C62F356208552BB9ED529077096966D670C354E4ABC9804F1746C08CA18217C32905E462E36CE3BE39E772C180E86039B2783A2EC07A28FB5C55DF06F4C52C9DE2BCBF6955817183995497CEA956AE515D2261898FA051015728E5A8AACAA68FFFFFFFFFFFFFFFF";

    private readonly byte[] _prime;
    private readonly SshHostKeyAlgorithm _hostKeyAlgorithm;

    public SshDiffieHellmanKeyExchange(int group, SshHostKeyAlgorithm hostKeyAlgorithm)
    {
        // Any group other than 2 selects the 2048-bit prime, not only 14. The leading "00" keeps
        // BigInteger.Parse with HexNumber from reading the top F digit as a sign.
        // ToByteArray(false, true) gives big-endian two's complement, so the positive prime keeps
        // one leading zero byte.
        _prime = BigInteger.Parse(group == 2 ? Group2Prime : Group14Prime, NumberStyles.HexNumber).ToByteArray(false, true);
        _hostKeyAlgorithm = hostKeyAlgorithm;
    }

    /// <summary>
    /// Sends e, reads the server's host key, f and signature, and checks the signature over
    /// H = SHA1(V_C || V_S || I_C || I_S || K_S || e || f || K).
    /// </summary>
    public override void Exchange(SshSession session, byte[] clientVersion, byte[] serverVersion, byte[] clientKexInit, byte[] serverKexInit, out byte[] sharedSecret, out byte[] exchangeHash, out byte[] hostKey)
    {
        session.WriteTrace(System.Diagnostics.TraceEventType.Verbose, "Negotiating key.");
        // The generator is the single byte 2. This same kexdhinit instance later supplies e and
        // computes the shared secret, so it must be the one kept until ComputeSharedSecret runs.
        KexDhInitMessage kexdhinit = new KexDhInitMessage(new byte[] { 2 }, _prime);
        session.SendMessage(kexdhinit, true);
        byte[] clientPublic = kexdhinit.GetPublicValue();
        byte[] data = session.WaitForPacket(ComponentPro.Net.PacketQueue.Transport);
        KexDhReplyMessage kexdhreply = new KexDhReplyMessage(data, 0, data.Length, System.Text.Encoding.ASCII);
        byte[] signature = kexdhreply.GetSignature();
        hostKey = kexdhreply.GetHostKey();
        byte[] serverPublic = kexdhreply.GetServerPublicValue();
        sharedSecret = kexdhinit.ComputeSharedSecret(serverPublic);

        session.WriteTrace(System.Diagnostics.TraceEventType.Verbose, "Validating signature.");
        // The inputs go in the order fixed for H. Reordering or skipping one gives a hash that the
        // server's signature will not match.
        HashAlgorithm hashAlgorithm = SHA1.Create();
        HashString(hashAlgorithm, clientVersion);
        HashString(hashAlgorithm, serverVersion);
        HashString(hashAlgorithm, clientKexInit);
        HashString(hashAlgorithm, serverKexInit);
        HashString(hashAlgorithm, hostKey);
        HashString(hashAlgorithm, clientPublic);
        HashString(hashAlgorithm, serverPublic);
        HashString(hashAlgorithm, sharedSecret);
        // An empty final block completes the hash so Hash can be read; Clear then releases the
        // algorithm.
        hashAlgorithm.TransformFinalBlock(new byte[0], 0, 0);
        exchangeHash = hashAlgorithm.Hash;
        hashAlgorithm.Clear();

        VerifySignature(_hostKeyAlgorithm, exchangeHash, signature, kexdhreply);
    }
}
