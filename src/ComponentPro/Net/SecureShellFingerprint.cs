/*
 * Keeps raw key bytes and hashes them into a fingerprint on request. The parameterless forms use
 * MD5, or SHA-1 when FIPS-only mode is on, and the overloads take a named algorithm. Both string
 * forms format the hash as lowercase hex pairs joined by colons.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using ComponentPro.Security;
using ComponentPro.Security.Certificates;

namespace ComponentPro.Net
{
	[Serializable]
	public class SecureShellFingerprint
	{
		internal readonly byte[] Key;

		private SecureShellFingerprint(byte[] key)
		{
			this.Key = key;
		}

		/// <summary>
		/// No hash is computed here; the bytes are kept as given and hashed only when ToArray or
		/// ToString is called.
		/// </summary>
		public static SecureShellFingerprint Compute(byte[] key)
		{
			if (key == null)
			{
				throw new ArgumentNullException("key");
			}
			return new SecureShellFingerprint(key);
		}

		public static SecureShellFingerprint FromBase64String(string encodedKey)
		{
			if (encodedKey == null)
			{
				throw new ArgumentNullException("encodedKey");
			}
			byte[] array;
			try
			{
				array = Convert.FromBase64String(encodedKey);
			}
			catch (FormatException)
			{
				// Malformed input comes out as an ArgumentException that names the parameter, not
				// as a FormatException.
				throw new ArgumentException("Invalid Base-64 encoding.", "encodedKey");
			}
			return new SecureShellFingerprint(array);
		}

		public byte[] ToArray()
		{
			if (!SecuritySettings.FipsAlgorithmsOnly)
			{
				return MD5.HashData(this.Key);
			}
			return SHA1.HashData(this.Key);
		}

		public override string ToString()
		{
			byte[] hash = this.ToArray();
			// For hash bytes AB 01, BitConverter gives "AB-01", which becomes "ab:01".
			return BitConverter.ToString(hash).ToLower(CultureInfo.InvariantCulture).Replace('-', ':');
		}

		public byte[] ToArray(HashAlgorithmType algorithm)
		{
			HashAlgorithm hashAlgorithm = null;
			// In FIPS-only mode MD5 is refused outright, and then only a type whose name ends in
			// CryptoServiceProvider passes the next check. A refused or null algorithm ends in an
			// ArgumentException.
			if (!SecuritySettings.FipsAlgorithmsOnly || algorithm != HashAlgorithmType.MD5)
			{
				hashAlgorithm = (SshCrypto.CreateAlgorithm(algorithm.ToString()) as HashAlgorithm);
			}
			if (SecuritySettings.FipsAlgorithmsOnly && hashAlgorithm != null && !hashAlgorithm.GetType().Name.EndsWith("CryptoServiceProvider"))
			{
				hashAlgorithm = null;
			}
			if (hashAlgorithm == null)
			{
				throw new ArgumentException("Unsupported hash algorithm.", "algorithm");
			}
			byte[] array = hashAlgorithm.ComputeHash(this.Key);
			hashAlgorithm.Clear();
			return array;
		}

		public string ToString(HashAlgorithmType algorithm)
		{
			byte[] hash = this.ToArray(algorithm);
			return BitConverter.ToString(hash).ToLower(CultureInfo.InvariantCulture).Replace('-', ':');
		}
	}
}
