using System;

namespace ComponentPro.Security.Authentication
{
	internal enum c_WA
	{
		Inbound,
		Outbound
	}

	[Flags]
	internal enum c_VA
	{
		None = 0,
		Confidentiality = 0x10,
		Integrity = 0x10000
	}

	/// <summary>
	/// Thrown when a security context cannot be made or used.
	/// </summary>
	[Serializable]
	public class SspiException : Exception
	{
		public SspiException(string message) : base(message)
		{
		}
	}

	/// <summary>
	/// Placeholder until the GSSAPI issue is done: a security context of a package.
	/// </summary>
	internal class c_TA : IDisposable
	{
		public c_TA(string package, c_WA direction, string targetName, c_VA flags, string userName, string password, string domain)
		{
			throw new NotSupportedException();
		}

		public byte[] c_A3B(byte[] serverToken, out bool complete)
		{
			throw new NotSupportedException();
		}

		public byte[] c_J9B(byte[] data)
		{
			throw new NotSupportedException();
		}

		public void Dispose()
		{
		}
	}
}
