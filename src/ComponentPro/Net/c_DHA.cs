namespace ComponentPro.Net
{
	/// <summary>
	/// Tracks one request and its handler. c_HLQ turns true once either c_SBB overload runs.
	/// </summary>
	internal class c_DHA
	{
		private readonly c_AGA request;

		private readonly c_MGA handler;

		private bool completed;

		private object[] results;

		public bool c_HLQ
		{
			get
			{
				return this.completed;
			}
		}

		public object[] c_FXG
		{
			get
			{
				return this.results;
			}
		}

		public c_AGA c_FTD
		{
			get
			{
				return this.request;
			}
		}

		public c_MGA c_FJE
		{
			get
			{
				return this.handler;
			}
		}

		public c_DHA(c_AGA request, c_MGA handler)
		{
			this.request = request;
			this.handler = handler;
		}

		public void c_SBB(RequestSuccessMessage response)
		{
			this.completed = true;
			this.results = response.Data;
		}

		/// <summary>
		/// Marks completion but leaves c_FXG null.
		/// </summary>
		public void c_SBB()
		{
			this.completed = true;
		}
	}
}
