using System;

/// <summary>
/// Credentials plus an ordered mechanism list. The list is never null after construction, because
/// the default constructor calls SetMechanisms(null).
/// </summary>
internal class SspiCredentials : ICloneable
{
	internal const string NtlmOid = "1.3.6.1.4.1.311.2.2.10";

	internal const string KerberosOid = "1.2.840.113554.1.2.2";

	private string userName;

	private string domain;

	private string password;

	private string targetName;

	private SspiMechanism[] mechanisms;

	public SspiCredentials Clone()
	{
		SspiCredentials clone = new SspiCredentials(this.userName, this.password, this.domain);
		clone.targetName = this.targetName;
		// The array is shared with the clone. SetMechanisms replaces it rather than editing it, and
		// GetMechanisms hands out copies.
		clone.mechanisms = this.mechanisms;
		return clone;
	}

	object ICloneable.Clone()
	{
		return this.Clone();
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

	public string Domain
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

	public string Password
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

	public string TargetName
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
	/// Keeps the mechanism order. SspiMechanism.Ntlm maps to NtlmOid, and SspiMechanism.Kerberos or
	/// any other value maps to KerberosOid.
	/// </summary>
	internal string[] GetMechanismOids()
	{
		string[] oids = new string[this.mechanisms.Length];
		for (int i = 0; i < oids.Length; i++)
		{
			string oid;
			switch (this.mechanisms[i])
			{
			case SspiMechanism.Ntlm:
				oid = SspiCredentials.NtlmOid;
				break;
			case SspiMechanism.Kerberos:
			default:
				oid = SspiCredentials.KerberosOid;
				break;
			}
			oids[i] = oid;
		}
		return oids;
	}

	public SspiCredentials()
	{
		this.SetMechanisms(null);
	}

	public SspiCredentials(string userName, string password, string domain) : this()
	{
		this.userName = userName;
		this.domain = domain;
		this.password = password;
	}

	public SspiMechanism[] GetMechanisms()
	{
		return (SspiMechanism[])this.mechanisms.Clone();
	}

	/// <summary>
	/// Null or empty restores the default order, Kerberos then NTLM. An unknown value throws before
	/// anything changes, so the old list stays.
	/// </summary>
	public void SetMechanisms(params SspiMechanism[] mechanisms)
	{
		if (mechanisms == null || mechanisms.Length == 0)
		{
			this.mechanisms = new SspiMechanism[]
			{
				SspiMechanism.Kerberos,
				SspiMechanism.Ntlm
			};
			return;
		}
		foreach (SspiMechanism mechanism in mechanisms)
		{
			switch (mechanism)
			{
			case SspiMechanism.Ntlm:
				continue;
			case SspiMechanism.Kerberos:
				continue;
			}
			throw new ArgumentException("Unsupported SSPI mechanism.", "mechanisms");
		}
		// Copied so that later edits to the caller's array do not alter this list.
		this.mechanisms = (SspiMechanism[])mechanisms.Clone();
	}
}

/// <summary>
/// Single sign-on mechanisms.
/// </summary>
internal enum SspiMechanism
{
	Ntlm,
	Kerberos
}
