using System;

/// <summary>
/// Credentials plus an ordered mechanism list. The list is never null after construction, because
/// the default constructor calls c_QMQ(null).
/// </summary>
internal class c_AHA : ICloneable
{
	internal const string c_RMQ = "1.3.6.1.4.1.311.2.2.10";

	internal const string c_SMQ = "1.2.840.113554.1.2.2";

	private string userName;

	private string domain;

	private string password;

	private string targetName;

	private c_BHA[] mechanisms;

	public c_AHA Clone()
	{
		c_AHA clone = new c_AHA(this.userName, this.password, this.domain);
		clone.targetName = this.targetName;
		// The array is shared with the clone. c_QMQ replaces it rather than editing it, and c_VMQ
		// hands out copies.
		clone.mechanisms = this.mechanisms;
		return clone;
	}

	object ICloneable.Clone()
	{
		return this.Clone();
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

	public string c_CU
	{
		get
		{
			return this.domain;
		}
		set
		{
			this.domain = value;
		}
	}

	public string c_GZB
	{
		get
		{
			return this.password;
		}
		set
		{
			this.password = value;
		}
	}

	public string c_TMQ
	{
		get
		{
			return this.targetName;
		}
		set
		{
			this.targetName = value;
		}
	}

	/// <summary>
	/// Keeps the mechanism order. c_BHA.A maps to c_RMQ, and c_BHA.B or any other value maps to
	/// c_SMQ.
	/// </summary>
	internal string[] c_UMQ()
	{
		string[] oids = new string[this.mechanisms.Length];
		for (int i = 0; i < oids.Length; i++)
		{
			string oid;
			switch (this.mechanisms[i])
			{
			case c_BHA.A:
				oid = c_AHA.c_RMQ;
				break;
			case c_BHA.B:
			default:
				oid = c_AHA.c_SMQ;
				break;
			}
			oids[i] = oid;
		}
		return oids;
	}

	public c_AHA()
	{
		this.c_QMQ(null);
	}

	public c_AHA(string userName, string password, string domain) : this()
	{
		this.userName = userName;
		this.domain = domain;
		this.password = password;
	}

	public c_BHA[] c_VMQ()
	{
		return (c_BHA[])this.mechanisms.Clone();
	}

	/// <summary>
	/// Null or empty restores the default order, B then A. An unknown value throws before anything
	/// changes, so the old list stays.
	/// </summary>
	public void c_QMQ(params c_BHA[] mechanisms)
	{
		if (mechanisms == null || mechanisms.Length == 0)
		{
			this.mechanisms = new c_BHA[]
			{
				c_BHA.B,
				c_BHA.A
			};
			return;
		}
		foreach (c_BHA mechanism in mechanisms)
		{
			switch (mechanism)
			{
			case c_BHA.A:
				continue;
			case c_BHA.B:
				continue;
			}
			throw new ArgumentException("Unsupported SSPI mechanism.", "mechanisms");
		}
		// Copied so that later edits to the caller's array do not alter this list.
		this.mechanisms = (c_BHA[])mechanisms.Clone();
	}
}

/// <summary>
/// Single sign-on mechanisms: A is NTLM, B is Kerberos.
/// </summary>
internal enum c_BHA
{
	A,
	B
}
