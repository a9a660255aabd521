using System.Threading;

namespace ComponentPro.Net
{
	/// <summary>
	/// Base of a client session: the server it talks to, the user, and an id for trace lines.
	/// </summary>
	internal abstract class SessionBase
	{
		private static int lastId;

		private readonly int id = Interlocked.Increment(ref lastId);

		private string host;

		private int port;

		private string userName;

		public int Id
		{
			get
			{
				return this.id;
			}
		}

		public string Host
		{
			get
			{
				return this.host;
			}
			set
			{
				this.host = value;
			}
		}

		public int Port
		{
			get
			{
				return this.port;
			}
			set
			{
				this.port = value;
			}
		}

		public string UserName
		{
			get
			{
				return this.userName;
			}
			set
			{
				this.userName = value;
			}
		}
	}
}
