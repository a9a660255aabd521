/*
 * Defines the byte-stream socket that sessions work over and a factory for it. TcpSocket
 * implements it by delegating to a System.Net.Sockets.Socket, which each Connect call creates
 * anew. A TcpSocket made with the parameterless constructor has no socket until Connect runs.
 * Until then Send, Receive, Poll and the endpoint properties need a socket, while GetState,
 * Connected and Close check for null.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace ComponentPro.Net
{
	/// <summary>
	/// A connected stream of bytes: a TCP socket, or a channel of another session.
	/// </summary>
	internal interface ISocket
	{
		void Connect(string host, int port);

		void Connect(EndPoint remoteEndPoint);

		int Send(byte[] buffer, int offset, int count, SocketFlags socketFlags);

		int Receive(byte[] buffer, int offset, int count, SocketFlags socketFlags);

		bool Poll(int microSeconds, SelectMode mode);

		SessionState GetState();

		void Close();

		EndPoint RemoteEndPoint { get; }

		EndPoint LocalEndPoint { get; }

		bool Connected { get; }
	}

	/// <summary>
	/// Makes sockets.
	/// </summary>
	internal interface ISocketFactory
	{
		ISocket CreateSocket();
	}

	/// <summary>
	/// ISocket over a TCP socket.
	/// </summary>
	internal class TcpSocket : ISocket
	{
		private Socket socket;

		public TcpSocket()
		{
		}

		public TcpSocket(Socket socket)
		{
			this.socket = socket;
		}

		public void Connect(string host, int port)
		{
			// This Socket constructor makes a dual-mode socket where IPv6 is available, so a host
			// name that resolves to IPv4 or IPv6 can connect.
			this.socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
			this.socket.Connect(host, port);
		}

		public void Connect(EndPoint remoteEndPoint)
		{
			// The socket's address family follows the end point; for example, an IPv4 address
			// needs an InterNetwork socket.
			this.socket = new Socket(remoteEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
			this.socket.Connect(remoteEndPoint);
		}

		public int Send(byte[] buffer, int offset, int count, SocketFlags socketFlags)
		{
			return this.socket.Send(buffer, offset, count, socketFlags);
		}

		public int Receive(byte[] buffer, int offset, int count, SocketFlags socketFlags)
		{
			return this.socket.Receive(buffer, offset, count, socketFlags);
		}

		public bool Poll(int microSeconds, SelectMode mode)
		{
			return this.socket.Poll(microSeconds, mode);
		}

		public SessionState GetState()
		{
			// Socket.Connected reflects the state as of the last I/O operation, so a dropped peer
			// shows up only after a send or receive.
			return this.socket != null && this.socket.Connected ? SessionState.Connected : SessionState.Disconnected;
		}

		public void Close()
		{
			if (this.socket != null)
			{
				this.socket.Close();
			}
		}

		public EndPoint RemoteEndPoint
		{
			get
			{
				return this.socket.RemoteEndPoint;
			}
		}

		public EndPoint LocalEndPoint
		{
			get
			{
				return this.socket.LocalEndPoint;
			}
		}

		public bool Connected
		{
			get
			{
				return this.socket != null && this.socket.Connected;
			}
		}
	}
}
