using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using ComponentPro.Net;
using ComponentPro.Net.SecureShell;
using System.Runtime.CompilerServices;

/// <summary>
/// Socket-style wrapper over one channel of an SshSession. The channel stays null until a connect
/// call opens it or the second constructor supplies it.
/// </summary>
internal class ChannelSocket : ISocket
{
	private readonly SshSession session;

	private SshChannel channel;

	private static readonly MethodInfo connectEndPointMethod;

	private static readonly MethodInfo connectHostMethod;

	internal ChannelSocket(SshSession session)
	{
		this.session = session;
	}

	internal ChannelSocket(SshChannel channel)
	{
		// The session is taken from the channel, so both always refer to the same session.
		this.session = channel.Session;
		this.channel = channel;
	}

	public ISocketFactory SocketFactory
	{
		get
		{
			return this.session.GetSocketFactory();
		}
	}

	/// <summary>
	/// The value always comes from the session, and assignments have no effect.
	/// </summary>
	public int Timeout
	{
		get
		{
			return this.session.Timeout;
		}
		set
		{
		}
	}

	/// <summary>
	/// Keeps polling while no data is available. It polls only while the channel is in state
	/// ChannelState.Open and the session reports HasReceivedData, and returns 0 once either stops
	/// holding.
	/// </summary>
	public int Available
	{
		get
		{
			while (true)
			{
				int available = this.channel.Available;
				if (available > 0)
				{
					return available;
				}
				if (this.channel.State != ChannelState.Open)
				{
					return 0;
				}
				if (!this.session.HasReceivedData)
				{
					break;
				}
				this.channel.StartWait();
				this.channel.Pump(false);
			}
			return 0;
		}
	}

	public bool Connected
	{
		get
		{
			if (this.channel == null)
			{
				return false;
			}
			// Reading Available here can run the polling loop, which calls StartWait and Pump on the
			// channel.
			if (this.Available > 0)
			{
				return true;
			}
			return this.channel.State == ChannelState.Open;
		}
	}

	public EndPoint LocalEndPoint
	{
		get
		{
			return null;
		}
	}

	public EndPoint RemoteEndPoint
	{
		get
		{
			return null;
		}
	}

	/// <summary>
	/// Unlike Connected, this reads the channel's count directly and never runs the polling loop.
	/// </summary>
	public SessionState GetState()
	{
		if (this.channel == null)
		{
			return SessionState.Disconnected;
		}
		if (this.channel.Available > 0)
		{
			return SessionState.Connected;
		}
		if (this.channel.State == ChannelState.Open)
		{
			return SessionState.Connected;
		}
		return SessionState.Disconnected;
	}

	public bool Poll(int microSeconds, SelectMode mode)
	{
		return this.channel.Poll(microSeconds, mode);
	}

	/// <summary>
	/// Only IPEndPoint is accepted. Other endpoint types throw before any channel is opened.
	/// </summary>
	public void Connect(EndPoint remoteEndPoint)
	{
		IPEndPoint endPoint = remoteEndPoint as IPEndPoint;
		if (endPoint == null)
		{
			throw new ArgumentException("Only IPEndPoint is supported at the moment.");
		}
		this.channel = this.session.OpenDirectTcpIp(endPoint);
	}

	public void Connect(string host, int port)
	{
		this.channel = this.session.OpenDirectTcpIp(host, port);
	}

	/// <summary>
	/// The endpoint is checked here, so a wrong type throws from this call and not from the end
	/// call.
	/// </summary>
	public IAsyncResult BeginConnect(EndPoint remoteEndPoint, AsyncCallback callback, object state)
	{
		IPEndPoint endPoint = remoteEndPoint as IPEndPoint;
		if (endPoint == null)
		{
			throw new ArgumentException("Only IPEndPoint is supported at the moment.");
		}
		AsyncMethodResult asyncResult = new AsyncMethodResult(this, ChannelSocket.connectEndPointMethod, callback, state, new object[]
		{
			remoteEndPoint
		});
		asyncResult.Start();
		return asyncResult;
	}

	public IAsyncResult BeginConnect(string host, int port, AsyncCallback callback, object state)
	{
		AsyncMethodResult asyncResult = new AsyncMethodResult(this, ChannelSocket.connectHostMethod, callback, state, new object[]
		{
			host,
			port
		});
		asyncResult.Start();
		return asyncResult;
	}

	public void EndConnect(IAsyncResult asyncResult)
	{
		ChannelSocket.EndInvoke(this, asyncResult, ChannelSocket.connectEndPointMethod);
	}

	public EndPoint Bind(ISocket socket)
	{
		throw new NotSupportedException("The method or operation is not implemented.");
	}

	public IAsyncResult BeginBind(ISocket socket, AsyncCallback callback, object state)
	{
		throw new NotSupportedException("The method or operation is not implemented.");
	}

	public EndPoint EndBind(IAsyncResult asyncResult)
	{
		throw new NotSupportedException("The method or operation is not implemented.");
	}

	public ISocket Accept()
	{
		throw new NotSupportedException("The method or operation is not implemented.");
	}

	public IAsyncResult BeginAccept(AsyncCallback callback, object state)
	{
		throw new NotSupportedException("The method or operation is not implemented.");
	}

	public ISocket EndAccept(IAsyncResult asyncResult)
	{
		throw new NotSupportedException("The method or operation is not implemented.");
	}

	/// <summary>
	/// socketFlags is ignored.
	/// </summary>
	public int Send(byte[] buffer, int offset, int count, SocketFlags socketFlags)
	{
		if (this.channel == null)
		{
			throw new InvalidOperationException("Socket is not connected.");
		}
		return this.channel.Send(buffer, offset, count);
	}

	public IAsyncResult BeginSend(byte[] buffer, int offset, int count, SocketFlags socketFlags, AsyncCallback callback, object state)
	{
		throw new NotSupportedException("The method or operation is not supported.");
	}

	public int EndSend(IAsyncResult asyncResult)
	{
		throw new NotSupportedException("The method or operation is not supported.");
	}

	public int Receive(byte[] buffer, int offset, int count, SocketFlags socketFlags)
	{
		if (this.channel == null)
		{
			throw new InvalidOperationException("Socket is not connected.");
		}
		return this.channel.Receive(buffer, offset, count);
	}

	public IAsyncResult BeginReceive(byte[] buffer, int offset, int count, SocketFlags socketFlags, AsyncCallback callback, object state)
	{
		throw new NotSupportedException("The method or operation is not implemented.");
	}

	public int EndReceive(IAsyncResult asyncResult)
	{
		throw new NotSupportedException("The method or operation is not implemented.");
	}

	/// <summary>
	/// Has no effect. Only Close closes the channel.
	/// </summary>
	public void Shutdown(SocketShutdown how)
	{
	}

	public void Close()
	{
		if (this.channel != null)
		{
			this.channel.Close();
		}
	}

	/// <summary>
	/// An exception returned as the result is rethrown as a new SshException. An SshException keeps
	/// its Reason and Remote, any other gets DisconnectReason.ConnectionLost with Remote false, and
	/// the original becomes the inner exception.
	/// </summary>
	private static object EndInvoke(object target, IAsyncResult asyncResult, MethodInfo method)
	{
		AsyncMethodResult result = asyncResult as AsyncMethodResult;
		object returnValue = result.End(target, method);
		Exception exception = returnValue as Exception;
		if (exception != null)
		{
			SshException sshException = exception as SshException;
			if (sshException != null)
			{
				throw new SshException(sshException.Reason, sshException.Remote, exception.Message, exception);
			}
			throw new SshException(DisconnectReason.ConnectionLost, false, exception.Message, exception);
		}
		return returnValue;
	}

	/// <summary>
	/// Resolved once by name and parameter types, so public "Connect" methods with the (EndPoint)
	/// and (string, int) signatures must keep existing.
	/// </summary>
	static ChannelSocket()
	{
		ChannelSocket.connectEndPointMethod = typeof(ChannelSocket).GetMethod("Connect", new Type[]
		{
			typeof(EndPoint)
		});
		ChannelSocket.connectHostMethod = typeof(ChannelSocket).GetMethod("Connect", new Type[]
		{
			typeof(string),
			typeof(int)
		});
	}
}
