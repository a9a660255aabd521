using System;
using ComponentPro.Net;
using ComponentPro.Net.SecureShell;
using Xunit;

namespace SecureShell.Tests
{
    public class PromptTests
    {
        private static SshSession ConnectInteractiveOnly()
        {
            var parameters = new SshParameters();
            parameters.AuthenticationMethods = SshAuthenticationMethod.KeyboardInteractive;
            return TestHost.Connect(parameters);
        }

        [Fact]
        public void KeyboardInteractiveAnswersThePasswordPromptAndShowsTheBanner()
        {
            var session = ConnectInteractiveOnly();
            string banner = null;
            session.Banner += (sender, e) => banner = e.Banner;
            // PAM's "Password: " prompt is answered by the code; only the empty request that
            // follows it reaches the event.
            session.AuthenticationRequest += (sender, e) => Assert.Equal(0, e.Items.Count);
            session.Authenticate(TestHost.User, TestHost.Password);
            Assert.True(session.IsAuthenticated);
            Assert.Equal("Welcome to the SecureShell test host.", banner.Trim());
            session.Close();
        }

        [Fact]
        public void AuthenticationRequestAnswersPromptsTheCodeCannot()
        {
            // An expired password (the start script's user "sshexpired") makes PAM ask for the
            // current and a new password after the code has answered its "Password: " prompt.
            System.Diagnostics.Process.Start("/bin/sh", "-c \"echo sshexpired:Old-Pass-1 | chpasswd && chage -d 0 sshexpired\"").WaitForExit();
            var session = ConnectInteractiveOnly();
            string newPassword = "Zq" + Guid.NewGuid().ToString("N").Substring(0, 10) + "!";
            var prompts = new System.Collections.Generic.List<SshAuthenticationRequestItem>();
            session.AuthenticationRequest += (sender, e) =>
            {
                foreach (SshAuthenticationRequestItem item in e.Items)
                {
                    prompts.Add(item);
                    item.Response = item.Prompt.Contains("Current password") ? "Old-Pass-1" : newPassword;
                }
            };
            session.Authenticate("sshexpired", "Old-Pass-1");
            Assert.True(session.IsAuthenticated);
            Assert.Contains("Current password", prompts[0].Prompt);
            Assert.All(prompts, item => Assert.True(item.IsSecret));
            Assert.True(prompts.Count >= 3);
            session.Close();

            session = ConnectInteractiveOnly();
            session.Authenticate("sshexpired", newPassword);
            Assert.True(session.IsAuthenticated);
            session.Close();
        }

        [Fact]
        public void CancelEndsAuthentication()
        {
            var session = ConnectInteractiveOnly();
            session.AuthenticationRequest += (sender, e) => e.Cancel = true;
            var error = Assert.Throws<SshException>(() => session.Authenticate(TestHost.User, TestHost.Password));
            Assert.Equal("Authentication canceled.", error.Message);
            Assert.False(session.IsAuthenticated);
            session.Close();
        }
    }
}
