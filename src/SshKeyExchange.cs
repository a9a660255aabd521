/*
 * Runs the Diffie-Hellman group-exchange key exchange of an SSH session and checks the server's
 * signature over its result. SshKeyExchange declares the Exchange contract and two helpers.
 * SshGroupExchangeKeyExchange trades four packets with the server through the session, then hashes
 * both versions, both KEXINIT payloads, the host key, the requested size, the group, both public
 * values and the shared secret with SHA-1. The signature is checked against that exchange hash,
 * and a failed check throws.
 */
using System.Security.Cryptography;
using ComponentPro.Net;
using ComponentPro.Net.SecureShell;

internal abstract class SshKeyExchange
{
    public abstract void Exchange(SshSession session, byte[] clientVersion, byte[] serverVersion, byte[] clientKexInit, byte[] serverKexInit, out byte[] sharedSecret, out byte[] exchangeHash, out byte[] hostKey);

    /// <summary>
    /// Feeds data into the running hash as an SSH string: a four-byte big-endian length, then the
    /// bytes. For example, a 5-byte array adds 00 00 00 05 and then its five bytes. The hash is not
    /// finalized here, so callers must call TransformFinalBlock after the last field.
    /// </summary>
    protected static void HashString(HashAlgorithm hash, byte[] data)
    {
        byte[] lengthBytes = System.BitConverter.GetBytes(data.Length);
        // BitConverter uses the machine byte order, so on little-endian hardware the length is
        // reversed into network order.
        if (System.BitConverter.IsLittleEndian)
        {
            System.Array.Reverse(lengthBytes, 0, lengthBytes.Length);
        }
        hash.TransformBlock(lengthBytes, 0, lengthBytes.Length, lengthBytes, 0);
        hash.TransformBlock(data, 0, data.Length, data, 0);
    }

    /// <summary>
    /// Picks the library's own signers, or the platform providers when FIPS-only mode is set. The
    /// key parameters come from the reply message. Any algorithm other than DSS or RSA counts as
    /// unverified, and every unverified result ends in an SshException reporting a key exchange
    /// failure.
    /// </summary>
    protected static void VerifySignature(SshHostKeyAlgorithm algorithm, byte[] data, byte[] signature, KexDhReplyMessage hostKey)
    {
        SHA1 hashAlgorithm = null;
        bool verified;

        switch (algorithm)
        {
            case SshHostKeyAlgorithm.DSS:
                DSAParameters dssparams = hostKey.GetDsaParameters();
                if (!ComponentPro.Security.SecuritySettings.FipsAlgorithmsOnly)
                {
                    DsaSigner dsa = new DsaSigner();
                    dsa.ImportParameters(dssparams);
                    hashAlgorithm = SHA1.Create();
                    verified = dsa.VerifyData(data, hashAlgorithm, signature);
                }
                else
                {
                    DSACryptoServiceProvider dsa = new DSACryptoServiceProvider();
                    dsa.ImportParameters(dssparams);
                    verified = dsa.VerifyData(data, signature);
                }
                break;
            case SshHostKeyAlgorithm.RSA:
                RSAParameters rsaparams = hostKey.GetRsaParameters();
                if (!ComponentPro.Security.SecuritySettings.FipsAlgorithmsOnly)
                {
                    RsaSigner rsa = new RsaSigner();
                    rsa.ImportParameters(rsaparams);
                    hashAlgorithm = SHA1.Create();
                    verified = rsa.VerifyData(data, hashAlgorithm, signature);
                }
                else
                {
                    RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
                    rsa.ImportParameters(rsaparams);
                    hashAlgorithm = SHA1.Create();
                    verified = rsa.VerifyData(data, hashAlgorithm, signature);
                }
                break;
            default:
                verified = false;
                break;
        }
        // Only the branches that created a SHA-1 instance set hashAlgorithm, so the FIPS DSS path
        // skips the Clear.
        if (hashAlgorithm != null)
        {
            hashAlgorithm.Clear();
        }
        if (!verified)
        {
            throw new SshException(ComponentPro.Net.DisconnectReason.KeyExchangeFailed, "Server signature is not valid.");
        }
    }
}

internal class SshGroupExchangeKeyExchange : SshKeyExchange
{
    private readonly SshHostKeyAlgorithm _hostKeyAlgorithm;

    public SshGroupExchangeKeyExchange(SshHostKeyAlgorithm hostKeyAlgorithm)
    {
        _hostKeyAlgorithm = hostKeyAlgorithm;
    }

    public override void Exchange(SshSession session, byte[] clientVersion, byte[] serverVersion, byte[] clientKexInit, byte[] serverKexInit, out byte[] sharedSecret, out byte[] exchangeHash, out byte[] hostKey)
    {
        // The same 1024 is sent in the request and later hashed as four big-endian bytes. Both
        // uses must stay equal or the hash will not match the server's.
        int preferredBits = 1024;
        byte[] preferredMinMaxBytes = System.BitConverter.GetBytes(preferredBits);
        if (System.BitConverter.IsLittleEndian)
        {
            System.Array.Reverse(preferredMinMaxBytes, 0, preferredMinMaxBytes.Length);
        }

        session.WriteTrace(System.Diagnostics.TraceEventType.Verbose, "Group exchange.");
        KexDhGexRequestOldMessage gexinit = new KexDhGexRequestOldMessage(preferredBits);
        session.SendMessage(gexinit, true);
        byte[] data = session.WaitForPacket(ComponentPro.Net.PacketQueue.Transport);
        KexDhGexGroupMessage msg = new KexDhGexGroupMessage(data, 0, data.Length, System.Text.Encoding.ASCII);
        byte[] generator = msg.GetGenerator();
        byte[] prime = msg.GetPrime();

        session.WriteTrace(System.Diagnostics.TraceEventType.Verbose, "Negotiating key.");
        KexDhGexInitMessage gexinitreply = new KexDhGexInitMessage(generator, prime);
        session.SendMessage(gexinitreply, true);
        // Read from the init message just sent, so it is the exact value the server received and
        // must enter the hash unchanged.
        byte[] clientPublic = gexinitreply.GetPublicValue();
        data = session.WaitForPacket(ComponentPro.Net.PacketQueue.Transport);
        KexDhGexReplyMessage kexdhreply = new KexDhGexReplyMessage(data, 0, data.Length, System.Text.Encoding.ASCII);
        byte[] signature = kexdhreply.GetSignature();
        hostKey = kexdhreply.GetHostKey();
        byte[] serverPublic = kexdhreply.GetServerPublicValue();
        sharedSecret = gexinitreply.ComputeSharedSecret(serverPublic);

        session.WriteTrace(System.Diagnostics.TraceEventType.Verbose, "Validating signature.");
        HashAlgorithm hashAlgorithm = SHA1.Create();
        HashString(hashAlgorithm, clientVersion);
        HashString(hashAlgorithm, serverVersion);
        HashString(hashAlgorithm, clientKexInit);
        HashString(hashAlgorithm, serverKexInit);
        HashString(hashAlgorithm, hostKey);
        // The requested size goes in as a bare four-byte integer, not through HashString, so no
        // length prefix comes before it.
        hashAlgorithm.TransformBlock(preferredMinMaxBytes, 0, preferredMinMaxBytes.Length, preferredMinMaxBytes, 0);
        HashString(hashAlgorithm, prime);
        HashString(hashAlgorithm, generator);
        HashString(hashAlgorithm, clientPublic);
        HashString(hashAlgorithm, serverPublic);
        HashString(hashAlgorithm, sharedSecret);
        hashAlgorithm.TransformFinalBlock(new byte[0], 0, 0);
        exchangeHash = hashAlgorithm.Hash;
        hashAlgorithm.Clear();

        // Runs last, after hostKey and sharedSecret are assigned. On a bad signature the
        // SshException propagates and the caller gets no result.
        VerifySignature(_hostKeyAlgorithm, exchangeHash, signature, kexdhreply);
    }
}
