using System;

namespace ComponentPro.Net
{
	/// <summary>
	/// The life of a session: connected, exchanging keys, ready for requests, ended.
	/// </summary>
	internal enum c_HHA
	{
		Initial,
		Connected,
		KeyExchange,
		Ready,
		Terminated
	}

	[Flags]
	internal enum c_FHA
	{
		None = 0,
		WaitForServerIdentification = 1,
		PasswordBeforePublicKey = 2
	}

	/// <summary>
	/// The queues of received packets a caller can wait on.
	/// </summary>
	internal enum c_IHA
	{
		Transport,
		Authentication
	}

	/// <summary>
	/// What a socket poll waits for.
	/// </summary>
	internal enum c_W
	{
		Receive
	}

	/// <summary>
	/// The kinds of global request whose replies the session waits for.
	/// </summary>
	internal enum c_MGA
	{
		ForwardPort,
		ForwardAnyPort,
		CancelForwarding
	}
}
