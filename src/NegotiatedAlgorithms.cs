/*
 * Records the algorithms agreed for an SSH session, separately for each direction, and renders
 * them as a one-line summary. All values come from the internal constructor, and no member here
 * changes them afterwards. The shared None instance holds default values for every field.
 */
using System;
using System.Text;
using ComponentPro.Net;
using System.Runtime.CompilerServices;

[Serializable]
internal class NegotiatedAlgorithms
{
	/// <summary>
	/// Built through the private constructor, so its enums hold their zero values, the cipher names
	/// are null, the key sizes are zero and both compression flags are false.
	/// </summary>
	internal static readonly NegotiatedAlgorithms None = new NegotiatedAlgorithms();

	private SshMacAlgorithm outgoingMac;

	private SshMacAlgorithm incomingMac;

	private SshEncryptionAlgorithm outgoingCipher;

	/// <summary>
	/// Kept apart from OutgoingCipher because ToString prints these names rather than the enum.
	/// </summary>
	private string outgoingCipherName;

	private SshEncryptionAlgorithm incomingCipher;

	private string incomingCipherName;

	private int outgoingKeySize;

	private int incomingKeySize;

	private bool outgoingCompression;

	private bool incomingCompression;

	private SshKeyExchangeAlgorithm keyExchangeAlgorithm;

	private SshHostKeyAlgorithm hostKeyAlgorithm;

	public SshMacAlgorithm OutgoingMac
	{
		get
		{
			return this.outgoingMac;
		}
	}

	public SshEncryptionAlgorithm OutgoingCipher
	{
		get
		{
			return this.outgoingCipher;
		}
	}

	public SshMacAlgorithm IncomingMac
	{
		get
		{
			return this.incomingMac;
		}
	}

	public SshEncryptionAlgorithm IncomingCipher
	{
		get
		{
			return this.incomingCipher;
		}
	}

	public SshKeyExchangeAlgorithm KeyExchangeAlgorithm
	{
		get
		{
			return this.keyExchangeAlgorithm;
		}
	}

	public SshHostKeyAlgorithm HostKeyAlgorithm
	{
		get
		{
			return this.hostKeyAlgorithm;
		}
	}

	public bool OutgoingCompression
	{
		get
		{
			return this.outgoingCompression;
		}
	}

	public bool IncomingCompression
	{
		get
		{
			return this.incomingCompression;
		}
	}

	public override string ToString()
	{
		StringBuilder stringBuilder = new StringBuilder();
		stringBuilder.Append("SSH 2.0, ");
		// The two Diffie-Hellman group members get hand-written spellings; any other value falls
		// back to the enum's own ToString text.
		switch (this.keyExchangeAlgorithm)
		{
		case SshKeyExchangeAlgorithm.DiffieHellmanGroup14SHA1:
			stringBuilder.Append("Diffie-Hellman-Group14-SHA1");
			break;
		case SshKeyExchangeAlgorithm.DiffieHellmanGroup1SHA1:
			stringBuilder.Append("Diffie-Hellman-Group1-SHA1");
			break;
		default:
			stringBuilder.Append(this.keyExchangeAlgorithm);
			break;
		}
		stringBuilder.Append(", ");
		switch (this.hostKeyAlgorithm)
		{
		case SshHostKeyAlgorithm.RSA:
			stringBuilder.Append("RSA");
			break;
		case SshHostKeyAlgorithm.DSS:
			stringBuilder.Append("DSS");
			break;
		default:
			stringBuilder.Append(this.hostKeyAlgorithm);
			break;
		}
		stringBuilder.Append(", ");
		// For None both names are null, StringBuilder appends nothing for them, and this part
		// reads just "/".
		stringBuilder.Append(this.outgoingCipherName);
		stringBuilder.Append("/");
		stringBuilder.Append(this.incomingCipherName);
		stringBuilder.Append(", ");
		// The MAC values print through the enum's ToString, not through a hand-written name.
		stringBuilder.Append(this.outgoingMac);
		stringBuilder.Append("/");
		stringBuilder.Append(this.incomingMac);
		// The compression part appears only when at least one direction compresses; outgoing true
		// with incoming false adds ", ZLIB/NONE".
		if (this.outgoingCompression || this.incomingCompression)
		{
			stringBuilder.Append(", ");
			stringBuilder.Append(this.outgoingCompression ? "ZLIB" : "NONE");
			stringBuilder.Append("/");
			stringBuilder.Append(this.incomingCompression ? "ZLIB" : "NONE");
		}
		return stringBuilder.ToString();
	}

	private NegotiatedAlgorithms()
	{
	}

	/// <summary>
	/// Stores each argument as passed, with no validation, so null names or a name that does not
	/// match its cipher enum go through unchanged.
	/// </summary>
	internal NegotiatedAlgorithms(SshMacAlgorithm outgoingMac, SshMacAlgorithm incomingMac, SshEncryptionAlgorithm outgoingCipher, string outgoingCipherName, SshEncryptionAlgorithm incomingCipher, string incomingCipherName, SshKeyExchangeAlgorithm keyExchangeAlgorithm, SshHostKeyAlgorithm hostKeyAlgorithm, int outgoingKeySize, int incomingKeySize, bool outgoingCompression, bool incomingCompression)
	{
		this.outgoingMac = outgoingMac;
		this.outgoingCipher = outgoingCipher;
		this.outgoingCipherName = outgoingCipherName;
		this.incomingMac = incomingMac;
		this.incomingCipher = incomingCipher;
		this.incomingCipherName = incomingCipherName;
		this.keyExchangeAlgorithm = keyExchangeAlgorithm;
		this.hostKeyAlgorithm = hostKeyAlgorithm;
		this.outgoingKeySize = outgoingKeySize;
		this.incomingKeySize = incomingKeySize;
		this.outgoingCompression = outgoingCompression;
		this.incomingCompression = incomingCompression;
	}
}
