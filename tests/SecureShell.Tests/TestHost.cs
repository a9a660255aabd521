using System;
using ComponentPro.Net;
using ComponentPro.Net.SecureShell;

namespace SecureShell.Tests
{
    /// <summary>
    /// The test sshd that tests/host/start-sshd.sh starts; environment variables override its values.
    /// </summary>
    internal static class TestHost
    {
        public static readonly string Host = Environment.GetEnvironmentVariable("SSH_TEST_HOST") ?? "127.0.0.1";
        /// <summary>
        /// int.Parse throws on a non-numeric value, which fails the type initializer and so every
        /// test that touches TestHost.
        /// </summary>
        public static readonly int Port = int.Parse(Environment.GetEnvironmentVariable("SSH_TEST_PORT") ?? "2222");
        public static readonly string User = Environment.GetEnvironmentVariable("SSH_TEST_USER") ?? "sshtest";
        public static readonly string Password = Environment.GetEnvironmentVariable("SSH_TEST_PASSWORD") ?? "Test-Pass-1";
        public static readonly string Directory = Environment.GetEnvironmentVariable("SSH_TEST_DIR") ?? "/tmp/secureshell-sshd";
        // The paramiko stand-in that tests/host/start-standin.sh starts.
        public static readonly int StandInPort = int.Parse(Environment.GetEnvironmentVariable("SSH_STANDIN_PORT") ?? "2223");
        public static readonly string StandInDirectory = Environment.GetEnvironmentVariable("SSH_STANDIN_DIR") ?? "/tmp/secureshell-standin";

        /// <summary>
        /// A session connected with the given parameters, accepting any host key.
        /// </summary>
        public static SshSession Connect(SshParameters parameters = null, int port = 0)
        {
            var session = new SshSession();
            // With null the session keeps its own default parameters.
            if (parameters != null)
                session.Parameters = parameters;
            // Accepts any host key, so tests need no known key for the test server.
            session.HostKeyVerifying += (sender, e) => e.Accept = true;
            // Port 0 selects the default test sshd port.
            session.Connect(Host, port == 0 ? Port : port);
            return session;
        }

        public static SshSession ConnectAndLogin(SshParameters parameters = null)
        {
            var session = Connect(parameters);
            session.Authenticate(User, Password);
            return session;
        }
    }
}
