using System;
using System.Reflection;
using System.Threading;

/// <summary>
/// Runs a method of a target on the thread pool for a Begin/End pair. The end call returns the
/// method's result, or the exception it threw.
/// </summary>
internal class AsyncMethodResult : IAsyncResult
{
	private readonly object target;

	private readonly MethodInfo method;

	private readonly AsyncCallback callback;

	private readonly object state;

	private readonly object[] args;

	private readonly ManualResetEvent done = new ManualResetEvent(false);

	private object result;

	private bool completed;

	public AsyncMethodResult(object target, MethodInfo method, AsyncCallback callback, object state, object[] args)
	{
		this.target = target;
		this.method = method;
		this.callback = callback;
		this.state = state;
		this.args = args;
	}

	public void Start()
	{
		ThreadPool.QueueUserWorkItem(delegate
		{
			try
			{
				this.result = this.method.Invoke(this.target, this.args);
			}
			catch (TargetInvocationException e)
			{
				this.result = e.InnerException;
			}
			catch (Exception e)
			{
				this.result = e;
			}
			this.completed = true;
			this.done.Set();
			if (this.callback != null)
			{
				this.callback(this);
			}
		});
	}

	/// <summary>
	/// Waits for the call to finish.
	/// </summary>
	public object End(object target, MethodInfo method)
	{
		this.done.WaitOne();
		return this.result;
	}

	public object AsyncState
	{
		get
		{
			return this.state;
		}
	}

	public WaitHandle AsyncWaitHandle
	{
		get
		{
			return this.done;
		}
	}

	public bool CompletedSynchronously
	{
		get
		{
			return false;
		}
	}

	public bool IsCompleted
	{
		get
		{
			return this.completed;
		}
	}
}
