/*
 * Carries one banner string to event handlers; the value is fixed once built.
 */
using System;

namespace ComponentPro.Net
{
	[Serializable]
	public class BannerEventArgs : EventArgs
	{
		private readonly string banner;

		public string Banner
		{
			get
			{
				return this.banner;
			}
		}

		internal BannerEventArgs(string banner)
		{
			this.banner = banner;
		}
	}
}
