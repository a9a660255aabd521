using System;
using System.Net;
using ComponentPro.Net;
using ComponentPro.Net.SecureShell;
using Xunit;

namespace SecureShell.Tests
{
    public class SessionTests
    {
        [Fact]
        public void ConnectsAndAuthenticatesWithPassword()
        {
            HostKeyVerifyingEventArgs seen = null;
            var session = new c_QHA();
            session.HostKeyVerifying += (sender, e) => { seen = e; e.Accept = true; };
            session.c_TWB(TestHost.Host, TestHost.Port);
            Assert.StartsWith("SSH-2.0-OpenSSH_", session.ServerId);
            Assert.Equal(c_HHA.Ready, session.c_MB);
            Assert.NotNull(seen);
            Assert.Equal(session.c_WNQ.ToString(), seen.HostKey);
            session.c_O6B(TestHost.User, TestHost.Password);
            Assert.True(session.c_VNQ);
            session.c_AUB();
            Assert.Equal(c_HHA.Terminated, session.c_MB);
        }
    }
}
