/*
 * Authenticates over GSSAPI with Kerberos in three ways: a user and password passed through
 * SspiCredentials, the same through ISecureShellClient, and default credentials after kinit fills
 * the cache. Failures are checked for a wrong password, an unknown package and a server lacking
 * the method. The static constructor points the Kerberos library at one config file and cache
 * before any test runs, and kinit gets the same two values, so both share one credential cache.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using ComponentPro.Net;
using ComponentPro.Net.SecureShell;
using ComponentPro.Security.Authentication;
using Xunit;

namespace SecureShell.Tests
{
    /// <summary>
    /// gssapi-with-mic against the stand-in, with tickets of the realm EXAMPLE.TEST that
    /// tests/host/start-standin.sh sets up.
    /// </summary>
    public class GssapiTests
    {
        private const string Realm = "EXAMPLE.TEST";
        private static readonly string Config = Path.Combine(TestHost.StandInDirectory, "krb5.conf");
        /// <summary>
        /// The "FILE:" prefix names a file-based Kerberos credential cache.
        /// </summary>
        private static readonly string Cache = "FILE:" + Path.Combine(TestHost.StandInDirectory, "ccache");

        /// <summary>
        /// Calls libc's setenv directly. Overwrite 1 replaces any value already set.
        /// </summary>
        [DllImport("libc")]
        private static extern int setenv(string name, string value, int overwrite);

        static GssapiTests()
        {
            // The GSSAPI library reads these from the process's own environment.
            setenv("KRB5_CONFIG", Config, 1);
            setenv("KRB5CCNAME", Cache, 1);
        }

        /// <summary>
        /// A session to "localhost", for which the service principal host/localhost exists.
        /// </summary>
        private static SshSession Connect()
        {
            var session = new SshSession();
            // Any host key is accepted. Only authentication is under test.
            session.HostKeyVerifying += (sender, e) => e.Accept = true;
            session.Connect("localhost", TestHost.StandInPort);
            return session;
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void AuthenticatesThroughKerberosWithAPassword(bool throughTheInterface)
        {
            SshSession session = Connect();
            // Both paths must leave the session authenticated.
            if (throughTheInterface)
                ((ISecureShellClient)session).AuthenticateGssApi(TestHost.User, TestHost.Password, Realm);
            else
                session.Authenticate(new SspiCredentials(TestHost.User, TestHost.Password, Realm));
            Assert.True(session.IsAuthenticated);
            session.Close();
        }

        [Fact]
        public void AuthenticatesWithTheDefaultCredentialsAfterKinit()
        {
            // kinit reads the password from standard input. The child gets the config and cache
            // paths explicitly, and exit code 0 means the cache now holds credentials.
            var kinit = new ProcessStartInfo("kinit", TestHost.User) { RedirectStandardInput = true, RedirectStandardOutput = true };
            kinit.Environment["KRB5_CONFIG"] = Config;
            kinit.Environment["KRB5CCNAME"] = Cache;
            using (Process process = Process.Start(kinit))
            {
                process.StandardInput.WriteLine(TestHost.Password);
                process.StandardInput.Close();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
            SshSession session = Connect();
            // With a null password and realm, the credentials come from the cache kinit filled.
            session.Authenticate(new SspiCredentials(TestHost.User, null, null));
            Assert.True(session.IsAuthenticated);
            session.Close();
        }

        [Fact]
        public void AWrongPasswordOrAnUnknownPackageFails()
        {
            SshSession session = Connect();
            var error = Assert.Throws<SshException>(() => session.Authenticate(new SspiCredentials(TestHost.User, "Wrong-Pass-1", Realm)));
            // The Kerberos error text surfaces at the end of the message, with the SspiException
            // kept as the inner exception.
            Assert.EndsWith("Decrypt integrity check failed.", error.Message);
            Assert.IsType<SspiException>(error.InnerException);
            // Creating an outbound context for the NTLM package must fail here.
            Assert.Throws<SspiException>(() => new SspiContext("NTLM", SspiDirection.Outbound, "host/localhost", SspiContextFlags.Integrity, TestHost.User, TestHost.Password, Realm));
        }

        [Fact]
        public void AServerWithoutGssapiIsRefused()
        {
            // TestHost.Connect reaches a server that does not offer gssapi-with-mic, so no method
            // matches.
            SshSession session = TestHost.Connect();
            var error = Assert.Throws<SshException>(() => session.Authenticate(new SspiCredentials(TestHost.User, TestHost.Password, Realm)));
            Assert.StartsWith("No suitable authentication method is supported.", error.Message);
        }
    }
}
