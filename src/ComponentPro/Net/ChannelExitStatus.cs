namespace ComponentPro.Net
{
	internal class ChannelExitStatus
	{
		private int exitStatus;

		private string signalName;

		private bool coreDumped;

		private string errorMessage;

		public long ExitCode
		{
			get
			{
				return this.exitStatus;
			}
		}

		public string SignalName
		{
			get
			{
				return this.signalName;
			}
		}

		public bool CoreDumped
		{
			get
			{
				return this.coreDumped;
			}
		}

		public string ErrorMessage
		{
			get
			{
				return this.errorMessage;
			}
		}

		/// <summary>
		/// The uint is cast to int, so values above int.MaxValue wrap negative. For example,
		/// 4294967295 becomes -1, and ExitCode then reports -1 as a long.
		/// </summary>
		internal void SetExitStatus(uint exitStatus)
		{
			this.exitStatus = (int)exitStatus;
		}

		/// <summary>
		/// Signal name, core flag and message are always set together in one call.
		/// </summary>
		internal void SetExitSignal(string signalName, bool coreDumped, string errorMessage)
		{
			this.signalName = signalName;
			this.coreDumped = coreDumped;
			this.errorMessage = errorMessage;
		}

		internal ChannelExitStatus()
		{
		}
	}
}
