using System;

namespace ComponentPro.Net
{
	/// <summary>
	/// The exception thrown by a secure shell session. One made from a disconnect reason that did
	/// not come from the server asks the session to send that reason to the server (SendDisconnect).
	/// </summary>
	[Serializable]
	public class SshException : Exception
	{
		private readonly SshExceptionStatus status;

		private readonly DisconnectReason reason;

		private readonly bool remote;

		private readonly bool sendDisconnect;

		public SshException(SshExceptionStatus status, string message) : this(status, message, null)
		{
		}

		public SshException(SshExceptionStatus status, string message, Exception innerException) : base(message, innerException)
		{
			this.status = status;
		}

		internal SshException(DisconnectReason reason, string message) : this(reason, false, message, null)
		{
		}

		internal SshException(DisconnectReason reason, string message, Exception innerException) : this(reason, false, message, innerException)
		{
		}

		internal SshException(DisconnectReason reason, bool remote, string message) : this(reason, remote, message, null)
		{
		}

		internal SshException(DisconnectReason reason, bool remote, string message, Exception innerException) : base(message, innerException)
		{
			this.status = SshExceptionStatus.ProtocolError;
			this.reason = reason;
			this.remote = remote;
			this.sendDisconnect = !remote;
		}

		public SshExceptionStatus Status
		{
			get
			{
				return this.status;
			}
		}

		internal DisconnectReason Reason
		{
			get
			{
				return this.reason;
			}
		}

		/// <summary>
		/// True when the server ended the session with this reason.
		/// </summary>
		public bool Remote
		{
			get
			{
				return this.remote;
			}
		}

		internal bool SendDisconnect
		{
			get
			{
				return this.sendDisconnect;
			}
		}
	}

	/// <summary>
	/// Disconnect reason codes of RFC 4253 section 11.1.
	/// </summary>
	internal enum DisconnectReason
	{
		HostNotAllowedToConnect = 1,
		ProtocolError = 2,
		KeyExchangeFailed = 3,
		Reserved = 4,
		MacError = 5,
		CompressionError = 6,
		ServiceNotAvailable = 7,
		ProtocolVersionNotSupported = 8,
		HostKeyNotVerifiable = 9,
		ConnectionLost = 10,
		ByApplication = 11,
		TooManyConnections = 12,
		AuthCancelledByUser = 13,
		NoMoreAuthMethodsAvailable = 14,
		IllegalUserName = 15,
		AuthenticationFailed = NoMoreAuthMethodsAvailable
	}
}
