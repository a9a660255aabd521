namespace ComponentPro.Security
{
	/// <summary>
	/// Settings shared by every session of the process.
	/// </summary>
	public static class SecuritySettings
	{
		private static bool fipsAlgorithmsOnly;

		/// <summary>
		/// When true, only algorithms that FIPS 140 allows are offered and used.
		/// </summary>
		public static bool FipsAlgorithmsOnly
		{
			get
			{
				return fipsAlgorithmsOnly;
			}
			set
			{
				fipsAlgorithmsOnly = value;
			}
		}
	}
}

namespace ComponentPro.Security.Certificates
{
	public enum HashAlgorithmType
	{
		MD5,
		SHA1
	}
}
