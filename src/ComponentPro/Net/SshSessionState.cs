using System;

namespace ComponentPro.Net
{
	/// <summary>
	/// The life of a session: connected, exchanging keys, ready for requests, ended.
	/// </summary>
	internal enum SshSessionState
	{
		Initial,
		Connected,
		KeyExchange,
		Ready,
		Terminated
	}

	[Flags]
	internal enum SshSessionOptions
	{
		None = 0,
		WaitForServerIdentification = 1,
		PasswordBeforePublicKey = 2
	}

	/// <summary>
	/// The queues of received packets a caller can wait on.
	/// </summary>
	internal enum PacketQueue
	{
		Transport,
		Authentication
	}

	/// <summary>
	/// The kinds of global request whose replies the session waits for.
	/// </summary>
	internal enum GlobalRequestType
	{
		ForwardPort,
		ForwardAnyPort,
		CancelForwarding
	}
}
