using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using ComponentPro.Net;
using ComponentPro.Net.SecureShell;
using System.Runtime.CompilerServices;

/// <summary>
/// Socket-style wrapper over one channel of a c_QHA session. The channel stays null until a connect
/// call opens it or the second constructor supplies it.
/// </summary>
internal class c_YGA : c_Y
{
	private readonly c_QHA session;

	private c_XGA channel;

	private static readonly MethodInfo connectEndPointMethod;

	private static readonly MethodInfo connectHostMethod;

	internal c_YGA(c_QHA session)
	{
		this.session = session;
	}

	internal c_YGA(c_XGA channel)
	{
		// The session is taken from the channel, so both always refer to the same session.
		this.session = channel.c_E5D;
		this.channel = channel;
	}

	public c_X c_RXB
	{
		get
		{
			return this.session.c_AKQ();
		}
	}

	/// <summary>
	/// The value always comes from the session, and assignments have no effect.
	/// </summary>
	public int c_SXB
	{
		get
		{
			return this.session.c_SXB;
		}
		set
		{
		}
	}

	/// <summary>
	/// Keeps polling while no data is available. It polls only while the channel is in state
	/// ChannelState.Open and the session reports c_C0D, and returns 0 once either stops holding.
	/// </summary>
	public int c_TXB
	{
		get
		{
			while (true)
			{
				int available = this.channel.c_TXB;
				if (available > 0)
				{
					return available;
				}
				if (this.channel.c_MB != ChannelState.Open)
				{
					return 0;
				}
				if (!this.session.c_C0D)
				{
					break;
				}
				this.channel.c_C1D();
				this.channel.c_XIQ(false);
			}
			return 0;
		}
	}

	public bool c_UXB
	{
		get
		{
			if (this.channel == null)
			{
				return false;
			}
			// Reading c_TXB here can run the polling loop, which calls c_C1D and c_XIQ on the
			// channel.
			if (this.c_TXB > 0)
			{
				return true;
			}
			return this.channel.c_MB == ChannelState.Open;
		}
	}

	public EndPoint c_VXB
	{
		get
		{
			return null;
		}
	}

	public EndPoint c_WXB
	{
		get
		{
			return null;
		}
	}

	/// <summary>
	/// Unlike c_UXB, this reads the channel's count directly and never runs the polling loop.
	/// </summary>
	public SessionState c_QWB()
	{
		if (this.channel == null)
		{
			return SessionState.Disconnected;
		}
		if (this.channel.c_TXB > 0)
		{
			return SessionState.Connected;
		}
		if (this.channel.c_MB == ChannelState.Open)
		{
			return SessionState.Connected;
		}
		return SessionState.Disconnected;
	}

	public bool c_RWB(int microSeconds, c_W mode)
	{
		return this.channel.c_RWB(microSeconds, mode);
	}

	/// <summary>
	/// Only IPEndPoint is accepted. Other endpoint types throw before any channel is opened.
	/// </summary>
	public void c_TWB(EndPoint remoteEndPoint)
	{
		IPEndPoint endPoint = remoteEndPoint as IPEndPoint;
		if (endPoint == null)
		{
			throw new ArgumentException("Only IPEndPoint is supported at the moment.");
		}
		this.channel = this.session.c_BKQ(endPoint);
	}

	public void c_TWB(string host, int port)
	{
		this.channel = this.session.c_BKQ(host, port);
	}

	/// <summary>
	/// The endpoint is checked here, so a wrong type throws from this call and not from the end
	/// call.
	/// </summary>
	public IAsyncResult c_XWB(EndPoint remoteEndPoint, AsyncCallback callback, object state)
	{
		IPEndPoint endPoint = remoteEndPoint as IPEndPoint;
		if (endPoint == null)
		{
			throw new ArgumentException("Only IPEndPoint is supported at the moment.");
		}
		c_A asyncResult = new c_A(this, c_YGA.connectEndPointMethod, callback, state, new object[]
		{
			remoteEndPoint
		});
		asyncResult.c_QBB();
		return asyncResult;
	}

	public IAsyncResult c_XWB(string host, int port, AsyncCallback callback, object state)
	{
		c_A asyncResult = new c_A(this, c_YGA.connectHostMethod, callback, state, new object[]
		{
			host,
			port
		});
		asyncResult.c_QBB();
		return asyncResult;
	}

	public void c_YWB(IAsyncResult asyncResult)
	{
		c_YGA.EndInvoke(this, asyncResult, c_YGA.connectEndPointMethod);
	}

	public EndPoint c_AXB(c_Y socket)
	{
		throw new NotSupportedException("The method or operation is not implemented.");
	}

	public IAsyncResult c_CXB(c_Y socket, AsyncCallback callback, object state)
	{
		throw new NotSupportedException("The method or operation is not implemented.");
	}

	public EndPoint c_DXB(IAsyncResult asyncResult)
	{
		throw new NotSupportedException("The method or operation is not implemented.");
	}

	public c_Y c_EXB()
	{
		throw new NotSupportedException("The method or operation is not implemented.");
	}

	public IAsyncResult c_FXB(AsyncCallback callback, object state)
	{
		throw new NotSupportedException("The method or operation is not implemented.");
	}

	public c_Y c_GXB(IAsyncResult asyncResult)
	{
		throw new NotSupportedException("The method or operation is not implemented.");
	}

	/// <summary>
	/// socketFlags is ignored.
	/// </summary>
	public int c_HXB(byte[] buffer, int offset, int count, SocketFlags socketFlags)
	{
		if (this.channel == null)
		{
			throw new InvalidOperationException("Socket is not connected.");
		}
		return this.channel.c_HXB(buffer, offset, count);
	}

	public IAsyncResult c_KXB(byte[] buffer, int offset, int count, SocketFlags socketFlags, AsyncCallback callback, object state)
	{
		throw new NotSupportedException("The method or operation is not supported.");
	}

	public int c_MXB(IAsyncResult asyncResult)
	{
		throw new NotSupportedException("The method or operation is not supported.");
	}

	public int c_LXB(byte[] buffer, int offset, int count, SocketFlags socketFlags)
	{
		if (this.channel == null)
		{
			throw new InvalidOperationException("Socket is not connected.");
		}
		return this.channel.c_LXB(buffer, offset, count);
	}

	public IAsyncResult c_NXB(byte[] buffer, int offset, int count, SocketFlags socketFlags, AsyncCallback callback, object state)
	{
		throw new NotSupportedException("The method or operation is not implemented.");
	}

	public int c_OXB(IAsyncResult asyncResult)
	{
		throw new NotSupportedException("The method or operation is not implemented.");
	}

	/// <summary>
	/// Has no effect. Only c_AUB closes the channel.
	/// </summary>
	public void c_PXB(SocketShutdown how)
	{
	}

	public void c_AUB()
	{
		if (this.channel != null)
		{
			this.channel.c_AUB();
		}
	}

	/// <summary>
	/// An exception returned as the result is rethrown as a new SshException. An SshException keeps
	/// its Reason and Remote, any other gets c_GHA.ConnectionLost with Remote false, and the original becomes
	/// the inner exception.
	/// </summary>
	private static object EndInvoke(object target, IAsyncResult asyncResult, MethodInfo method)
	{
		c_A result = asyncResult as c_A;
		object returnValue = result.c_SBB(target, method);
		Exception exception = returnValue as Exception;
		if (exception != null)
		{
			SshException sshException = exception as SshException;
			if (sshException != null)
			{
				throw new SshException(sshException.Reason, sshException.Remote, exception.Message, exception);
			}
			throw new SshException(c_GHA.ConnectionLost, false, exception.Message, exception);
		}
		return returnValue;
	}

	/// <summary>
	/// Resolved once by name and parameter types, so public "c_TWB" methods with the (EndPoint)
	/// and (string, int) signatures must keep existing.
	/// </summary>
	static c_YGA()
	{
		c_YGA.connectEndPointMethod = typeof(c_YGA).GetMethod("c_TWB", new Type[]
		{
			typeof(EndPoint)
		});
		c_YGA.connectHostMethod = typeof(c_YGA).GetMethod("c_TWB", new Type[]
		{
			typeof(string),
			typeof(int)
		});
	}
}
