using System;
using System.Diagnostics;

namespace ComponentPro.Diagnostics
{
	/// <summary>
	/// Writes the library's trace lines to the "SecureShell" TraceSource.
	/// </summary>
	internal static class XTrace
	{
		private static readonly TraceSource source = new TraceSource("SecureShell", SourceLevels.Off);

		public static void WriteLine(object context, object sender, TraceEventType eventType, int id, string message, string category)
		{
			WriteLine(context, sender, eventType, id, message, category, null, 0, 0);
		}

		/// <summary>
		/// The data, when given, follows the message as hex.
		/// </summary>
		public static void WriteLine(object context, object sender, TraceEventType eventType, int id, string message, string category, byte[] data, int offset, int count)
		{
			if (!source.Switch.ShouldTrace(eventType))
				return;
			if (data != null && count > 0)
				message += BitConverter.ToString(data, offset, count);
			source.TraceEvent(eventType, id, "{0}: {1}", category, message);
		}
	}
}
