/*
 * Loads, converts and saves RSA and DSA private keys, all through the key field. Load reads the
 * whole stream as UTF-8 text and sends it by its first line either to LoadPutty or to
 * BouncyCastle's PemReader. Save writes PKCS#8 (plain or PBES2), the traditional PEM through
 * PemWriter, or a PuTTY file through SavePutty. The PuTTY reader and writer share the blob layout,
 * GetPuttyCipher and GetPuttyMac, so a change to one side must be matched on the other.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using ComponentPro.Net;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using PemObject = Org.BouncyCastle.Utilities.IO.Pem.PemObject;
using BigInteger = Org.BouncyCastle.Math.BigInteger;

/// <summary>
/// A private key (RSA or DSA) and its files. PKCS#8 and the traditional OpenSSH (OpenSSL) PEM are
/// handed on to BouncyCastle; the PuTTY version 2 file is read and written here.
/// </summary>
internal class PrivateKey {
    private const string PuttyHeader = "PuTTY-User-Key-File-2";
    /// <summary>
    /// Holds the private half. GetRsaParameters casts it to RsaPrivateCrtKeyParameters, and
    /// GetPuttyBlobs treats any key that is not RSA CRT as DSA.
    /// </summary>
    private AsymmetricKeyParameter key;
    private string comment;

    public PrivateKey() {
    }

    public PrivateKey(RSAParameters parameters) {
        key = DotNetUtilities.GetRsaKeyPair(parameters).Private;
    }

    public PrivateKey(DSAParameters parameters) {
        // BigInteger(1, bytes) reads the bytes as unsigned big-endian, so a set top bit does not
        // make a value negative. Y is not kept and is recomputed as G^X mod P when needed.
        key = new DsaPrivateKeyParameters(new BigInteger(1, parameters.X), new DsaParameters(
            new BigInteger(1, parameters.P), new BigInteger(1, parameters.Q), new BigInteger(1, parameters.G)));
    }

    public string Comment {
        get {
            return comment;
        }
        set {
            comment = value;
        }
    }

    /// <summary>
    /// The key's algorithm identifier, as in its PKCS#8 form; Algorithm is its object identifier.
    /// </summary>
    public PrivateKey PrivateKeyAlgorithm {
        get {
            // Returns the key itself so callers can write PrivateKeyAlgorithm.Algorithm, as on a
            // PKCS#8 structure.
            return this;
        }
    }

    public ObjectIdentifier Algorithm {
        get {
            // Builds a new PrivateKeyInfo on each read and returns its algorithm identifier.
            return new ObjectIdentifier(PrivateKeyInfoFactory.CreatePrivateKeyInfo(key).PrivateKeyAlgorithm.Algorithm.Id);
        }
    }

    /// <summary>
    /// Loads a PuTTY v2 file or a PEM file (PKCS#8, plain or encrypted, or the traditional OpenSSH
    /// one).
    /// </summary>
    public void Load(Stream input, string password) {
        // Input that is neither a PuTTY file nor PEM falls through to the check after the try.
        string text = new StreamReader(input, Encoding.UTF8).ReadToEnd();
        try {
            if (text.StartsWith(PuttyHeader + ": ", StringComparison.Ordinal)) {
                LoadPutty(text, password);
            } else if (text.Contains("-----BEGIN ")) {
                // For the traditional PEM, PemReader returns a key pair; for PKCS#8 it returns the
                // key parameter alone. The password finder is asked only for encrypted files.
                object pem = new PemReader(new StringReader(text), new PasswordFinder(password)).ReadObject();
                AsymmetricCipherKeyPair pair = pem as AsymmetricCipherKeyPair;
                key = pair != null ? pair.Private : pem as AsymmetricKeyParameter;
            }
        } catch (CryptographicException) {
            // CryptographicExceptions from LoadPutty pass through so their own message is kept;
            // other failures, such as bad base64 or a PEM error, are wrapped.
            throw;
        } catch (Exception e) {
            throw new CryptographicException("Cannot load the key; the file is damaged, of an unknown format, or the password is wrong.", e);
        }
        // Rejects a public key read from the file, for example a PEM that holds only a public key.
        if (key == null || !key.IsPrivate) {
            throw new CryptographicException("The file is of no known key format, or holds no private key.");
        }
    }

    /// <summary>
    /// Saves PKCS#8 PEM, encrypted when a password is given: PBES2 with PBKDF2 (HMAC-SHA1) and the
    /// given CBC cipher (3DES, DES or RC2 with a 128-bit key).
    /// </summary>
    public void Save(Stream output, string password, ObjectIdentifier cipher) {
        PrivateKeyInfo info = PrivateKeyInfoFactory.CreatePrivateKeyInfo(key);
        if (string.IsNullOrEmpty(password)) {
            WritePem(output, new PemObject("PRIVATE KEY", info.GetEncoded()), null);
            return;
        }
        byte[] salt = new byte[8];
        // An 8-byte IV fits the 64-bit blocks of DES, 3DES and RC2.
        byte[] iv = new byte[8];
        RandomGenerator.GetBytes(salt, 0, salt.Length);
        RandomGenerator.GetBytes(iv, 0, iv.Length);
        // The RC2 identifier takes an RC2-CBC-Parameter whose version 58 stands for a 128-bit
        // effective key; the other ciphers take the IV as a bare octet string.
        Asn1Encodable parameters = cipher.Value == "1.2.840.113549.3.2" ? (Asn1Encodable)new RC2CbcParameter(58, iv) : new DerOctetString(iv);
        // PBKDF2 runs 2048 iterations over the 8-byte salt.
        AlgorithmIdentifier algorithm = new AlgorithmIdentifier(PkcsObjectIdentifiers.IdPbeS2, new PbeS2Parameters(
            new KeyDerivationFunc(PkcsObjectIdentifiers.IdPbkdf2, new Pbkdf2Params(salt, 2048)),
            new EncryptionScheme(new DerObjectIdentifier(cipher.Value), parameters)));
        IBufferedCipher engine = (IBufferedCipher)PbeUtilities.CreateEngine(algorithm);
        // The cipher key is derived from the password according to the same AlgorithmIdentifier
        // that is written into the file, so the reader can derive it again.
        engine.Init(true, PbeUtilities.GenerateCipherParameters(algorithm, password.ToCharArray()));
        EncryptedPrivateKeyInfo encrypted = new EncryptedPrivateKeyInfo(algorithm, engine.DoFinal(info.GetEncoded()));
        WritePem(output, new PemObject("ENCRYPTED PRIVATE KEY", encrypted.GetEncoded()), null);
    }

    public void Save(Stream output, string password, SecureShellKeyFormat format) {
        switch (format) {
            case SecureShellKeyFormat.Pkcs8:
                // The PKCS#8 format is written with 3DES-CBC when a password is given.
                Save(output, password, new ObjectIdentifier("1.2.840.113549.3.7"));
                break;
            case SecureShellKeyFormat.OpenSsh:
                WritePem(output, key, password);
                break;
            case SecureShellKeyFormat.Putty:
                SavePutty(output, password);
                break;
            default:
                throw new ArgumentException("Unsupported format.", "format");
        }
    }

    /// <summary>
    /// The PKCS#8 PrivateKeyInfo, DER-encoded.
    /// </summary>
    public byte[] GetPrivateKeyInfo() {
        return PrivateKeyInfoFactory.CreatePrivateKeyInfo(key).GetDerEncoded();
    }

    public DSAParameters GetDsaParameters() {
        DsaPrivateKeyParameters dsa = (DsaPrivateKeyParameters)key;
        DsaParameters group = dsa.Parameters;
        // P and G are padded to P's byte length and Q and X to Q's, because .NET expects
        // equal-length fields. For a 1024-bit P and a 160-bit Q this gives 128 and 20 bytes.
        int size = (group.P.BitLength + 7) / 8;
        int xSize = (group.Q.BitLength + 7) / 8;
        DSAParameters parameters = new DSAParameters();
        parameters.P = BigIntegers.AsUnsignedByteArray(size, group.P);
        parameters.Q = BigIntegers.AsUnsignedByteArray(xSize, group.Q);
        parameters.G = BigIntegers.AsUnsignedByteArray(size, group.G);
        parameters.Y = BigIntegers.AsUnsignedByteArray(size, group.G.ModPow(dsa.X, group.P));
        parameters.X = BigIntegers.AsUnsignedByteArray(xSize, dsa.X);
        return parameters;
    }

    public RSAParameters GetRsaParameters() {
        // A DSA key fails the cast here.
        return DotNetUtilities.ToRSAParameters((RsaPrivateCrtKeyParameters)key);
    }

    /// <summary>
    /// Writes a PEM object; a key with a password is the traditional file encrypted with DES-EDE3-CBC.
    /// </summary>
    private static void WritePem(Stream output, object value, string password) {
        StringWriter text = new StringWriter();
        PemWriter writer = new PemWriter(text);
        if (string.IsNullOrEmpty(password)) {
            writer.WriteObject(value);
        } else {
            // The random source supplies the IV written in the PEM header.
            writer.WriteObject(value, "DES-EDE3-CBC", password.ToCharArray(), new SecureRandom());
        }
        byte[] bytes = Encoding.ASCII.GetBytes(text.ToString());
        output.Write(bytes, 0, bytes.Length);
    }

    /// <summary>
    /// The public and private blobs of a PuTTY file: ssh-rsa (e, n; d, p, q, q^-1 mod p) or ssh-dss
    /// (p, q, g, y; x).
    /// </summary>
    private string GetPuttyBlobs(out byte[] publicBlob, out byte[] privateBlob) {
        // Both blobs use the SSH wire encoding, each string and mpint preceded by a 4-byte length.
        PacketWriter pub = new PacketWriter(Encoding.ASCII);
        PacketWriter priv = new PacketWriter(Encoding.ASCII);
        string algorithm;
        RsaPrivateCrtKeyParameters rsa = key as RsaPrivateCrtKeyParameters;
        if (rsa != null) {
            algorithm = "ssh-rsa";
            SshMessage.Write(pub, algorithm);
            foreach (BigInteger value in new BigInteger[] { rsa.PublicExponent, rsa.Modulus })
                SshMessage.WriteMpint(pub, value.ToByteArrayUnsigned());
            // The order d, p, q, iqmp must match the order in which LoadPutty reads them.
            foreach (BigInteger value in new BigInteger[] { rsa.Exponent, rsa.P, rsa.Q, rsa.QInv })
                SshMessage.WriteMpint(priv, value.ToByteArrayUnsigned());
        } else {
            DsaPrivateKeyParameters dsa = (DsaPrivateKeyParameters)key;
            DsaParameters group = dsa.Parameters;
            algorithm = "ssh-dss";
            SshMessage.Write(pub, algorithm);
            foreach (BigInteger value in new BigInteger[] { group.P, group.Q, group.G, group.G.ModPow(dsa.X, group.P) })
                SshMessage.WriteMpint(pub, value.ToByteArrayUnsigned());
            SshMessage.WriteMpint(priv, dsa.X.ToByteArrayUnsigned());
        }
        publicBlob = pub.ToArray();
        privateBlob = priv.ToArray();
        return algorithm;
    }

    private void SavePutty(Stream output, string password) {
        byte[] publicBlob, privateBlob;
        string algorithm = GetPuttyBlobs(out publicBlob, out privateBlob);
        string encryption = "none";
        string text = comment ?? string.Empty;
        if (string.IsNullOrEmpty(password)) {
            password = string.Empty;
        } else {
            // The private blob is padded to the cipher's block size; the MAC covers the padding.
            encryption = "aes256-cbc";
            // Rounds the length up to 16 and fills the rest with random bytes; a 300-byte blob
            // becomes 304, and a blob already a multiple of 16 is left the same length.
            byte[] padded = new byte[(privateBlob.Length + 15) / 16 * 16];
            privateBlob.CopyTo(padded, 0);
            RandomGenerator.GetBytes(padded, privateBlob.Length, padded.Length - privateBlob.Length);
            privateBlob = padded;
        }
        // The MAC is taken over the plaintext private blob, padding included, before encryption;
        // LoadPutty checks it after decryption, so this order is needed.
        string mac = GetPuttyMac(algorithm, encryption, text, publicBlob, privateBlob, password);
        if (encryption != "none") {
            // The PuTTY format encrypts with a zero IV.
            privateBlob = GetPuttyCipher(password).EncryptCbc(privateBlob, new byte[16], PaddingMode.None);
        }
        StringBuilder file = new StringBuilder();
        file.Append(PuttyHeader + ": " + algorithm + "\n");
        file.Append("Encryption: " + encryption + "\n");
        file.Append("Comment: " + text + "\n");
        AppendPuttyLines(file, "Public-Lines", publicBlob);
        AppendPuttyLines(file, "Private-Lines", privateBlob);
        file.Append("Private-MAC: " + mac + "\n");
        byte[] bytes = Encoding.UTF8.GetBytes(file.ToString());
        output.Write(bytes, 0, bytes.Length);
    }

    private static void AppendPuttyLines(StringBuilder file, string name, byte[] blob) {
        string base64 = Convert.ToBase64String(blob);
        // The count is the number of 64-character lines; 100 base64 characters give 2 lines, of 64
        // and 36.
        file.Append(name + ": " + ((base64.Length + 63) / 64) + "\n");
        for (int i = 0; i < base64.Length; i += 64)
            file.Append(base64.Substring(i, Math.Min(64, base64.Length - i)) + "\n");
    }

    private void LoadPutty(string text, string password) {
        // Dropping carriage returns lets files with CRLF line ends parse.
        string[] lines = text.Replace("\r", string.Empty).Split('\n');
        int line = 0;
        // The fields must appear in exactly this order; ReadPuttyField throws on any other.
        string algorithm = ReadPuttyField(lines, ref line, PuttyHeader);
        string encryption = ReadPuttyField(lines, ref line, "Encryption");
        string name = ReadPuttyField(lines, ref line, "Comment");
        byte[] publicBlob = ReadPuttyLines(lines, ref line, "Public-Lines");
        byte[] privateBlob = ReadPuttyLines(lines, ref line, "Private-Lines");
        string mac = ReadPuttyField(lines, ref line, "Private-MAC");
        if (encryption == "none") {
            // For an unencrypted file the MAC key uses an empty password whatever was given,
            // matching SavePutty.
            password = string.Empty;
        } else if (encryption == "aes256-cbc") {
            password = password ?? string.Empty;
            privateBlob = GetPuttyCipher(password).DecryptCbc(privateBlob, new byte[16], PaddingMode.None);
        } else {
            throw new CryptographicException("Unsupported encryption of the PuTTY key file.");
        }
        // A wrong password decrypts to garbage, which shows up here as a MAC mismatch; the hex is
        // compared ignoring case.
        if (!string.Equals(mac, GetPuttyMac(algorithm, encryption, name, publicBlob, privateBlob, password), StringComparison.OrdinalIgnoreCase)) {
            throw new CryptographicException("The password is wrong or the PuTTY key file is damaged.");
        }
        PacketReader pub = new PacketReader(publicBlob, 0, publicBlob.Length, Encoding.ASCII);
        PacketReader priv = new PacketReader(privateBlob, 0, privateBlob.Length, Encoding.ASCII);
        // The algorithm name inside the public blob must match the one in the header line.
        if (pub.ReadString() != algorithm) {
            throw new CryptographicException("The PuTTY key file is damaged.");
        }
        switch (algorithm) {
            case "ssh-rsa":
                BigInteger e = ReadMpint(pub), n = ReadMpint(pub);
                BigInteger d = ReadMpint(priv), p = ReadMpint(priv), q = ReadMpint(priv);
                // The file holds only d, p, q and iqmp, so dP and dQ are derived. With p = 5, q =
                // 11 and d = 27, this gives dP = 27 mod 4 = 3 and dQ = 27 mod 10 = 7.
                key = new RsaPrivateCrtKeyParameters(n, e, d, p, q, d.Mod(p.Subtract(BigInteger.One)),
                    d.Mod(q.Subtract(BigInteger.One)), ReadMpint(priv));
                break;
            case "ssh-dss":
                // Reads p, q and g in order; the y that follows in the public blob is not read.
                DsaParameters group = new DsaParameters(ReadMpint(pub), ReadMpint(pub), ReadMpint(pub));
                key = new DsaPrivateKeyParameters(ReadMpint(priv), group);
                break;
            default:
                throw new CryptographicException("Unsupported algorithm.");
        }
        comment = name;
    }

    private static string ReadPuttyField(string[] lines, ref int line, string name) {
        if (line >= lines.Length || !lines[line].StartsWith(name + ": ", StringComparison.Ordinal)) {
            throw new CryptographicException("The PuTTY key file is damaged.");
        }
        // Returns the text after "name: " and moves to the next line.
        return lines[line++].Substring(name.Length + 2);
    }

    private static byte[] ReadPuttyLines(string[] lines, ref int line, string name) {
        int count = int.Parse(ReadPuttyField(lines, ref line, name), System.Globalization.CultureInfo.InvariantCulture);
        // The count is checked against the lines left before they are joined, so a bad count
        // throws the format's own error.
        if (count < 0 || line + count > lines.Length) {
            throw new CryptographicException("The PuTTY key file is damaged.");
        }
        line += count;
        // The counted lines are joined with no separator and decoded as one base64 string.
        return Convert.FromBase64String(string.Join(string.Empty, lines, line - count, count));
    }

    private static BigInteger ReadMpint(PacketReader reader) {
        return new BigInteger(1, reader.ReadMpint(true));
    }

    /// <summary>
    /// AES-256 keyed with SHA-1(0, password) | SHA-1(1, password), cut to 32 bytes.
    /// </summary>
    private static Aes GetPuttyCipher(string password) {
        // Each hash input is a 4-byte big-endian counter, 0 and then 1, followed by the password's
        // bytes. The two 20-byte hashes give 40 bytes, of which the first 32 become the key.
        byte[] secret = Encoding.UTF8.GetBytes(password);
        byte[] hashes = new byte[40];
        for (int i = 0; i < 2; i++) {
            byte[] input = new byte[4 + secret.Length];
            input[3] = (byte)i;
            secret.CopyTo(input, 4);
            SHA1.HashData(input).CopyTo(hashes, i * 20);
        }
        Aes aes = Aes.Create();
        aes.Key = Arrays.CopyOf(hashes, 32);
        return aes;
    }

    /// <summary>
    /// HMAC-SHA1 over the algorithm, encryption, comment and both blobs, each an SSH string, keyed
    /// with SHA-1 of "putty-private-key-file-mac-key" and the password.
    /// </summary>
    private static string GetPuttyMac(string algorithm, string encryption, string name, byte[] publicBlob, byte[] privateBlob, string password) {
        PacketWriter writer = new PacketWriter(Encoding.UTF8);
        SshMessage.Write(writer, algorithm);
        SshMessage.Write(writer, encryption);
        SshMessage.Write(writer, name);
        SshMessage.Write(writer, publicBlob, false);
        SshMessage.Write(writer, privateBlob, false);
        // The MAC key is SHA-1 of the fixed text followed directly by the password.
        byte[] macKey = SHA1.HashData(Encoding.UTF8.GetBytes("putty-private-key-file-mac-key" + password));
        // Gives 40 lowercase hex characters, the form written to the Private-MAC line.
        return Convert.ToHexString(HMACSHA1.HashData(macKey, writer.ToArray())).ToLowerInvariant();
    }

    private class PasswordFinder : IPasswordFinder {
        private readonly string password;

        public PasswordFinder(string password) {
            this.password = password;
        }

        public char[] GetPassword() {
            return password == null ? null : password.ToCharArray();
        }
    }
}
