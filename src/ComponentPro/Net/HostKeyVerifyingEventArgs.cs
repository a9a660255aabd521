/*
 * Hands a server host key to event handlers in three forms (raw bytes, a string and an algorithm
 * name) and collects the handler's decision through Accept, which starts false.
 */
using System;

namespace ComponentPro.Net
{
	[Serializable]
	public class HostKeyVerifyingEventArgs : EventArgs
	{
		private bool accept;

		private readonly string hostKey;

		private readonly string hostKeyAlgorithm;

		private readonly byte[] hostKeyData;

		internal HostKeyVerifyingEventArgs(byte[] hostKeyData, string hostKey, string hostKeyAlgorithm)
		{
			this.hostKeyData = hostKeyData;
			this.hostKey = hostKey;
			this.hostKeyAlgorithm = hostKeyAlgorithm;
		}

		/// <summary>
		/// The array is returned by reference, not copied, so a handler that changes it changes the
		/// bytes the raiser holds.
		/// </summary>
		public byte[] HostKeyData
		{
			get
			{
				return this.hostKeyData;
			}
		}

		public string HostKey
		{
			get
			{
				return this.hostKey;
			}
		}

		public string HostKeyAlgorithm
		{
			get
			{
				return this.hostKeyAlgorithm;
			}
		}

		public bool Accept
		{
			get
			{
				return this.accept;
			}
			set
			{
				this.accept = value;
			}
		}
	}
}
