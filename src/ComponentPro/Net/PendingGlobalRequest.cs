namespace ComponentPro.Net
{
	/// <summary>
	/// Tracks one request and its handler. IsCompleted turns true once either Complete overload runs.
	/// </summary>
	internal class PendingGlobalRequest
	{
		private readonly GlobalRequestMessage request;

		private readonly GlobalRequestType handler;

		private bool completed;

		private object[] results;

		public bool IsCompleted
		{
			get
			{
				return this.completed;
			}
		}

		public object[] Data
		{
			get
			{
				return this.results;
			}
		}

		public GlobalRequestMessage Request
		{
			get
			{
				return this.request;
			}
		}

		public GlobalRequestType RequestType
		{
			get
			{
				return this.handler;
			}
		}

		public PendingGlobalRequest(GlobalRequestMessage request, GlobalRequestType handler)
		{
			this.request = request;
			this.handler = handler;
		}

		public void Complete(RequestSuccessMessage response)
		{
			this.completed = true;
			this.results = response.Data;
		}

		/// <summary>
		/// Marks completion but leaves Data null.
		/// </summary>
		public void Complete()
		{
			this.completed = true;
		}
	}
}
