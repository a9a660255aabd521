/*
 * Tests that SshSession connection attempts fail with SshException in four cases: no shared
 * algorithm, an FTP greeting instead of an SSH one, a server that sends nothing before the
 * timeout, and a server that closes right after its greeting. Serve starts a one-shot loopback
 * server on a background thread and returns its port for each test to connect to. Two tests also
 * check that the session ends in the Terminated state.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ComponentPro.Net;
using ComponentPro.Net.SecureShell;
using Xunit;

namespace SecureShell.Tests
{
    public class TransportErrorTests
    {
        /// <summary>
        /// A TCP server on loopback that sends the given greeting to its one client, then ends
        /// the connection after the given time.
        /// </summary>
        private static int Serve(string greeting, int closeAfterMilliseconds)
        {
            // Port 0 lets the system choose a free port, which is read back from LocalEndpoint
            // once Start has run.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            new Thread(() =>
            {
                using (Socket client = listener.AcceptSocket())
                {
                    // A null greeting sends nothing, which gives the silent-server case.
                    if (greeting != null)
                        client.Send(Encoding.ASCII.GetBytes(greeting));
                    Thread.Sleep(closeAfterMilliseconds);
                    // Shutting down sending gives the client end-of-stream, and the short sleep
                    // keeps the socket open a moment before it is disposed.
                    client.Shutdown(SocketShutdown.Send);
                    Thread.Sleep(500);
                }
                // Only one client is accepted, so each port serves a single connection.
                listener.Stop();
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        [Fact]
        public void NoCommonAlgorithmEndsTheSession()
        {
            var parameters = new SshParameters();
            // Encryption is limited to Blowfish alone, which the test expects the host to reject
            // as having no common algorithm.
            parameters.EncryptionAlgorithm = SshEncryptionAlgorithm.Blowfish;
            var error = Assert.Throws<SshException>(() => TestHost.Connect(parameters));
            Assert.Equal("The client and the server have no common algorithms.", error.Message);
        }

        [Fact]
        public void FtpGreetingIsRefused()
        {
            int port = Serve("220 FTP server ready.\r\n", 2000);
            var session = new SshSession();
            var error = Assert.Throws<SshException>(() => session.Connect("127.0.0.1", port));
            Assert.Contains("does not support FTP or FTP/SSL protocol.", error.Message);
            Assert.Equal(SshSessionState.Terminated, session.State);
        }

        [Fact]
        public void SilentServerTimesOut()
        {
            int port = Serve(null, 5000);
            var session = new SshSession();
            // 1000 ms is shorter than the server's 5000 ms of silence, so the timeout fires before
            // the server closes.
            session.Timeout = 1000;
            var error = Assert.Throws<SshException>(() => session.Connect("127.0.0.1", port));
            Assert.Equal(SshExceptionStatus.Timeout, error.Status);
            Assert.StartsWith("Timeout exceeded while waiting for welcome message.", error.Message);
        }

        [Fact]
        public void ServerClosingTheConnectionEndsTheSession()
        {
            // The SSH greeting is accepted, then 200 ms later the server stops sending, so the
            // handshake sees the connection end.
            int port = Serve("SSH-2.0-Test\r\n", 200);
            var session = new SshSession();
            var error = Assert.Throws<SshException>(() => session.Connect("127.0.0.1", port));
            Assert.Contains("The session was closed by the remote connection end.", error.Message);
            Assert.Equal(SshSessionState.Terminated, session.State);
        }
    }
}
