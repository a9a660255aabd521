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
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    Socket client = listener.AcceptSocket();
                    new Thread(() =>
                    {
                        var buffer = new byte[65536];
                        int read;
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
            new Random(length).NextBytes(data);
            return data;
        }

        internal static byte[] ReadExactly(c_XGA channel, int length)
        {
            var result = new byte[length];
            int total = 0;
            while (total < length)
            {
                int read = channel.c_LXB(result, total, length - total);
                Assert.True(read > 0, "the channel ended early");
                total += read;
            }
            return result;
        }

        private static string ReadToEnd(c_XGA channel)
        {
            var output = new MemoryStream();
            var buffer = new byte[4096];
            int read;
            while ((read = channel.c_LXB(buffer, 0, buffer.Length)) > 0)
                output.Write(buffer, 0, read);
            return Encoding.UTF8.GetString(output.ToArray());
        }

        [Fact]
        public void RunsACommand()
        {
            var session = TestHost.ConnectAndLogin();
            c_XGA channel = session.c_XQQ();
            var errors = new StringBuilder();
            channel.ExtendedDataReceived += (sender, e) => errors.Append(Encoding.UTF8.GetString(e.GetData()));
            channel.Request("exec", "echo out; echo err >&2; exit 3");
            Assert.Equal("out\n", ReadToEnd(channel));
            Assert.Equal("err\n", errors.ToString());
            channel.c_AUB();
            Assert.Equal(ChannelState.Closed, channel.c_MB);
            Assert.Equal(3, channel.ExitStatus.c_CLQ);

            channel = session.c_VQQ(ChannelType.Session, 32768);
            channel.Request("exec", "kill -TERM $$");
            Assert.Equal("", ReadToEnd(channel));
            channel.c_AUB();
            Assert.Equal("TERM", channel.ExitStatus.c_DLQ);
            session.c_AUB();
        }

        [Fact]
        public void RefusedRequestsAndOpensThrow()
        {
            var session = TestHost.ConnectAndLogin();
            c_XGA channel = session.c_XQQ();
            var error = Assert.Throws<SshException>(() => channel.Request("subsystem", "no-such-subsystem"));
            Assert.Equal("The request has failed.", error.Message);

            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            error = Assert.Throws<SshException>(() => session.c_BKQ("127.0.0.1", closedPort));
            Assert.StartsWith("Cannot open channel; connect failed.", error.Message);
            Assert.Throws<SshException>(() => session.c_VQQ(ChannelType.DirectTcpIp, 1024));
            session.c_AUB();
        }

        [Fact]
        public void TunnelsMoreThanAWindowBothWays()
        {
            int port = StartEchoServer();
            var session = TestHost.ConnectAndLogin();
            c_XGA byName = session.c_BKQ("127.0.0.1", port);
            c_XGA byEndPoint = session.c_BKQ(new IPEndPoint(IPAddress.Loopback, port));
            byte[] data = Data(300 * 1024);
            foreach (c_XGA channel in new[] { byName, byEndPoint })
            {
                Assert.Equal(data.Length, channel.c_HXB(data, 0, data.Length));
                Assert.Equal(data, ReadExactly(channel, data.Length));
            }
            byName.c_AUB();
            Assert.Equal(ChannelState.Closed, byName.c_MB);
            Assert.Equal(new byte[] { 1, 2 }, RoundTrip(byEndPoint, new byte[] { 1, 2 }));
            session.c_AUB();
        }

        private static byte[] RoundTrip(c_XGA channel, byte[] data)
        {
            channel.c_HXB(data, 0, data.Length);
            return ReadExactly(channel, data.Length);
        }

        [Fact]
        public void TransportFactoryMakesChannelSockets()
        {
            int port = StartEchoServer();
            var session = TestHost.ConnectAndLogin();
            c_X factory = session.c_AKQ();

            var socket = (c_YGA)factory.c_PWB();
            socket.c_TWB("127.0.0.1", port);
            Assert.True(socket.c_UXB);
            Assert.False(socket.c_RWB(1000, c_W.Receive));
            socket.c_HXB(new byte[] { 5, 6, 7 }, 0, 3, SocketFlags.None);
            Assert.True(socket.c_RWB(5000000, c_W.Receive));
            var buffer = new byte[16];
            int read = 0;
            while (read < 3)
                read += socket.c_LXB(buffer, read, 3 - read, SocketFlags.None);
            Assert.Equal(new byte[] { 5, 6, 7 }, buffer.AsSpan(0, 3).ToArray());
            socket.c_AUB();
            Assert.Equal(SessionState.Disconnected, socket.c_QWB());

            var byEndPoint = (c_YGA)factory.c_PWB();
            byEndPoint.c_YWB(byEndPoint.c_XWB(new IPEndPoint(IPAddress.Loopback, port), null, null));
            var byName = (c_YGA)factory.c_PWB();
            var completed = new ManualResetEvent(false);
            IAsyncResult result = byName.c_XWB("127.0.0.1", port, r => completed.Set(), "state");
            Assert.True(completed.WaitOne(10000));
            byName.c_YWB(result);
            foreach (c_YGA connected in new[] { byEndPoint, byName })
            {
                connected.c_HXB(new byte[] { 9 }, 0, 1, SocketFlags.None);
                Assert.Equal(1, connected.c_LXB(buffer, 0, 1, SocketFlags.None));
                Assert.Equal(9, buffer[0]);
                Assert.Equal(0, connected.c_TXB);
            }

            var refused = (c_YGA)factory.c_PWB();
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Assert.Throws<SshException>(() => refused.c_YWB(refused.c_XWB("127.0.0.1", closedPort, null, null)));
            session.c_AUB();
        }

        [Fact]
        public void ForwardsARemotePort()
        {
            var session = TestHost.ConnectAndLogin();
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int fixedPort = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            SshForwardingHandle fixedHandle = session.c_ARQ("127.0.0.1", fixedPort);
            SshForwardingHandle anyHandle = session.c_ARQ("127.0.0.1", 0);
            Assert.Equal(fixedPort, fixedHandle.Port);
            Assert.NotEqual(0, anyHandle.Port);
            Assert.Null(session.c_GRQ(fixedHandle, 300));

            foreach (SshForwardingHandle handle in new[] { fixedHandle, anyHandle })
            {
                using (var client = new TcpClient("127.0.0.1", handle.Port))
                {
                    c_XGA channel = session.c_GRQ(handle, 10000);
                    Assert.NotNull(channel);
                    Assert.Equal(ChannelType.ForwardedTcpIp, channel.c_MAA);
                    client.GetStream().Write(new byte[] { 1, 2, 3 }, 0, 3);
                    Assert.Equal(new byte[] { 1, 2, 3 }, ReadExactly(channel, 3));
                    channel.c_HXB(new byte[] { 4, 5 }, 0, 2);
                    var buffer = new byte[2];
                    Assert.Equal(2, client.GetStream().Read(buffer, 0, 2));
                    Assert.Equal(new byte[] { 4, 5 }, buffer);
                    channel.c_AUB();
                }
            }

            session.c_DRQ(fixedHandle);
            var error = Assert.Throws<SshException>(() => session.c_GRQ(fixedHandle, 100));
            Assert.Equal("The specified forwarding hadle is no longer valid.", error.Message);
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", fixedPort));
            session.c_AUB();
        }

        [Fact]
        public void KeepAliveAndRekeyLeaveChannelsWorking()
        {
            int port = StartEchoServer();
            var session = TestHost.ConnectAndLogin();
            c_XGA channel = session.c_BKQ("127.0.0.1", port);
            Assert.Equal(new byte[] { 1 }, RoundTrip(channel, new byte[] { 1 }));
            session.KeepAlive();
            session.c_N1D();
            Assert.Equal(c_HHA.Ready, session.c_MB);
            Assert.Equal(Data(70000), RoundTrip(channel, Data(70000)));
            session.c_N1D();
            c_XGA command = session.c_XQQ();
            command.Request("exec", "echo again");
            Assert.Equal("again\n", ReadToEnd(command));
            session.c_AUB();
        }

        [Fact]
        public void ServerClosingAChannelOrTheSessionEndsTheWait()
        {
            var session = TestHost.ConnectAndLogin();
            c_XGA channel = session.c_XQQ();
            channel.Request("exec", "exit 0");
            Assert.Equal("", ReadToEnd(channel));
            for (int i = 0; i < 100 && channel.c_MB != ChannelState.Closed; i++)
            {
                Thread.Sleep(50);
                channel.c_XIQ(false);
            }
            Assert.Equal(ChannelState.Closed, channel.c_MB);
            Assert.Throws<SshException>(() => channel.c_HXB(new byte[1], 0, 1));

            channel = session.c_XQQ();
            channel.Request("exec", "sleep 1; kill -9 $PPID");
            var error = Assert.Throws<SshException>(() => channel.c_LXB(new byte[1], 0, 1));
            Assert.Equal(SshExceptionStatus.ConnectionClosed, error.Status);
            Assert.Equal(c_HHA.Terminated, session.c_MB);
        }
    }
}
