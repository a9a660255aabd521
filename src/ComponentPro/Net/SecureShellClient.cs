/*
 * Defines the public surface of an SSH client: handler delegates for banner, host-key,
 * password-change and authentication events, an interface exposing algorithm settings plus GSSAPI
 * login, password change and keep-alive, and enums for key formats, error statuses and results.
 * The algorithm and method enums carry [Flags], so one setting can hold several choices combined
 * with bitwise OR and tested with a mask.
 */
using System;

namespace ComponentPro.Net
{

	public delegate void BannerEventHandler(object sender, BannerEventArgs e);

	public delegate void HostKeyVerifyingEventHandler(object sender, HostKeyVerifyingEventArgs e);

	public delegate void PasswordChangeRequestEventHandler(object sender, PasswordChangeRequestEventArgs e);

	public delegate void SshAuthenticationRequestEventHandler(object sender, SshAuthenticationRequestEventArgs e);

	/// <summary>
	/// Members have no explicit values, so they number from zero in declaration order: Pkcs8 = 0,
	/// Putty = 1, OpenSsh = 2.
	/// </summary>
	public enum SecureShellKeyFormat
	{
		Pkcs8,
		Putty,
		OpenSsh
	}

    /// <summary>
    /// Unnumbered, so UnclassifiableError is 0, the default of an uninitialized field, and
    /// PasswordChangeRequired is 7.
    /// </summary>
    public enum SshExceptionStatus
    {
        UnclassifiableError,
        ConnectFailure,
        ConnectionClosed,
        ProtocolError,
        UnexpectedMessage,
        Timeout,
        OperationFailure,
        PasswordChangeRequired
    }

    public interface ISshIntegration
    {
        object StartIntegration();
    }

    public interface ISecureShellClient
    {
        void AuthenticateGssApi(string userName, string password, string domain);

        SshPasswordChangeResult ChangePassword(string userName, string oldPassword, string newPassword);

        event BannerEventHandler Banner;

		event HostKeyVerifyingEventHandler HostKeyVerifying;

        event PasswordChangeRequestEventHandler PasswordChangeRequest;

		event SshAuthenticationRequestEventHandler AuthenticationRequest;

        string ServerId { get; }

        bool WaitForServerWelcomeMessage { get;}

        SshMacAlgorithm MacAlgorithms { get;}

        SshEncryptionAlgorithm EncryptionAlgorithms { get;}

        SshEncryptionMode EncryptionModes { get;}

        SshAuthenticationMethod AuthenticationMethods { get;}

        SshKeyExchangeAlgorithm KeyExchangeAlgorithms { get;}

        SshHostKeyAlgorithm HostKeyAlgorithms { get;}

        bool EnableCompression { get;}

        void KeepAlive();
    }

	[Flags]
	public enum SshAuthenticationMethod
	{
		None = 0,
		Password = 1,
		KeyboardInteractive = 2,
		PublicKey = 4,
		GssapiWithMic = 8,
		/// <summary>
		/// 0xF is 1 | 2 | 4 | 8, exactly the four named methods, so Any &amp; Password equals
		/// Password.
		/// </summary>
		Any = 0xF
	}

	public enum SshPasswordChangeResult
	{
		Success,
		NotAuthenticated,
		Failure
	}

	[Flags]
	public enum SshEncryptionMode
	{
		None = 0,
		CBC = 1,
		CTR = 2,
		Any = CBC | CTR	
	}

	[Flags]
	public enum SshKeyExchangeAlgorithm
	{
		None = 0,
		DiffieHellmanGroup1SHA1 = 1,
		DiffieHellmanGroup14SHA1 = 2,
		DiffieHellmanGroupExchangeSHA1 = 4,
		/// <summary>
		/// 0xFF sets eight bits while the named algorithms use only 1 | 2 | 4 = 7, so Any also
		/// carries bits with no member; Any in the host-key, encryption and MAC enums likewise
		/// exceeds the OR of their named members.
		/// </summary>
		Any = 0xFF
	}

	[Flags]
	public enum SshHostKeyAlgorithm
	{
		None = 0,
		RSA = 1,
		DSS = 2,
		Any = 0xFF
	}

	[Flags]
	public enum SshEncryptionAlgorithm
	{
		None = 0,
		AES = 1,
		TripleDES = 2,
		Blowfish = 4,
		Twofish = 8,
		RC4 = 0x10,
		Any = 0xFF
	}

	[Flags]
	public enum SshMacAlgorithm : long
	{
		None = 0,
		MD5 = 1,
		SHA1 = 2,
		Any = 0xFF
	}

}
