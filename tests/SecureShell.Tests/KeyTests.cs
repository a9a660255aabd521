using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using ComponentPro.Net;
using ComponentPro.Net.SecureShell;
using ComponentPro.Security.Certificates;
using Xunit;

namespace SecureShell.Tests
{
    public class KeyTests : IDisposable
    {
        private const string Passphrase = "Key-Pass-1";
        private static readonly SecureShellKey Rsa = SecureShellKey.CreateRsa();
        private static readonly SecureShellKey Dsa = new SecureShellKey(SshHostKeyAlgorithm.DSS, 1024);
        private readonly string folder = Directory.CreateTempSubdirectory("keys").FullName;

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Hands out its data 100 bytes a call, as a network stream may.
        /// </summary>
        private class ChunkedStream : MemoryStream
        {
            public ChunkedStream(byte[] data) : base(data) { }

            public override int Read(byte[] buffer, int offset, int count)
            {
                return base.Read(buffer, offset, Math.Min(count, 100));
            }
        }

        [Fact]
        public void GeneratedKeysHaveTheirParametersBlobAndFingerprint()
        {
            Assert.Equal(SshHostKeyAlgorithm.RSA, Rsa.KeyAlgorithm);
            RSAParameters rsa = Rsa.GetRSAParameters();
            Assert.Equal(128, rsa.Modulus.Length);
            Assert.Equal(PublicBlob("ssh-rsa", rsa.Exponent, rsa.Modulus), Rsa.GetPublicKey());

            Assert.Equal(SshHostKeyAlgorithm.DSS, Dsa.KeyAlgorithm);
            DSAParameters dsa = Dsa.GetDSAParameters();
            Assert.Equal(PublicBlob("ssh-dss", dsa.P, dsa.Q, dsa.G, dsa.Y), Dsa.GetPublicKey());
            using (var check = DSA.Create(dsa))
                Assert.True(check.VerifyData(new byte[] { 1, 2, 3 }, check.SignData(new byte[] { 1, 2, 3 }, HashAlgorithmName.SHA1), HashAlgorithmName.SHA1));

            byte[] blob = Rsa.GetPublicKey();
            string md5 = BitConverter.ToString(MD5.HashData(blob)).ToLowerInvariant().Replace('-', ':');
            Assert.Equal(md5, Rsa.Fingerprint.ToString());
            Assert.Equal(MD5.HashData(blob), Rsa.Fingerprint.ToArray());
            Assert.Equal(SHA1.HashData(blob), Rsa.Fingerprint.ToArray(HashAlgorithmType.SHA1));
            Assert.Equal(md5, SecureShellFingerprint.FromBase64String(Convert.ToBase64String(blob)).ToString());

            // The private key blob is the PKCS#8 key that an unencrypted Pkcs8 file holds.
            var pkcs8 = new MemoryStream();
            Rsa.Save(pkcs8, null, SecureShellKeyFormat.Pkcs8);
            string[] lines = Encoding.ASCII.GetString(pkcs8.ToArray()).Split('\n');
            Assert.Equal(string.Concat(lines.Skip(1).SkipLast(2)), Convert.ToBase64String(Rsa.GetPrivateKey()));
        }

        [Theory]
        [InlineData("3DES", "ENCRYPTED PRIVATE KEY", "1.2.840.113549.3.7")]
        [InlineData("DES", "ENCRYPTED PRIVATE KEY", "1.3.14.3.2.7")]
        [InlineData("RC2", "ENCRYPTED PRIVATE KEY", "1.2.840.113549.3.2")]
        [InlineData(typeof(DESCryptoServiceProvider), "ENCRYPTED PRIVATE KEY", "1.3.14.3.2.7")]
        [InlineData("putty", "PuTTY-User-Key-File-2: ssh-dss", null)]
        [InlineData("openssh", "DSA PRIVATE KEY", null)]
        public void SavesWithAPasswordAndAlgorithmAndLoadsOnlyWithThatPassword(object algorithm, string header, string cipher)
        {
            var output = new MemoryStream();
            Dsa.Save(output, Passphrase, algorithm);
            byte[] file = output.ToArray();
            string text = Encoding.ASCII.GetString(file);
            Assert.Contains(header, text);
            if (cipher != null)
            {
                string body = string.Concat(text.Split('\n').Where(line => !line.StartsWith("-----")));
                byte[] oid = new ObjectIdentifier(cipher).GetBytes();
                Assert.Contains(Convert.ToHexString(oid), Convert.ToHexString(Convert.FromBase64String(body)));
            }

            Assert.Equal(Dsa.GetPublicKey(), new SecureShellKey(file, Passphrase).GetPublicKey());
            Assert.Throws<CryptographicException>(() => new SecureShellKey(file, "Wrong-Pass"));
            Assert.Throws<CryptographicException>(() => new SecureShellKey(file, null));
        }

        [Theory]
        [InlineData(SecureShellKeyFormat.Pkcs8, "-----BEGIN PRIVATE KEY-----")]
        [InlineData(SecureShellKeyFormat.OpenSsh, "-----BEGIN RSA PRIVATE KEY-----")]
        [InlineData(SecureShellKeyFormat.Putty, "PuTTY-User-Key-File-2: ssh-rsa\nEncryption: none\nComment: a comment\n")]
        public void SavesInEachFormatToAPathAndLoadsFromPathAndStream(SecureShellKeyFormat format, string start)
        {
            string path = Path.Combine(folder, "key");
            Rsa.Comment = "a comment";
            Rsa.Save(path, null, format);
            Assert.StartsWith(start, File.ReadAllText(path));
            Assert.Equal(Rsa.GetPublicKey(), new SecureShellKey(path, null).GetPublicKey());
            using (var stream = File.OpenRead(path))
                Assert.Equal(Rsa.GetRSAParameters().D, new SecureShellKey(stream, null).GetRSAParameters().D);
            Assert.Equal(Rsa.GetPublicKey(), new SecureShellKey(new ChunkedStream(File.ReadAllBytes(path)), null).GetPublicKey());

            var output = new MemoryStream();
            Rsa.Save(output, Passphrase, format);
            Assert.Equal(Rsa.GetPublicKey(), new SecureShellKey(output.ToArray(), Passphrase).GetPublicKey());
        }

        [Fact]
        public void AFileOfNoKnownFormatIsRefused()
        {
            Assert.Throws<CryptographicException>(() => new SecureShellKey(Encoding.ASCII.GetBytes("not a key\n"), null));
            byte[] damaged = Encoding.ASCII.GetBytes("PuTTY-User-Key-File-2: ssh-rsa\nEncryption: none\n");
            Assert.Throws<CryptographicException>(() => new SecureShellKey(damaged, null));
        }

        [Fact]
        public void SavesTheSsh2PublicKeyFile()
        {
            string path = Path.Combine(folder, "key.pub");
            Rsa.Comment = "test key";
            Rsa.SavePublicKey(path);
            string[] lines = File.ReadAllText(path).Split("\r\n");
            Assert.Equal("---- BEGIN SSH2 PUBLIC KEY ----", lines[0]);
            Assert.Equal("Comment: \"test key\"", lines[1]);
            Assert.All(lines.Skip(2).SkipLast(3), line => Assert.Equal(64, line.Length));
            Assert.Equal("---- END SSH2 PUBLIC KEY ----", lines[lines.Length - 2]);
            Assert.Equal(OpenSshLine(Rsa), Run("ssh-keygen", "-i", "-f", path).Trim());
        }

        [Theory]
        [InlineData("rsa", "PEM", "")]
        [InlineData("rsa", "PEM", Passphrase)]
        [InlineData("rsa", "PKCS8", "")]
        [InlineData("rsa", "PKCS8", Passphrase)]
        [InlineData("dsa", "PEM", Passphrase)]
        [InlineData("dsa", "PKCS8", Passphrase)]
        public void LoadsKeysWrittenBySshKeygen(string type, string format, string passphrase)
        {
            string path = Path.Combine(folder, "id");
            Run("ssh-keygen", "-q", "-t", type, "-b", type == "rsa" ? "2048" : "1024", "-m", format, "-N", passphrase, "-f", path);
            var key = new SecureShellKey(path, passphrase == "" ? null : passphrase);
            Assert.Equal(File.ReadAllText(path + ".pub").Split(' ')[1], Convert.ToBase64String(key.GetPublicKey()));
        }

        [Theory]
        [InlineData(SshHostKeyAlgorithm.RSA, SecureShellKeyFormat.OpenSsh)]
        [InlineData(SshHostKeyAlgorithm.RSA, SecureShellKeyFormat.Pkcs8)]
        [InlineData(SshHostKeyAlgorithm.DSS, SecureShellKeyFormat.OpenSsh)]
        public void SshKeygenReadsSavedKeys(SshHostKeyAlgorithm algorithm, SecureShellKeyFormat format)
        {
            SecureShellKey key = algorithm == SshHostKeyAlgorithm.RSA ? Rsa : Dsa;
            string path = Path.Combine(folder, "id");
            key.Save(path, Passphrase, format);
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            Assert.Equal(OpenSshLine(key), Run("ssh-keygen", "-y", "-P", Passphrase, "-f", path).Trim());
        }

        [Theory]
        [InlineData("rsa")]
        [InlineData("dsa")]
        public void ExchangesPuttyFilesWithPuttygen(string type)
        {
            string passphraseFile = Path.Combine(folder, "passphrase");
            File.WriteAllText(passphraseFile, Passphrase + "\n");
            string made = Path.Combine(folder, "made.ppk");
            Run("puttygen", "-t", type, "-b", type == "rsa" ? "2048" : "1024", "-C", "made by puttygen", "--ppk-param", "version=2",
                "--new-passphrase", passphraseFile, "-o", made);
            var key = new SecureShellKey(made, Passphrase);
            Assert.Equal("made by puttygen", key.Comment);
            Assert.Equal(Run("puttygen", made, "--old-passphrase", passphraseFile, "-O", "public-openssh").Split(' ')[1],
                Convert.ToBase64String(key.GetPublicKey()));

            string saved = Path.Combine(folder, "saved.ppk");
            key.Comment = "saved here";
            key.Save(saved, Passphrase, "putty");
            Assert.Equal(OpenSshLine(key) + " saved here",
                Run("puttygen", saved, "--old-passphrase", passphraseFile, "-O", "public-openssh").Trim());
        }

        [Theory]
        [InlineData("client_rsa_key")]
        [InlineData("client_dsa_key")]
        public void AuthenticatesWithAnAuthorizedKey(string file)
        {
            var key = new SecureShellKey(Path.Combine(TestHost.Directory, file), null);
            var session = TestHost.Connect();
            session.Authenticate(TestHost.User, key);
            Assert.True(session.IsAuthenticated);
            session.Close();
        }

        [Fact]
        public void AKeyThatIsNotAuthorizedIsRefusedUnlessThePasswordGoesFirst()
        {
            var session = TestHost.Connect();
            var error = Assert.Throws<SshException>(() => session.Authenticate(TestHost.User, TestHost.Password, Rsa));
            Assert.Equal("A supplied public key was not accepted by the server or the user name is incorrect.", error.Message);

            session = TestHost.Connect();
            session.Options = SshSessionOptions.PasswordBeforePublicKey;
            session.Authenticate(TestHost.User, TestHost.Password, Rsa);
            Assert.True(session.IsAuthenticated);
            session.Close();
        }

        private static byte[] PublicBlob(string name, params byte[][] numbers)
        {
            var writer = new PacketWriter(Encoding.ASCII);
            SshMessage.Write(writer, name);
            foreach (byte[] number in numbers)
                SshMessage.WriteMpint(writer, number);
            return writer.ToArray();
        }

        private static string OpenSshLine(SecureShellKey key)
        {
            return (key.KeyAlgorithm == SshHostKeyAlgorithm.RSA ? "ssh-rsa " : "ssh-dss ") + Convert.ToBase64String(key.GetPublicKey());
        }

        private static string Run(string program, params string[] arguments)
        {
            var start = new ProcessStartInfo(program) { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (string argument in arguments)
                start.ArgumentList.Add(argument);
            using (var process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, program + " failed: " + error);
                return output;
            }
        }
    }
}
