/*
 * Holds one prompt and whether its answer is secret, both fixed at construction, plus a Response
 * that a handler sets.
 */
using System;

namespace ComponentPro.Net
{
	[Serializable]
	public class SshAuthenticationRequestItem
	{
		private string prompt;

		private string response;

		private bool isSecret;

		internal SshAuthenticationRequestItem(string prompt, bool isSecret)
		{
			this.prompt = prompt;
			this.isSecret = isSecret;
		}

		public string Prompt
		{
			get
			{
				return this.prompt;
			}
		}

		/// <summary>
		/// Stays null until assigned.
		/// </summary>
		public string Response
		{
			get
			{
				return this.response;
			}
			set
			{
				this.response = value;
			}
		}

		public bool IsSecret
		{
			get
			{
				return this.isSecret;
			}
		}
	}
}
