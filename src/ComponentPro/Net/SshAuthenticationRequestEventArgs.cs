/*
 * Presents one round of server prompts to handlers: a name, instructions and an item collection
 * built from the prompt and secret arrays. Handlers fill in item responses or set Cancel.
 */
using System;

namespace ComponentPro.Net
{
	[Serializable]
	public class SshAuthenticationRequestEventArgs : EventArgs
	{
		private readonly string name;

		private readonly string instructions;

		private bool cancel;

		private SshAuthenticationRequestItemCollection items;

		public string Name
		{
			get
			{
				return this.name;
			}
		}

		public string Instructions
		{
			get
			{
				return this.instructions;
			}
		}

		/// <summary>
		/// Starts false until a handler sets it.
		/// </summary>
		public bool Cancel
		{
			get
			{
				return this.cancel;
			}
			set
			{
				this.cancel = value;
			}
		}

		public SshAuthenticationRequestItemCollection Items
		{
			get
			{
				return this.items;
			}
		}

		internal SshAuthenticationRequestEventArgs(string name, string instructions, string[] prompts, bool[] secrets)
		{
			this.name = name;
			this.instructions = instructions;
			this.items = new SshAuthenticationRequestItemCollection(prompts, secrets);
		}
	}
}
