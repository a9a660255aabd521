/*
 * Drives a Kerberos client security context through the GSSAPI C library by P/Invoke. The
 * constructor maps the flags, imports the target name and, when given a password, acquires the
 * user's credentials. Initialize is then called repeatedly with the server's last token until it
 * reports completion, and after that GetMic can sign data with the context. Byte inputs are pinned
 * for each native call, output buffers are copied and released by TakeBuffer, and Check turns
 * error statuses into SspiException.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace ComponentPro.Security.Authentication
{
	internal enum SspiDirection
	{
		Inbound,
		Outbound
	}

	[Flags]
	internal enum SspiContextFlags
	{
		None = 0,
		Confidentiality = 0x10,
		Integrity = 0x10000
	}

	/// <summary>
	/// Thrown when a security context cannot be made or used.
	/// </summary>
	[Serializable]
	public class SspiException : Exception
	{
		public SspiException(string message) : base(message)
		{
		}
	}

	/// <summary>
	/// A client security context of a package. "Kerberos" runs over the system's GSSAPI library,
	/// libgssapi_krb5.so.2; "NTLM" has no provider here.
	/// </summary>
	internal class SspiContext : IDisposable
	{
		private const string Library = "libgssapi_krb5.so.2";
		/// <summary>
		/// These are GSS_C_MUTUAL_FLAG, GSS_C_CONF_FLAG and GSS_C_INTEG_FLAG of the GSSAPI C
		/// bindings; InitiateOnly is GSS_C_INITIATE, the credential usage.
		/// </summary>
		private const uint MutualFlag = 2;
		private const uint ConfidentialityFlag = 16;
		private const uint IntegrityFlag = 32;
		private const int InitiateOnly = 1;

		[StructLayout(LayoutKind.Sequential)]
		private struct GssBuffer
		{
			/// <summary>
			/// Matches gss_buffer_desc, a size_t length followed by a pointer, so both fields are
			/// pointer-sized.
			/// </summary>
			public IntPtr Length;
			public IntPtr Value;
		}

		[DllImport(Library)]
		private static extern uint gss_import_name(out uint minor, ref GssBuffer name, IntPtr nameType, out IntPtr output);
		[DllImport(Library)]
		private static extern uint gss_acquire_cred_with_password(out uint minor, IntPtr name, ref GssBuffer password, uint time, IntPtr mechanisms, int usage, out IntPtr credential, IntPtr actualMechanisms, IntPtr timeLeft);
		[DllImport(Library)]
		private static extern uint gss_init_sec_context(out uint minor, IntPtr credential, ref IntPtr context, IntPtr target, IntPtr mechanism, uint flags, uint time, IntPtr bindings, ref GssBuffer input, IntPtr actualMechanism, out GssBuffer output, out uint returnedFlags, IntPtr timeLeft);
		[DllImport(Library)]
		private static extern uint gss_get_mic(out uint minor, IntPtr context, uint qop, ref GssBuffer message, out GssBuffer token);
		[DllImport(Library)]
		private static extern uint gss_display_status(out uint minor, uint status, int statusType, IntPtr mechanism, ref uint messageContext, out GssBuffer text);
		[DllImport(Library)]
		private static extern uint gss_release_buffer(out uint minor, ref GssBuffer buffer);
		[DllImport(Library)]
		private static extern uint gss_release_name(out uint minor, ref IntPtr name);
		[DllImport(Library)]
		private static extern uint gss_release_cred(out uint minor, ref IntPtr credential);
		[DllImport(Library)]
		private static extern uint gss_delete_sec_context(out uint minor, ref IntPtr context, IntPtr token);

		/// <summary>
		/// Native handles where zero means none: GSS_C_NO_CREDENTIAL for the credential, so that
		/// the default credentials are used, and GSS_C_NO_CONTEXT before the first Initialize.
		/// </summary>
		private IntPtr target;
		private IntPtr credential;
		private IntPtr context;
		private readonly IntPtr mechanism;
		private readonly uint flags;

		/// <summary>
		/// Imports the target as a Kerberos principal name; with a password, gets the credentials of
		/// the user (the domain, when given, is the realm), else uses the default credentials.
		/// </summary>
		public SspiContext(string package, SspiDirection direction, string targetName, SspiContextFlags flags, string userName, string password, string domain)
		{
			if (package != "Kerberos")
			{
				throw new SspiException("The security package '" + package + "' is not available.");
			}
			this.mechanism = ReadOid("gss_mech_krb5");
			// Mutual authentication is always requested and the two options map to other bits; for
			// example, Integrity | Confidentiality gives 2 | 32 | 16 = 50.
			this.flags = MutualFlag | ((flags & SspiContextFlags.Integrity) != 0 ? IntegrityFlag : 0) |
				((flags & SspiContextFlags.Confidentiality) != 0 ? ConfidentialityFlag : 0);
			this.target = ImportName(targetName);
			if (password == null)
			{
				return;
			}
			IntPtr user = ImportName(domain == null ? userName : userName + "@" + domain);
			try
			{
				byte[] secret = Encoding.UTF8.GetBytes(password);
				GCHandle pin = GCHandle.Alloc(secret, GCHandleType.Pinned);
				try
				{
					GssBuffer buffer = ToBuffer(secret, pin);
					uint minor;
					// On success the credential handle is written straight into the field, which
					// Dispose later releases.
					Check(gss_acquire_cred_with_password(out minor, user, ref buffer, 0, IntPtr.Zero, InitiateOnly, out this.credential, IntPtr.Zero, IntPtr.Zero), minor);
				}
				finally
				{
					pin.Free();
				}
			}
			catch
			{
				// A constructor that throws leaves no object for the caller to dispose, so the
				// target name and any credential are released here before rethrowing.
				this.Dispose();
				throw;
			}
			finally
			{
				uint minor;
				// The user's name is needed only to acquire the credential, so it is released on
				// every path.
				gss_release_name(out minor, ref user);
			}
		}

		/// <summary>
		/// Takes the server's token (null at first) and gives the next token to send.
		/// </summary>
		public byte[] Initialize(byte[] serverToken, out bool complete)
		{
			// The first call passes a zero-length input buffer.
			byte[] input = serverToken ?? new byte[0];
			GCHandle pin = GCHandle.Alloc(input, GCHandleType.Pinned);
			try
			{
				GssBuffer buffer = ToBuffer(input, pin);
				uint minor;
				uint returnedFlags;
				GssBuffer output;
				// The context field goes by reference: the first call creates the context and
				// later calls continue it.
				uint major = gss_init_sec_context(out minor, this.credential, ref this.context, this.target, this.mechanism,
					this.flags, 0, IntPtr.Zero, ref buffer, IntPtr.Zero, out output, out returnedFlags, IntPtr.Zero);
				// The output token is copied and released before Check, so the native buffer is
				// freed even when the call failed.
				byte[] token = TakeBuffer(ref output);
				Check(major, minor);
				// Only GSS_S_COMPLETE (0) sets complete. GSS_S_CONTINUE_NEEDED (1) is a
				// supplementary bit that passes Check, so complete stays false and the caller
				// sends the token and calls again with the reply.
				complete = major == 0;
				return token;
			}
			finally
			{
				pin.Free();
			}
		}

		/// <summary>
		/// The message integrity code of the data.
		/// </summary>
		public byte[] GetMic(byte[] data)
		{
			GCHandle pin = GCHandle.Alloc(data, GCHandleType.Pinned);
			try
			{
				GssBuffer buffer = ToBuffer(data, pin);
				uint minor;
				GssBuffer token;
				// Uses the default quality of protection (0) and needs the context that Initialize
				// established.
				Check(gss_get_mic(out minor, this.context, 0, ref buffer, out token), minor);
				return TakeBuffer(ref token);
			}
			finally
			{
				pin.Free();
			}
		}

		public void Dispose()
		{
			uint minor;
			if (this.context != IntPtr.Zero)
			{
				gss_delete_sec_context(out minor, ref this.context, IntPtr.Zero);
			}
			if (this.credential != IntPtr.Zero)
			{
				gss_release_cred(out minor, ref this.credential);
			}
			if (this.target != IntPtr.Zero)
			{
				gss_release_name(out minor, ref this.target);
			}
		}

		/// <summary>
		/// The library exports its OID constants as pointers to gss_OID_desc.
		/// </summary>
		private static IntPtr ReadOid(string name)
		{
			return Marshal.ReadIntPtr(NativeLibrary.GetExport(NativeLibrary.Load(Library), name));
		}

		private static IntPtr ImportName(string name)
		{
			byte[] text = Encoding.UTF8.GetBytes(name);
			GCHandle pin = GCHandle.Alloc(text, GCHandleType.Pinned);
			try
			{
				GssBuffer buffer = ToBuffer(text, pin);
				uint minor;
				IntPtr output;
				Check(gss_import_name(out minor, ref buffer, ReadOid("GSS_KRB5_NT_PRINCIPAL_NAME"), out output), minor);
				return output;
			}
			finally
			{
				pin.Free();
			}
		}

		private static GssBuffer ToBuffer(byte[] data, GCHandle pin)
		{
			GssBuffer buffer = new GssBuffer();
			buffer.Length = (IntPtr)data.Length;
			buffer.Value = pin.AddrOfPinnedObject();
			return buffer;
		}

		private static byte[] TakeBuffer(ref GssBuffer buffer)
		{
			byte[] data = new byte[(int)buffer.Length];
			if (data.Length > 0)
			{
				Marshal.Copy(buffer.Value, data, 0, data.Length);
			}
			uint minor;
			gss_release_buffer(out minor, ref buffer);
			return data;
		}

		/// <summary>
		/// Throws an SspiException with the library's text for a major status that is an error.
		/// </summary>
		private static void Check(uint major, uint minor)
		{
			// Calling and routine errors sit in the upper 16 bits; the lower bits carry
			// supplementary information and are not failures.
			if ((major & 0xffff0000) == 0)
			{
				return;
			}
			StringBuilder text = new StringBuilder();
			// Status type 1 reads the text of the major code and type 2 that of the mechanism's
			// minor code, which is skipped when it is zero; a major error with minor 0 loops once.
			for (int statusType = 1; statusType <= (minor == 0 ? 1 : 2); statusType++)
			{
				uint messageContext = 0;
				do
				{
					uint ignored;
					GssBuffer message;
					if (gss_display_status(out ignored, statusType == 1 ? major : minor, statusType, IntPtr.Zero, ref messageContext, out message) != 0)
					{
						break;
					}
					text.Append(Encoding.UTF8.GetString(TakeBuffer(ref message))).Append(". ");
				} while (messageContext != 0);
			}
			throw new SspiException(text.ToString().TrimEnd());
		}
	}
}
