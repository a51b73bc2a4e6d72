#region namespace

using System.Diagnostics;

#endregion

namespace Calbevex.DCCM.Utilities
{
	/// <summary>
	/// Writes the log lines of the plug-in through <see cref="Trace"/>, to whatever listeners the host adds
	/// </summary>
	internal static class Log
	{
		/// <summary>
		/// Writes an information line
		/// </summary>
		/// <param name="message">The line</param>
		public static void WriteInformation(string message)
		{
			// Trace calls compile only when the TRACE symbol is defined; without it none of these
			// three methods writes anything.
			Trace.TraceInformation(message);
		}

		/// <summary>
		/// Writes a warning line
		/// </summary>
		/// <param name="message">The line</param>
		public static void WriteWarning(string message)
		{
			Trace.TraceWarning(message);
		}

		/// <summary>
		/// Writes an error line
		/// </summary>
		/// <param name="message">The line</param>
		public static void WriteError(string message)
		{
			Trace.TraceError(message);
		}
	}
}
