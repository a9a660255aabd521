/*
 * Runs one command on an SSH server from five command-line arguments. It connects, authenticates
 * with a user name and password, opens a session channel and sends an exec request. The channel's
 * data is copied to standard output and its extended data to standard error until the channel
 * ends, and then the exit status is printed.
 */
using System;
using System.Text;
using ComponentPro.Net;
using ComponentPro.Net.SecureShell;

// Connects to an SSH server, runs one command and prints its output and exit status.
// Usage: SecureShell.Example host port user password command
internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length != 5)
        {
            Console.Error.WriteLine("usage: SecureShell.Example host port user password command");
            return 2;
        }
        var session = new SshSession();
        session.HostKeyVerifying += (sender, e) =>
        {
            Console.WriteLine("Host key ({0}): {1}", e.HostKeyAlgorithm, e.HostKey);
            e.Accept = true;
        };
        session.Connect(args[0], int.Parse(args[1]));
        session.Authenticate(args[2], args[3]);

        SshChannel channel = session.OpenSession();
        channel.ExtendedDataReceived += (sender, e) => Console.Error.Write(Encoding.UTF8.GetString(e.GetData()));
        channel.Request("exec", args[4]);
        var buffer = new byte[4096];
        int read;
        // Receive returning zero ends the loop, so the exit status is read only after the channel
        // is closed.
        while ((read = channel.Receive(buffer, 0, buffer.Length)) > 0)
            Console.Write(Encoding.UTF8.GetString(buffer, 0, read));
        channel.Close();
        Console.WriteLine("Exit status: {0}", channel.ExitStatus.ExitCode);
        session.Close();
        return 0;
    }
}
