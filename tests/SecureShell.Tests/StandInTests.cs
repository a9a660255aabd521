using System;
using System.IO;
using System.Net.Sockets;
using System.Threading.Tasks;
using ComponentPro.Net;
using ComponentPro.Net.SecureShell;
using Xunit;

namespace SecureShell.Tests
{
    /// <summary>
    /// Against the paramiko stand-in (stubs/standin-sshd.py), for what OpenSSH's sshd does not do.
    /// </summary>
    public class StandInTests
    {
        private const string Expired = "expired";

        public StandInTests()
        {
            File.WriteAllText(Path.Combine(TestHost.StandInDirectory, "users.json"),
                "{\"sshtest\": {\"password\": \"Test-Pass-1\", \"expired\": false}, \"expired\": {\"password\": \"Old-Pass-1\", \"expired\": true}, " +
                "\"partial\": {\"password\": \"Old-Pass-1\", \"expired\": true, \"partial\": true}}");
        }

        [Theory]
        [InlineData(Expired)]
        [InlineData("partial")] // the change is a partial success, then the new password logs in
        public void PasswordChangeRequestChangesThePasswordAndAuthenticates(string user)
        {
            var session = TestHost.Connect(port: TestHost.StandInPort);
            PasswordChangeRequestEventArgs request = null;
            session.PasswordChangeRequest += (sender, e) => { request = e; e.NewPassword = "New-Pass-1"; };
            session.Authenticate(user, "Old-Pass-1");
            Assert.True(session.IsAuthenticated);
            Assert.Equal("Your password has expired; choose a new one.", request.Prompt);
            Assert.False(request.LastAttemptFailed);
            session.Close();

            session = TestHost.Connect(port: TestHost.StandInPort);
            var error = Assert.Throws<SshException>(() => session.Authenticate(user, "Old-Pass-1"));
            Assert.Equal("A supplied password or user name is incorrect.", error.Message);
            session = TestHost.Connect(port: TestHost.StandInPort);
            session.Authenticate(user, "New-Pass-1");
            Assert.True(session.IsAuthenticated);
            session.Close();
        }

        [Theory]
        [InlineData(null, "The user must change the password first.")]
        [InlineData("short", "The password was not changed because the new password was not acceptable.")]
        public void PasswordChangeRequestCancelledOrRefused(string newPassword, string message)
        {
            var session = TestHost.Connect(port: TestHost.StandInPort);
            session.PasswordChangeRequest += (sender, e) => { if (newPassword == null) e.Cancel = true; else e.NewPassword = newPassword; };
            var error = Assert.Throws<SshException>(() => session.Authenticate(Expired, "Old-Pass-1"));
            Assert.Equal(message, error.Message);
            Assert.False(session.IsAuthenticated);
        }

        [Fact]
        public void ChangePasswordAuthenticatesWithTheNewPassword()
        {
            ISecureShellClient session = TestHost.Connect(port: TestHost.StandInPort);
            Assert.Equal(SshPasswordChangeResult.Success, session.ChangePassword(Expired, "Old-Pass-1", "New-Pass-2"));
            Assert.Equal(SshPasswordChangeResult.Failure, TestHost.Connect(port: TestHost.StandInPort).ChangePassword(Expired, "Old-Pass-1", "New-Pass-3"));
            TestHost.Connect(port: TestHost.StandInPort).Authenticate(Expired, "New-Pass-2");
        }

        [Fact]
        public void ForwardsAPortThatTheServerPicks()
        {
            var session = TestHost.Connect(port: TestHost.StandInPort);
            session.Authenticate(TestHost.User, TestHost.Password);
            ForwardedRoundTrip(session, new byte[] { 1, 2, 3 });
            session.Close();
        }

        [Fact]
        public void ConnectsWithGroupExchange()
        {
            var parameters = new SshParameters();
            parameters.KeyExchangeAlgorithm = SshKeyExchangeAlgorithm.DiffieHellmanGroupExchangeSHA1;
            var session = TestHost.Connect(parameters, TestHost.StandInPort);
            Assert.StartsWith("SSH 2.0, DiffieHellmanGroupExchangeSHA1, RSA, ", session.Algorithms.ToString());
            session.Authenticate(TestHost.User, TestHost.Password);
            Assert.True(session.IsAuthenticated);
            session.Close();
        }

        [Fact]
        public void ZlibCompressesFromTheFirstPacketAfterTheKeyExchange()
        {
            var parameters = new SshParameters();
            parameters.Compression = true;
            var session = TestHost.Connect(parameters, TestHost.StandInPort);
            Assert.EndsWith(", ZLIB/ZLIB", session.Algorithms.ToString());
            session.Authenticate(TestHost.User, TestHost.Password);
            byte[] data = new byte[300 * 1024];
            new Random(3).NextBytes(data);
            Array.Clear(data, 0, 100 * 1024);
            ForwardedRoundTrip(session, data);
            session.Close();
        }

        /// <summary>
        /// Asks the server to pick a port, connects to it, and sends the data both ways through the
        /// forwarded-tcpip channel.
        /// </summary>
        private static void ForwardedRoundTrip(SshSession session, byte[] data)
        {
            SshForwardingHandle handle = session.ForwardRemotePort("127.0.0.1", 0);
            Assert.NotEqual(0, handle.Port);
            using (var client = new TcpClient("127.0.0.1", handle.Port))
            {
                SshChannel channel = session.AcceptForwardedChannel(handle, 10000);
                Assert.Equal(ChannelType.ForwardedTcpIp, channel.ChannelType);
                Task sending = Task.Run(() => client.GetStream().Write(data, 0, data.Length));
                Assert.Equal(data, ChannelTests.ReadExactly(channel, data.Length));
                sending.Wait();
                sending = Task.Run(() => channel.Send(data, 0, data.Length));
                var received = new byte[data.Length];
                client.GetStream().ReadExactly(received, 0, received.Length);
                Assert.Equal(data, received);
                sending.Wait();
            }
        }
    }
}
