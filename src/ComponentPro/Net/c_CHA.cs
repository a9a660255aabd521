namespace ComponentPro.Net
{
	internal class c_CHA
	{
		private int exitStatus;

		private string signalName;

		private bool coreDumped;

		private string errorMessage;

		public long c_CLQ
		{
			get
			{
				return this.exitStatus;
			}
		}

		public string c_DLQ
		{
			get
			{
				return this.signalName;
			}
		}

		public bool c_ELQ
		{
			get
			{
				return this.coreDumped;
			}
		}

		public string c_SVI
		{
			get
			{
				return this.errorMessage;
			}
		}

		/// <summary>
		/// The uint is cast to int, so values above int.MaxValue wrap negative. For example,
		/// 4294967295 becomes -1, and c_CLQ then reports -1 as a long.
		/// </summary>
		internal void c_VFQ(uint exitStatus)
		{
			this.exitStatus = (int)exitStatus;
		}

		/// <summary>
		/// Signal name, core flag and message are always set together in one call.
		/// </summary>
		internal void c_ZFQ(string signalName, bool coreDumped, string errorMessage)
		{
			this.signalName = signalName;
			this.coreDumped = coreDumped;
			this.errorMessage = errorMessage;
		}

		internal c_CHA()
		{
		}
	}
}
