using System;
using System.Security.Cryptography;
using System.Text;

namespace ComponentPro.Net
{
    /// <summary>
    /// Represents a secure shell key.
    /// </summary>
    [Serializable]
    public class SecureShellKey
    {
        internal string AlgorithmName
        {
            get { return _algorithmName; }
        }

        private PrivateKey _key;

        /// <summary>
        /// Gets or sets the comment associated with this key.
        /// </summary>
        public string Comment
        {
            get { return _key.Comment; }
            set { _key.Comment = value; }
        }

        private string _algorithmName;    // The SSH2 algorithm name of the key.
        private SecureShellFingerprint _fingerprint;
        /// <summary>
        /// Gets the fingerprint of the key.
        /// </summary>
        public SecureShellFingerprint Fingerprint
        {
            get
            {
                if (_fingerprint == null)
                {
                    // The fingerprint is computed once from the public key blob and cached.
                    // Changing Comment does not affect it.
                    byte[] blob = this.GetPublicKey();
                    _fingerprint = SecureShellFingerprint.Compute(blob);
                }
                return _fingerprint;
            }
        }

        /// <summary>
        /// Generates a new RSA key.
        /// </summary>
        /// <returns>The generated RSA key.</returns>
        public static SecureShellKey CreateRsa()
        {
            // RSA key with a fixed size of 1024 bits.
            return new SecureShellKey(SshHostKeyAlgorithm.RSA, 1024);
        }

        /// <summary>
        /// Generates a new key.
        /// </summary>
        /// <param name="algorithm">Specifies the SSH2 algorithm to use.</param>
        /// <param name="keySize">The size of the key in bits.</param>
        public SecureShellKey(SshHostKeyAlgorithm algorithm, int keySize)
        {
            switch (algorithm)
            {
                case SshHostKeyAlgorithm.RSA:
                    // The provider is disposed once its full private parameters have been
                    // exported, so the key material is held only in _key.
                    using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(keySize))
                    {
                        RSAParameters parameters = rsa.ExportParameters(true);
                        _key = new PrivateKey(parameters);
                        _algorithmName = "ssh-rsa";
                    }
                    break;
                case SshHostKeyAlgorithm.DSS:
                    using (DSACryptoServiceProvider dsa = new DSACryptoServiceProvider(keySize))
                    {
                        DSAParameters parameters = dsa.ExportParameters(true);
                        _key = new PrivateKey(parameters);
                        _algorithmName = "ssh-dss";
                    }
                    break;
                default:
                    // Other algorithms are rejected, and _key stays unset.
                    throw new CryptographicException("Unsupported algorithm.");
            }
        }

        /// <summary>
        /// Creates an empty key.
        /// </summary>
        public SecureShellKey()
        {
        }

        /// <summary>
        /// Creates a key from given parameters.
        /// </summary>
        /// <param name="parameters">The parameters of the key.</param>
        public SecureShellKey(RSAParameters parameters)
        {
            // All eight private components are required. A key made only from public parameters is
            // refused.
            if (parameters.Modulus == null || parameters.Exponent == null || parameters.D == null || parameters.P == null ||
                parameters.Q == null || parameters.DP == null || parameters.DQ == null || parameters.InverseQ == null)
            {
                throw new CryptographicException("One or more parameters is missing.");
            }
            _key = new PrivateKey(parameters);
            _algorithmName = "ssh-rsa";
        }

        /// <summary>
        /// Creates a key from given parameters.
        /// </summary>
        /// <param name="parameters">The parameters of the key.</param>
        public SecureShellKey(DSAParameters parameters)
        {
            // X is required, so only full private DSA keys are accepted. Y is not checked.
            if (parameters.P == null || parameters.Q == null || parameters.G == null || parameters.X == null)
            {
                throw new CryptographicException("One or more parameters is missing.");
            }
            _key = new PrivateKey(parameters);
            _algorithmName = "ssh-dss";
        }

        /// <summary>
        /// Loads a key from a file.
        /// </summary>
        /// <param name="path">The path to the file.</param>
        /// <param name="password">The password used to load the key, or null if no password is to be used.</param>
        public SecureShellKey(string path, string password)
        {
            if (path == null) throw new ArgumentNullException("path");
            using (System.IO.Stream stream = System.IO.File.OpenRead(path))
            {
                this.Load(stream, password);
            }
        }

        /// <summary>
        /// Loads a key from a stream.
        /// </summary>
        /// <param name="input">The stream that contains the key.</param>
        /// <param name="password">The password used to load the key, or null if no password is to be used.</param>
        public SecureShellKey(System.IO.Stream input, string password)
        {
            if (input == null) throw new ArgumentNullException("input");
            // Read until the end of the stream, however it hands out its data. Data of 32767 bytes
            // or more is refused.
            byte[] data = new byte[32767];
            int read = 0, count;
            while (read < data.Length && (count = input.Read(data, read, data.Length - read)) > 0) read += count;
            if (read >= 32767) throw new CryptographicException("File is too long.");
            input = new System.IO.MemoryStream(data, 0, read, false, false);
            this.Load(input, password);
        }

        /// <summary>
        /// Loads a key from an array.
        /// </summary>
        /// <param name="data">The array that contains the key.</param>
        /// <param name="password">The password used to load the key, or null if no password is to be used.</param>
        public SecureShellKey(byte[] data, string password)
        {
            if (data == null) throw new ArgumentNullException("data");
            this.Load(new System.IO.MemoryStream(data, 0, data.Length, false, false), password);
        }

        /// <summary>
        /// The stream is always closed, even when loading fails. _algorithmName can already be set
        /// when the algorithm check later throws. _key is set only after the algorithm is
        /// recognized.
        /// </summary>
        private void Load(System.IO.Stream stream, string password)
        {
            try
            {
                PrivateKey key = new PrivateKey();
                key.Load(stream, password);
                // The algorithm is chosen from the key's OID. Only the RSA and DSA identifiers are
                // accepted.
                switch (key.PrivateKeyAlgorithm.Algorithm.Value)
                {
                    case "1.2.840.113549.1.1.1":
                        _algorithmName = "ssh-rsa";
                        break;
                    case "1.2.840.10040.4.1":
                        _algorithmName = "ssh-dss";
                        break;
                    default:
                        throw new CryptographicException("Unsupported algorithm.");
                }
                _key = key;
            }
            finally
            {
                stream.Close();
            }
        }

        /// <summary>
        /// Saves the key to a stream in a PEM format.
        /// </summary>
        /// <param name="output">The stream to write the key to.</param>
        /// <param name="password">The password to use to protect the key, or null if the key is to be saved without a password.</param>
        /// <param name="encryptionAlgorithm">The algorithm used to protect the key.
        /// This could be System.Type, string with types 'DES', '3DES' or 'RC2', or an OID of an algorithm, such as '1.2.840.113549.3.2'.
        /// If the value is null, System.Security.Cryptography.TripleDES is used.</param>
        public void Save(System.IO.Stream output, string password, object encryptionAlgorithm)
        {
            if (output == null) throw new ArgumentNullException("output");
            SecureShellKeyFormat format;
            string algorithm = ParseEncryptionAlgorithm(encryptionAlgorithm, out format);
            // Any means a PEM key encrypted with the named cipher. PuTTY and OpenSSH select those
            // file formats directly.
            if (format == SecureShellKeyFormat.Pkcs8)
            {
                this._key.Save(output, password, new ObjectIdentifier(algorithm));
            }
            else
            {
                this._key.Save(output, password, format);
            }
        }

        /// <summary>
        /// Saves the key to a file in a PEM format.
        /// </summary>
        /// <param name="path">The path to the file to write the key.</param>
        /// <param name="password">The password to use to protect the key, or null if the key is to be saved without a password.</param>
        /// <param name="encryptionAlgorithm">The algorithm used to protect the key.
        /// This could be System.Type, string with types 'DES', '3DES' or 'RC2', or an OID of an algorithm, such as '1.2.840.113549.3.2'.
        /// If the value is null, System.Security.Cryptography.TripleDES is used.</param>
        public void Save(string path, string password, object encryptionAlgorithm)
        {
            if (path == null) throw new ArgumentNullException("path");
            SecureShellKeyFormat format;
            string algorithm = ParseEncryptionAlgorithm(encryptionAlgorithm, out format);
            // File.Create overwrites an existing file. The encryption argument is parsed before
            // this point, so a bad value leaves the file untouched.
            using (System.IO.Stream file = System.IO.File.Create(path))
            {
                if (format == SecureShellKeyFormat.Pkcs8)
                {
                    this._key.Save(file, password, new ObjectIdentifier(algorithm));
                }
                else
                {
                    this._key.Save(file, password, format);
                }
            }
        }

        /// <summary>
        /// Saves the key to a stream in a specified format.
        /// </summary>
        /// <param name="output">The stream in which to save the key.</param>
        /// <param name="password">The password to use to protect the key, or null if the key is to be saved without a password.</param>
        /// <param name="format">The format in which to save the key.</param>
        public void Save(System.IO.Stream output, string password, SecureShellKeyFormat format)
        {
            if (output == null) throw new ArgumentNullException("output");
            this._key.Save(output, password, format);
        }

        /// <summary>
        /// Saves the key to a file in a specified format.
        /// </summary>
        /// <param name="path">The path to the file in which to save the key.</param>
        /// <param name="password">The password to use to protect the key, or null if the key is to be saved without a password.</param>
        /// <param name="format">The format in which to save the key.</param>
        public void Save(string path, string password, SecureShellKeyFormat format)
        {
            if (path == null) throw new ArgumentNullException("path");
            using (System.IO.Stream file = System.IO.File.Create(path))
            {
                this.Save(file, password, format);
            }
        }

        /// <summary>
        /// Saves the public key to a file. The public key is saved in the SSH2 public key format.
        /// </summary>
        /// <param name="path">The path to the file in which to save the public key.</param>
        public void SavePublicKey(string path)
        {
            if (path == null) throw new ArgumentNullException("path");
            using (System.IO.Stream file = System.IO.File.Create(path))
            {
                this.SavePublicKey(file);
            }
        }

        /// <summary>
        /// Saves the public key to a stream. The public key is saved in the SSH2 public key format.
        /// </summary>
        /// <param name="output">The stream in which to save the public key.</param>
        public void SavePublicKey(System.IO.Stream output)
        {
            if (output == null) throw new ArgumentNullException("output");
            string comment;
            // A null or empty comment is replaced with a default text.
            if (string.IsNullOrEmpty(this._key.Comment))
            {
                comment = "Saved by ComponentPro SSH";
            }
            else
            {
                comment = this._key.Comment;
            }
            byte[] key = GetPublicKey();
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            builder.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "---- {0} SSH2 PUBLIC KEY ----\r\n", "BEGIN");
            builder.Append("Comment: \"" + comment + "\"\r\n");
            // 48 bytes encode to exactly 64 Base64 characters, so each full line has 64
            // characters. A 100-byte key gives lines of 48, 48 and 4 bytes.
            for (int i = 0; i < key.Length; i += 48)
            {
                string part = System.Convert.ToBase64String(key, i, System.Math.Min(48, key.Length - i));
                builder.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "{0}\r\n", part);
            }
            builder.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "---- {0} SSH2 PUBLIC KEY ----\r\n", "END");
            key = System.Text.Encoding.ASCII.GetBytes(builder.ToString());
            output.Write(key, 0, key.Length);
        }

        /// <summary>
        /// A null value means Triple DES. Type arguments are mapped by base class (the base class
        /// itself included), and names are matched without regard to case.
        /// </summary>
        private static string ParseEncryptionAlgorithm(object encryptionAlgorithm, out SecureShellKeyFormat format)
        {
            if (encryptionAlgorithm == null) encryptionAlgorithm = "3DES";
            if (encryptionAlgorithm is System.Type)
            {
                System.Type type = (System.Type)encryptionAlgorithm;
                if (typeof(DES).IsAssignableFrom(type))
                {
                    encryptionAlgorithm = "DES";
                }
                else if (typeof(TripleDES).IsAssignableFrom(type))
                {
                    encryptionAlgorithm = "3DES";
                }
                else if (typeof(RC2).IsAssignableFrom(type))
                {
                    encryptionAlgorithm = "RC2";
                }
            }
            string value = encryptionAlgorithm as string;
            if (value != null) value = value.ToLower(System.Globalization.CultureInfo.InvariantCulture);
            switch (value)
            {
                case "putty":
                    format = SecureShellKeyFormat.Putty;
                    return null;
                case "openssh":
                case "ssleay":
                    format = SecureShellKeyFormat.OpenSsh;
                    return null;
                case "3des":
                case "tripledes":
                case "1.2.840.113549.3.7":
                    format = SecureShellKeyFormat.Pkcs8;
                    return "1.2.840.113549.3.7";
                case "des":
                case "1.3.14.3.2.7":
                    format = SecureShellKeyFormat.Pkcs8;
                    return "1.3.14.3.2.7";
                case "rc2":
                case "1.2.840.113549.3.2":
                    format = SecureShellKeyFormat.Pkcs8;
                    return "1.2.840.113549.3.2";
                default:
                    throw new ArgumentException("Unsupported algorithm.", "encryptionAlgorithm");
            }
        }

        /// <summary>
        /// Gets the algorithm used with this key.
        /// </summary>
        public SshHostKeyAlgorithm KeyAlgorithm
        {
            // An empty key, with no algorithm name, reports None.
            get
            {
                switch (this._algorithmName)
                {
                    case "ssh-rsa": return SshHostKeyAlgorithm.RSA;
                    case "ssh-dss": return SshHostKeyAlgorithm.DSS;
                    default: return SshHostKeyAlgorithm.None;
                }
            }
        }

        /// <summary>
        /// Gets the private key blob.
        /// </summary>
        /// <returns>The private key blob.</returns>
        public byte[] GetPrivateKey()
        {
            return _key.GetPrivateKeyInfo();
        }

        /// <summary>
        /// Gets the DSA parameters of this key.
        /// </summary>
        /// <returns>The DSA parameters.</returns>
        public DSAParameters GetDSAParameters()
        {
            return _key.GetDsaParameters();
        }

        /// <summary>
        /// Gets the RSA parameters of this key.
        /// </summary>
        /// <returns>The RSA parameters.</returns>
        public RSAParameters GetRSAParameters()
        {
            return _key.GetRsaParameters();
        }

        /// <summary>
        /// Returns an SSH signature blob: the algorithm name string, followed by the raw signature
        /// string.
        /// </summary>
        internal byte[] SignHash(byte[] hash)
        {
            byte[] signature = new byte[0];
            switch (_algorithmName)
            {
                case "ssh-rsa":
                    RSAParameters r = this.GetRSAParameters();
                    if (!ComponentPro.Security.SecuritySettings.FipsAlgorithmsOnly)
                    {
                        RsaSigner rsa = new RsaSigner();
                        rsa.ImportParameters(r);
                        // This retries up to 16 times until the signature length in bits equals
                        // the key size. If every attempt is short, the last signature is used.
                        for (int i = 0; i < 0x10; i++)
                        {
                            signature = rsa.SignHash(hash, "SHA1");
                            if (signature.Length * 8 == rsa.KeySize) break;
                        }
                    }
                    else
                    {
                        RSACryptoServiceProvider rs = new RSACryptoServiceProvider();
                        rs.ImportParameters(r);
                        for (int i = 0; i < 0x10; i++)
                        {
                            signature = rs.SignHash(hash, "SHA1");
                            if (signature.Length * 8 == rs.KeySize) break;
                        }
                        rs.Dispose();
                    }
                    break;
                case "ssh-dss":
                    DSAParameters dssparams = this.GetDSAParameters();
                    if (!ComponentPro.Security.SecuritySettings.FipsAlgorithmsOnly)
                    {
                        DsaSigner dss = new DsaSigner();
                        dss.ImportParameters(dssparams);
                        signature = dss.SignHash(hash);
                    }
                    else
                    {
                        DSACryptoServiceProvider dss = new DSACryptoServiceProvider();
                        dss.ImportParameters(dssparams);
                        // A null hash name is passed here, so the provider's default is used.
                        signature = dss.SignHash(hash, null);
                        dss.Dispose();
                    }
                    break;
            }
            PacketWriter writer = new PacketWriter(Encoding.ASCII);
            SshMessage.Write(writer, _algorithmName);
            SshMessage.Write(writer, signature, false);
            return writer.ToArray();
        }

        /// <summary>
        /// Gets the public key blob.
        /// </summary>
        /// <returns>The public key blob.</returns>
        public byte[] GetPublicKey()
        {
            // Public key blob in SSH wire order. For RSA the order is e then n, and for DSA it is
            // p, q, g, y. Fingerprints and saved public keys depend on this order.
            PacketWriter writer = new PacketWriter(Encoding.ASCII);
            SshMessage.Write(writer, _algorithmName);
            switch (_algorithmName)
            {
                case "ssh-rsa":
                    RSAParameters rsaParams = this.GetRSAParameters();
                    SshMessage.WriteMpint(writer, rsaParams.Exponent);
                    SshMessage.WriteMpint(writer, rsaParams.Modulus);
                    break;
                case "ssh-dss":
                    DSAParameters dsaParams = this.GetDSAParameters();
                    SshMessage.WriteMpint(writer, dsaParams.P);
                    SshMessage.WriteMpint(writer, dsaParams.Q);
                    SshMessage.WriteMpint(writer, dsaParams.G);
                    SshMessage.WriteMpint(writer, dsaParams.Y);
                    break;
            }
            return writer.ToArray();
        }
    }
}
