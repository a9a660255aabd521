/*
 * Records the address and port of one forwarding as an immutable pair, both set once by the
 * internal constructor.
 */
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;

namespace ComponentPro.Net
{
	public class SshForwardingHandle
	{
		private readonly string address;

		private readonly int port;

		public string Address
		{
			get
			{
				return this.address;
			}
		}

		public int Port
		{
			get
			{
				return this.port;
			}
		}

		internal SshForwardingHandle(string address, int port)
		{
			this.address = address;
			this.port = port;
		}
	}
}
