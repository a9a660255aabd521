/*
 * Integration tests that drive channels over a session logged in through TestHost. They cover
 * running commands, refused requests, direct TCP tunnels, socket-style channels, remote port
 * forwarding, re-keying and closure from the server side. Helpers start a local echo server for
 * tunnels to reach, and read a channel to a set length or to its end. The tunnel and forwarding
 * tests use loopback addresses on both sides, so they assume the SSH server runs on the same
 * machine as the tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ComponentPro.Net;
using ComponentPro.Net.SecureShell;
using Xunit;

namespace SecureShell.Tests
{
    public class ChannelTests
    {
        /// <summary>
        /// A TCP echo server on 127.0.0.1 that serves its clients until the test ends.
        /// </summary>
        internal static int StartEchoServer()
        {
            // Port 0 lets the system pick a free port, which is read back at the end.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // The threads are background threads, so the endless accept loop and the per-client
            // echo loops do not keep the test process alive; the listener is never stopped.
            new Thread(() =>
            {
                while (true)
                {
                    Socket client = listener.AcceptSocket();
                    new Thread(() =>
                    {
                        var buffer = new byte[65536];
                        int read;
                        // Echoes until the client shuts its side and Receive returns 0.
                        while ((read = client.Receive(buffer)) > 0)
                            client.Send(buffer, 0, read, SocketFlags.None);
                        client.Close();
                    }) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        private static byte[] Data(int length)
        {
            var data = new byte[length];
            // Seeded with the length, so two calls with the same length give identical bytes;
            // tests compare the echo of Data(n) with a fresh Data(n).
            new Random(length).NextBytes(data);
            return data;
        }

        internal static byte[] ReadExactly(SshChannel channel, int length)
        {
            var result = new byte[length];
            int total = 0;
            while (total < length)
            {
                int read = channel.Receive(result, total, length - total);
                // A zero-byte read means the stream ended before length bytes arrived.
                Assert.True(read > 0, "the channel ended early");
                total += read;
            }
            return result;
        }

        private static string ReadToEnd(SshChannel channel)
        {
            var output = new MemoryStream();
            var buffer = new byte[4096];
            int read;
            while ((read = channel.Receive(buffer, 0, buffer.Length)) > 0)
                output.Write(buffer, 0, read);
            return Encoding.UTF8.GetString(output.ToArray());
        }

        [Fact]
        public void RunsACommand()
        {
            var session = TestHost.ConnectAndLogin();
            SshChannel channel = session.OpenSession();
            var errors = new StringBuilder();
            // Standard error arrives as extended data through this event, not through Receive.
            channel.ExtendedDataReceived += (sender, e) => errors.Append(Encoding.UTF8.GetString(e.GetData()));
            channel.Request("exec", "echo out; echo err >&2; exit 3");
            Assert.Equal("out\n", ReadToEnd(channel));
            Assert.Equal("err\n", errors.ToString());
            channel.Close();
            Assert.Equal(ChannelState.Closed, channel.State);
            // The exit status is checked after Close; exit 3 must give code 3.
            Assert.Equal(3, channel.ExitStatus.ExitCode);

            // The shell signals itself, so no output arrives and the status reports the signal
            // name TERM.
            channel = session.OpenSession(ChannelType.Session, 32768);
            channel.Request("exec", "kill -TERM $$");
            Assert.Equal("", ReadToEnd(channel));
            channel.Close();
            Assert.Equal("TERM", channel.ExitStatus.SignalName);
            session.Close();
        }

        [Fact]
        public void RefusedRequestsAndOpensThrow()
        {
            var session = TestHost.ConnectAndLogin();
            SshChannel channel = session.OpenSession();
            var error = Assert.Throws<SshException>(() => channel.Request("subsystem", "no-such-subsystem"));
            Assert.Equal("The request has failed.", error.Message);

            // Binding and then stopping a listener yields a port with most likely nothing
            // listening, so the server's connect attempt is refused.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            error = Assert.Throws<SshException>(() => session.OpenDirectTcpIp("127.0.0.1", closedPort));
            Assert.StartsWith("Cannot open channel; connect failed.", error.Message);
            // A DirectTcpIp channel opened through OpenSession, with no target host or port, is
            // expected to throw.
            Assert.Throws<SshException>(() => session.OpenSession(ChannelType.DirectTcpIp, 1024));
            session.Close();
        }

        [Fact]
        public void TunnelsMoreThanAWindowBothWays()
        {
            int port = StartEchoServer();
            var session = TestHost.ConnectAndLogin();
            SshChannel byName = session.OpenDirectTcpIp("127.0.0.1", port);
            SshChannel byEndPoint = session.OpenDirectTcpIp(new IPEndPoint(IPAddress.Loopback, port));
            // 300 KiB goes through each channel in one Send call, which must report every byte
            // taken.
            byte[] data = Data(300 * 1024);
            foreach (SshChannel channel in new[] { byName, byEndPoint })
            {
                Assert.Equal(data.Length, channel.Send(data, 0, data.Length));
                Assert.Equal(data, ReadExactly(channel, data.Length));
            }
            byName.Close();
            Assert.Equal(ChannelState.Closed, byName.State);
            // Closing one channel leaves the other on the same session working.
            Assert.Equal(new byte[] { 1, 2 }, RoundTrip(byEndPoint, new byte[] { 1, 2 }));
            session.Close();
        }

        private static byte[] RoundTrip(SshChannel channel, byte[] data)
        {
            channel.Send(data, 0, data.Length);
            return ReadExactly(channel, data.Length);
        }

        [Fact]
        public void TransportFactoryMakesChannelSockets()
        {
            int port = StartEchoServer();
            var session = TestHost.ConnectAndLogin();
            ISocketFactory factory = session.GetSocketFactory();

            var socket = (ChannelSocket)factory.CreateSocket();
            socket.Connect("127.0.0.1", port);
            Assert.True(socket.Connected);
            // Poll takes microseconds: with nothing sent, 1 ms must show no data; after sending,
            // it waits up to 5 s for the echo.
            Assert.False(socket.Poll(1000, SelectMode.SelectRead));
            socket.Send(new byte[] { 5, 6, 7 }, 0, 3, SocketFlags.None);
            Assert.True(socket.Poll(5000000, SelectMode.SelectRead));
            var buffer = new byte[16];
            int read = 0;
            // Receive may return fewer bytes than asked, so the loop gathers all three.
            while (read < 3)
                read += socket.Receive(buffer, read, 3 - read, SocketFlags.None);
            Assert.Equal(new byte[] { 5, 6, 7 }, buffer.AsSpan(0, 3).ToArray());
            socket.Close();
            Assert.Equal(SessionState.Disconnected, socket.GetState());

            var byEndPoint = (ChannelSocket)factory.CreateSocket();
            // Both asynchronous connect overloads are checked: by endpoint with no callback, and
            // by name with a callback that signals completion.
            byEndPoint.EndConnect(byEndPoint.BeginConnect(new IPEndPoint(IPAddress.Loopback, port), null, null));
            var byName = (ChannelSocket)factory.CreateSocket();
            var completed = new ManualResetEvent(false);
            IAsyncResult result = byName.BeginConnect("127.0.0.1", port, r => completed.Set(), "state");
            Assert.True(completed.WaitOne(10000));
            byName.EndConnect(result);
            foreach (ChannelSocket connected in new[] { byEndPoint, byName })
            {
                connected.Send(new byte[] { 9 }, 0, 1, SocketFlags.None);
                Assert.Equal(1, connected.Receive(buffer, 0, 1, SocketFlags.None));
                Assert.Equal(9, buffer[0]);
                // The single echoed byte has been read, so nothing stays buffered.
                Assert.Equal(0, connected.Available);
            }

            var refused = (ChannelSocket)factory.CreateSocket();
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // A refused connect surfaces as an SshException from EndConnect.
            Assert.Throws<SshException>(() => refused.EndConnect(refused.BeginConnect("127.0.0.1", closedPort, null, null)));
            session.Close();
        }

        [Fact]
        public void ForwardsARemotePort()
        {
            var session = TestHost.ConnectAndLogin();
            // A probed free port is requested explicitly, while port 0 asks the server to choose
            // one, which comes back in Port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int fixedPort = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            SshForwardingHandle fixedHandle = session.ForwardRemotePort("127.0.0.1", fixedPort);
            SshForwardingHandle anyHandle = session.ForwardRemotePort("127.0.0.1", 0);
            Assert.Equal(fixedPort, fixedHandle.Port);
            Assert.NotEqual(0, anyHandle.Port);
            // Nothing has connected yet, so the 300 ms wait returns null instead of throwing.
            Assert.Null(session.AcceptForwardedChannel(fixedHandle, 300));

            foreach (SshForwardingHandle handle in new[] { fixedHandle, anyHandle })
            {
                // A local client connects to the port forwarded by the server, which should then
                // offer a forwarded-tcpip channel through AcceptForwardedChannel.
                using (var client = new TcpClient("127.0.0.1", handle.Port))
                {
                    SshChannel channel = session.AcceptForwardedChannel(handle, 10000);
                    Assert.NotNull(channel);
                    Assert.Equal(ChannelType.ForwardedTcpIp, channel.ChannelType);
                    client.GetStream().Write(new byte[] { 1, 2, 3 }, 0, 3);
                    Assert.Equal(new byte[] { 1, 2, 3 }, ReadExactly(channel, 3));
                    channel.Send(new byte[] { 4, 5 }, 0, 2);
                    var buffer = new byte[2];
                    Assert.Equal(2, client.GetStream().Read(buffer, 0, 2));
                    Assert.Equal(new byte[] { 4, 5 }, buffer);
                    channel.Close();
                }
            }

            session.CancelForwarding(fixedHandle);
            var error = Assert.Throws<SshException>(() => session.AcceptForwardedChannel(fixedHandle, 100));
            Assert.Equal("The specified forwarding hadle is no longer valid.", error.Message);
            // After cancelling, nothing listens on the fixed port, so a new connection is refused.
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", fixedPort));
            session.Close();
        }

        [Fact]
        public void KeepAliveAndRekeyLeaveChannelsWorking()
        {
            int port = StartEchoServer();
            var session = TestHost.ConnectAndLogin();
            SshChannel channel = session.OpenDirectTcpIp("127.0.0.1", port);
            Assert.Equal(new byte[] { 1 }, RoundTrip(channel, new byte[] { 1 }));
            session.KeepAlive();
            // Negotiate runs a fresh key exchange while the tunnel is open. The 70000-byte round
            // trip afterwards checks that traffic still flows both ways, and a second re-key comes
            // before a new channel is opened.
            session.Negotiate();
            Assert.Equal(SshSessionState.Ready, session.State);
            Assert.Equal(Data(70000), RoundTrip(channel, Data(70000)));
            session.Negotiate();
            SshChannel command = session.OpenSession();
            command.Request("exec", "echo again");
            Assert.Equal("again\n", ReadToEnd(command));
            session.Close();
        }

        [Fact]
        public void ServerClosingAChannelOrTheSessionEndsTheWait()
        {
            var session = TestHost.ConnectAndLogin();
            SshChannel channel = session.OpenSession();
            channel.Request("exec", "exit 0");
            Assert.Equal("", ReadToEnd(channel));
            // The server's close may arrive after end of data, so the test sleeps and calls
            // Pump(false) for up to 100 rounds of 50 ms, about 5 s.
            for (int i = 0; i < 100 && channel.State != ChannelState.Closed; i++)
            {
                Thread.Sleep(50);
                channel.Pump(false);
            }
            Assert.Equal(ChannelState.Closed, channel.State);
            // Sending on a closed channel must throw.
            Assert.Throws<SshException>(() => channel.Send(new byte[1], 0, 1));

            channel = session.OpenSession();
            // Killing the shell's parent with -9 after a second ends the connection from the
            // server side. The blocked Receive must then throw ConnectionClosed, and the session
            // must end up Terminated.
            channel.Request("exec", "sleep 1; kill -9 $PPID");
            var error = Assert.Throws<SshException>(() => channel.Receive(new byte[1], 0, 1));
            Assert.Equal(SshExceptionStatus.ConnectionClosed, error.Status);
            Assert.Equal(SshSessionState.Terminated, session.State);
        }
    }
}
