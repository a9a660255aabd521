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
        private static readonly string Cache = "FILE:" + Path.Combine(TestHost.StandInDirectory, "ccache");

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
        private static c_QHA Connect()
        {
            var session = new c_QHA();
            session.HostKeyVerifying += (sender, e) => e.Accept = true;
            session.c_TWB("localhost", TestHost.StandInPort);
            return session;
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void AuthenticatesThroughKerberosWithAPassword(bool throughTheInterface)
        {
            c_QHA session = Connect();
            if (throughTheInterface)
                ((ISecureShellClient)session).AuthenticateGssApi(TestHost.User, TestHost.Password, Realm);
            else
                session.c_O6B(new c_AHA(TestHost.User, TestHost.Password, Realm));
            Assert.True(session.c_VNQ);
            session.c_AUB();
        }

        [Fact]
        public void AuthenticatesWithTheDefaultCredentialsAfterKinit()
        {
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
            c_QHA session = Connect();
            session.c_O6B(new c_AHA(TestHost.User, null, null));
            Assert.True(session.c_VNQ);
            session.c_AUB();
        }

        [Fact]
        public void AWrongPasswordOrAnUnknownPackageFails()
        {
            c_QHA session = Connect();
            var error = Assert.Throws<SshException>(() => session.c_O6B(new c_AHA(TestHost.User, "Wrong-Pass-1", Realm)));
            Assert.EndsWith("Decrypt integrity check failed.", error.Message);
            Assert.IsType<SspiException>(error.InnerException);
            Assert.Throws<SspiException>(() => new c_TA("NTLM", c_WA.Outbound, "host/localhost", c_VA.Integrity, TestHost.User, TestHost.Password, Realm));
        }

        [Fact]
        public void AServerWithoutGssapiIsRefused()
        {
            c_QHA session = TestHost.Connect();
            var error = Assert.Throws<SshException>(() => session.c_O6B(new c_AHA(TestHost.User, TestHost.Password, Realm)));
            Assert.StartsWith("No suitable authentication method is supported.", error.Message);
        }
    }
}
