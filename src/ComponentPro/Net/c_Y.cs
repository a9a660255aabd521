using System;
using System.Net;
using System.Net.Sockets;

namespace ComponentPro.Net
{
	/// <summary>
	/// A connected stream of bytes: a TCP socket, or a channel of another session.
	/// </summary>
	internal interface c_Y
	{
		void c_TWB(string host, int port);

		void c_TWB(EndPoint remoteEndPoint);

		int c_HXB(byte[] buffer, int offset, int count, SocketFlags socketFlags);

		int c_LXB(byte[] buffer, int offset, int count, SocketFlags socketFlags);

		bool c_RWB(int microSeconds, c_W mode);

		SessionState c_QWB();

		void c_AUB();

		EndPoint c_WXB { get; }

		EndPoint c_VXB { get; }

		bool c_UXB { get; }
	}

	/// <summary>
	/// Makes sockets.
	/// </summary>
	internal interface c_X
	{
		c_Y c_PWB();
	}

	/// <summary>
	/// c_Y over a TCP socket.
	/// </summary>
	internal class c_MA : c_Y
	{
		private Socket socket;

		public c_MA()
		{
		}

		public c_MA(Socket socket)
		{
			this.socket = socket;
		}

		public void c_TWB(string host, int port)
		{
			this.socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
			this.socket.Connect(host, port);
		}

		public void c_TWB(EndPoint remoteEndPoint)
		{
			this.socket = new Socket(remoteEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
			this.socket.Connect(remoteEndPoint);
		}

		public int c_HXB(byte[] buffer, int offset, int count, SocketFlags socketFlags)
		{
			return this.socket.Send(buffer, offset, count, socketFlags);
		}

		public int c_LXB(byte[] buffer, int offset, int count, SocketFlags socketFlags)
		{
			return this.socket.Receive(buffer, offset, count, socketFlags);
		}

		public bool c_RWB(int microSeconds, c_W mode)
		{
			return this.socket.Poll(microSeconds, SelectMode.SelectRead);
		}

		public SessionState c_QWB()
		{
			return this.socket != null && this.socket.Connected ? SessionState.Connected : SessionState.Disconnected;
		}

		public void c_AUB()
		{
			if (this.socket != null)
			{
				this.socket.Close();
			}
		}

		public EndPoint c_WXB
		{
			get
			{
				return this.socket.RemoteEndPoint;
			}
		}

		public EndPoint c_VXB
		{
			get
			{
				return this.socket.LocalEndPoint;
			}
		}

		public bool c_UXB
		{
			get
			{
				return this.socket != null && this.socket.Connected;
			}
		}
	}
}
