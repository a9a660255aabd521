using System.Threading;

namespace ComponentPro.Net
{
	/// <summary>
	/// Base of a client session: the server it talks to, the user, and an id for trace lines.
	/// </summary>
	internal abstract class c_AA
	{
		private static int lastId;

		private readonly int id = Interlocked.Increment(ref lastId);

		private string host;

		private int port;

		private string userName;

		public int c_HYB
		{
			get
			{
				return this.id;
			}
		}

		public string c_FYB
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

		public int c_GYB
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

		public string c_EYB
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
