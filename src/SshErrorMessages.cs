/*
 * Holds the message text for SSH session, channel, authentication, packet and compression errors
 * as compile-time constants. Entries containing {0} or {1} are composite format strings to be
 * filled with string.Format-style arguments, while the rest are used as they stand. Being const,
 * each value is copied into every referencing call site at compile time, so changing a message
 * means rebuilding the code that uses it.
 */
using System.Security.Cryptography;

internal static class SshErrorMessages
{
    /// <summary>
    /// One placeholder; formatting with 94 yields "Unexpected packet 94.", and UnsupportedPacket
    /// works the same way.
    /// </summary>
    public const string UnexpectedPacket = "Unexpected packet {0}.";
    public const string UnsupportedPacket = "Unsupported packet {0}.";
    /// <summary>
    /// Messages without placeholders contain no braces, so passing one through string.Format with
    /// no arguments leaves its text unchanged.
    /// </summary>
    public const string WindowOverflow = "Window overflow.";
    /// <summary>
    /// Two placeholders, each followed by a literal period: formatting with "a" and "b" yields
    /// "Cannot open channel; a. b.", so an argument that ends in a period shows a doubled dot.
    /// </summary>
    public const string CannotOpenChannel = "Cannot open channel; {0}. {1}.";
    public const string OnlySessionChannels = "This method can only open session channels.";
    public const string ChannelClosed = "The channel has been closed.";
    public const string RequestFailed = "The request has failed.";
    public const string ChannelNotConnected = "The channel is not connected.";
    public const string PortAlreadyForwarded = "The specified port is already forwarder.";
    public const string ForwardingHandleInvalid = "The specified forwarding hadle is no longer valid.";
    public const string CannotStartForwarding = "Unable to start port forwarding.";
    public const string CannotStartForwardingAlt = "Unable to start port forwarding.";
    public const string CannotChangeSessionParameters = "Cannot change parameters that are being used for a session.";
    public const string SessionClosedByRemote = "The session was closed by the remote connection end.";
    public const string InvalidSessionState = "Cannot perform requested operation in current session state.";
    public const string UnknownChannelPacket = "Packet for non-existent channel received.";
    public const string ServiceNotImplemented = "Requested service is not implemented.";
    /// <summary>
    /// The argument sits between "Unexpected" and "message", so formatting with "X" gives
    /// "Unexpected X message received.".
    /// </summary>
    public const string UnexpectedMessage = "Unexpected {0} message received.";
    public const string DuplicateNewKeys = "Duplicate SSH_MSG_NEWKEYS received.";
    public const string AlreadyConnected = "The session has already been connected.";
    public const string UnsupportedProtocolVersion = "Unsupported protocol version.";
    public const string WelcomeMessageTooLong = "Welcome message is too long.";
    public const string NoCommonAlgorithms = "The client and the server have no common algorithms.";
    public const string KeyExchangeFailed = "Key exchange failed.";
    public const string FingerprintRejected = "The fingerprint was rejected by the client.";
    public const string AlreadyAuthenticated = "Already authenticated.";
    public const string AuthenticationInProgress = "Authentication is already in progress.";
    public const string PasswordChangeRequired = "The user must change the password first.";
    /// <summary>
    /// The {0} value is wrapped in single quotes, so a list such as password,publickey appears as
    /// 'password,publickey'; the next two messages quote their argument the same way.
    /// </summary>
    public const string NoSuitableAuthenticationMethod = "No suitable authentication method is supported. Supported methods: '{0}'.";
    public const string AuthenticationMethodNotSupported = "Authentication method not supported. Supported methods: '{0}'.";
    public const string PartialAuthentication = "Authentication was partially successful, but server requires additional authentication with: '{0}'.";
    /// <summary>
    /// Two placeholders: {0} inside quotes and {1} after "pass", so formatting with "Code:" and 2
    /// yields "Authentication prompt 'Code:' (pass 2) cannot be answered programatically..."
    /// followed by the pointer to the AuthenticationRequest event.
    /// </summary>
    public const string PromptCannotBeAnswered = "Authentication prompt '{0}' (pass {1}) cannot be answered programatically. Use AuthenticationRequest event instead.";
    public const string AuthenticationCanceled = "Authentication canceled.";
    public const string KeyOrPasswordRequired = "Either private key or password must be specified.";
    public const string SendPacketError = "Error while sending packet.";
    public const string InvalidServerSignature = "Server signature is not valid.";
    public const string MissingAlgorithm = "Missing algorithm.";
    public const string UnsupportedHashAlgorithm = "Unsupported hash algorithm.";
    public const string InvalidBase64 = "Invalid Base-64 encoding.";
    public const string InvalidCredentials = "A supplied password or user name is incorrect.";
    public const string InformationNotAccepted = "Supplied information not accepted by the server.";
    public const string PublicKeyNotAccepted = "A supplied public key was not accepted by the server or the user name is incorrect.";
    public const string NewPasswordNotAcceptable = "The password was not changed because the new password was not acceptable.";
    public const string PasswordNotChanged = "The password has not been changed. Either password changing was not supported, or the old password was bad.";
    public const string PasswordChangedButAuthenticationFailed = "Password was changed but authentication was failed for another reason.";
    public const string UnsupportedSspiMechanism = "Unsupported SSPI mechanism.";
    public const string TargetHostRequired = "The target hostname needs to be specified.";
    public const string SspiAuthenticationFailed = "Authentication through SSPI failed.";
    public const string RsaOrDssRequired = "Either RSA or DSS has to be specified.";
    public const string InvalidDecoderState = "Invalid decoder state.";
    /// <summary>
    /// The argument is followed by " bytes.", so it takes a byte count: formatting with 40000
    /// yields "Received a packet that is too long - 40000 bytes."; SentPacketTooLong below is
    /// formatted the same way.
    /// </summary>
    public const string ReceivedPacketTooLong = "Received a packet that is too long - {0} bytes.";
    public const string SentPacketTooLong = "Attempt to send a packet that is too long - {0} bytes.";
    public const string InvalidPacket = "Received invalid packet.";
    public const string InvalidMac = "Message authentication code is invalid.";
    public const string OperationTimeout = "The operation was not completed within the specified time limit.";
    public const string FtpNotSupported = "ComponentPro SFTP does not support FTP or FTP/SSL protocol. Use ComponentPro FTP or FTP/SSL component instead.";
    public const string SessionClosedNotSsh = "The session was closed by the remote connection end. Make sure you are connecting to an SSH or SFTP server.";
    public const string WelcomeMessageTimeout = "Timeout exceeded while waiting for welcome message. Make sure you are connecting to an SSH or SFTP server.";
    public const string UnsupportedCompressionStream = "Unsupported compression stream.";
    public const string CompressionError = "Error while compressing data.";
    public const string DecompressionError = "Error while decompressing data.";
    public const string EmptyNewPassword = "New password cannot be empty.";
}
