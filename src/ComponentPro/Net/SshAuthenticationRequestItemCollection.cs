using System;
using System.Collections;

namespace ComponentPro.Net
{
	/// <summary>
	/// The prompts of one keyboard-interactive request, in the server's order.
	/// </summary>
	[Serializable]
	public class SshAuthenticationRequestItemCollection : IEnumerable
	{
		private readonly SshAuthenticationRequestItem[] items;

		public SshAuthenticationRequestItemCollection(string[] prompts, bool[] secrets)
		{
			this.items = new SshAuthenticationRequestItem[prompts.Length];
			for (int i = 0; i < prompts.Length; i++)
			{
				this.items[i] = new SshAuthenticationRequestItem(prompts[i], secrets[i]);
			}
		}

		public int Count
		{
			get
			{
				return this.items.Length;
			}
		}

		public SshAuthenticationRequestItem this[int index]
		{
			get
			{
				return this.items[index];
			}
		}

		public IEnumerator GetEnumerator()
		{
			return this.items.GetEnumerator();
		}

		/// <summary>
		/// The responses, in the order of the prompts.
		/// </summary>
		internal string[] GetResponses()
		{
			string[] responses = new string[this.items.Length];
			for (int i = 0; i < responses.Length; i++)
			{
				responses[i] = this.items[i].Response ?? "";
			}
			return responses;
		}
	}
}
