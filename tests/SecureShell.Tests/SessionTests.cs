using System;
using System.IO;
using System.Net;
using ComponentPro.Net;
using ComponentPro.Net.SecureShell;
using ComponentPro.Security;
using Xunit;

// SecuritySettings.FipsAlgorithmsOnly is process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SecureShell.Tests
{
    public class SessionTests
    {
        [Theory]
        [InlineData(SshKeyExchangeAlgorithm.DiffieHellmanGroup14SHA1, SshHostKeyAlgorithm.RSA, "Diffie-Hellman-Group14-SHA1, RSA")]
        [InlineData(SshKeyExchangeAlgorithm.DiffieHellmanGroup1SHA1, SshHostKeyAlgorithm.DSS, "Diffie-Hellman-Group1-SHA1, DSS")]
        public void ConnectsVerifiesHostKeyAndAuthenticatesWithPassword(SshKeyExchangeAlgorithm kex, SshHostKeyAlgorithm hostKey, string negotiated)
        {
            var parameters = new SshParameters();
            parameters.KeyExchangeAlgorithm = kex;
            parameters.HostKeyAlgorithm = hostKey;
            HostKeyVerifyingEventArgs seen = null;
            var session = new SshSession();
            session.Parameters = parameters;
            session.HostKeyVerifying += (sender, e) => { seen = e; e.Accept = true; };
            session.Connect(TestHost.Host, TestHost.Port);

            Assert.StartsWith("SSH-2.0-OpenSSH_", session.ServerId);
            Assert.Equal(SshSessionState.Ready, session.State);
            Assert.StartsWith("SSH 2.0, " + negotiated + ", ", session.Algorithms.ToString());
            Assert.Equal(hostKey.ToString().ToLower(), seen.HostKeyAlgorithm);
            Assert.Equal(SecureShellFingerprint.Compute(seen.HostKeyData).ToString(), seen.HostKey);
            Assert.Matches("^([0-9a-f]{2}:){15}[0-9a-f]{2}$", seen.HostKey);
            string hostKeyFile = File.ReadAllText(Path.Combine(TestHost.Directory, hostKey == SshHostKeyAlgorithm.RSA ? "ssh_host_rsa_key.pub" : "ssh_host_dsa_key.pub"));
            Assert.Equal(hostKeyFile.Split(' ')[1], Convert.ToBase64String(seen.HostKeyData));

            session.Authenticate(TestHost.User, TestHost.Password);
            Assert.True(session.IsAuthenticated);
            session.Close();
            Assert.Equal(SshSessionState.Terminated, session.State);
        }

        [Fact]
        public void ConnectsToAnEndPoint()
        {
            var session = new SshSession();
            session.HostKeyVerifying += (sender, e) => e.Accept = true;
            session.Connect(new IPEndPoint(IPAddress.Parse(TestHost.Host), TestHost.Port));
            Assert.Equal(SshSessionState.Ready, session.State);
            session.Close();
        }

        [Fact]
        public void RejectedFingerprintEndsTheSession()
        {
            var session = new SshSession();
            session.HostKeyVerifying += (sender, e) => e.Accept = false;
            var error = Assert.Throws<SshException>(() => session.Connect(TestHost.Host, TestHost.Port));
            Assert.Equal("Key exchange failed. The fingerprint was rejected by the client.", error.Message);
            Assert.Equal(SshSessionState.Terminated, session.State);
        }

        [Theory]
        [InlineData("aes128-ctr", SshMacAlgorithm.SHA1)]
        [InlineData("aes192-ctr", SshMacAlgorithm.MD5)]
        [InlineData("aes256-ctr", SshMacAlgorithm.SHA1)]
        [InlineData("aes128-cbc", SshMacAlgorithm.MD5)]
        [InlineData("aes192-cbc", SshMacAlgorithm.SHA1)]
        [InlineData("aes256-cbc", SshMacAlgorithm.SHA1)]
        [InlineData("3des-cbc", SshMacAlgorithm.MD5)]
        public void NegotiatesTheChosenCipherAndMac(string cipher, SshMacAlgorithm mac)
        {
            var parameters = new SshParameters();
            parameters.SetAlgorithmList(cipher);
            parameters.MacAlgorithm = mac;
            var session = TestHost.ConnectAndLogin(parameters);
            Assert.EndsWith(", " + cipher + "/" + cipher + ", " + mac + "/" + mac, session.Algorithms.ToString());
            Assert.Equal(mac, session.Algorithms.OutgoingMac);
            session.Close();
        }

        [Fact]
        public void WrongPasswordIsRefused()
        {
            var session = TestHost.Connect();
            var error = Assert.Throws<SshException>(() => session.Authenticate(TestHost.User, "not-the-password"));
            Assert.Equal("A supplied password or user name is incorrect.", error.Message);
            Assert.False(session.IsAuthenticated);
            session.Close();
        }

        [Fact]
        public void DisconnectSendsTheDisconnectMessage()
        {
            var session = TestHost.ConnectAndLogin();
            int localPort = ((IPEndPoint)session.LocalEndPoint).Port;
            session.Close();
            Assert.Equal(SshSessionState.Terminated, session.State);
            Assert.Throws<SshException>(() => session.KeepAlive());
            string expected = "Received disconnect from 127.0.0.1 port " + localPort + ":11: Session closed.";
            string log = "";
            for (int i = 0; i < 50 && !log.Contains(expected); i++)
            {
                System.Threading.Thread.Sleep(100);
                log = File.ReadAllText(Path.Combine(TestHost.Directory, "sshd.log"));
            }
            Assert.Contains(expected, log);
        }

        [Fact]
        public void FipsModeNegotiatesOnlyFipsAlgorithms()
        {
            SecuritySettings.FipsAlgorithmsOnly = true;
            try
            {
                var parameters = new SshParameters();
                parameters.HostKeyAlgorithm = SshHostKeyAlgorithm.RSA;
                var session = TestHost.ConnectAndLogin(parameters);
                Assert.EndsWith(", aes256-cbc/aes256-cbc, SHA1/SHA1", session.Algorithms.ToString());
                Assert.True(session.IsAuthenticated);
                session.Close();
            }
            finally
            {
                SecuritySettings.FipsAlgorithmsOnly = false;
            }
        }

        [Fact]
        public void ClientInterfaceReportsTheSessionSettings()
        {
            var session = new SshSession();
            var parameters = new SshParameters();
            parameters.MacAlgorithm = SshMacAlgorithm.MD5;
            parameters.EncryptionAlgorithm = SshEncryptionAlgorithm.TripleDES;
            parameters.EncryptionMode = SshEncryptionMode.CBC;
            parameters.AuthenticationMethods = SshAuthenticationMethod.Password;
            parameters.KeyExchangeAlgorithm = SshKeyExchangeAlgorithm.DiffieHellmanGroup1SHA1;
            parameters.HostKeyAlgorithm = SshHostKeyAlgorithm.DSS;
            parameters.Compression = true;
            session.Parameters = parameters;
            session.Options = SshSessionOptions.WaitForServerIdentification;
            session.HostKeyVerifying += (sender, e) => e.Accept = true;
            ISecureShellClient client = session;
            Assert.True(client.WaitForServerWelcomeMessage);
            Assert.Equal(SshMacAlgorithm.MD5, client.MacAlgorithms);
            Assert.Equal(SshEncryptionAlgorithm.TripleDES, client.EncryptionAlgorithms);
            Assert.Equal(SshEncryptionMode.CBC, client.EncryptionModes);
            Assert.Equal(SshAuthenticationMethod.Password, client.AuthenticationMethods);
            Assert.Equal(SshKeyExchangeAlgorithm.DiffieHellmanGroup1SHA1, client.KeyExchangeAlgorithms);
            Assert.Equal(SshHostKeyAlgorithm.DSS, client.HostKeyAlgorithms);
            Assert.True(client.EnableCompression);
            Assert.Null(client.ServerId);
            session.Parameters.Compression = false;

            session.Connect(TestHost.Host, TestHost.Port);
            Assert.Equal(session.ServerId, client.ServerId);
            Assert.EndsWith(", 3des-cbc/3des-cbc, MD5/MD5", session.Algorithms.ToString());
            session.Authenticate(TestHost.User, TestHost.Password);
            client.KeepAlive();
            Assert.True(session.IsAuthenticated);
            session.Close();
        }
    }
}
