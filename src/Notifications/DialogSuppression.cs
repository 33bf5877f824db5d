using System;

namespace BrataDex.Notifications
{
	/// <summary>
	/// Decides whether a dialog is suppressed by the environment.
	/// </summary>
	/// <remarks>
	/// The environment variable suppresses it when set to "1", "true" or "yes", in any letter case.
	/// </remarks>
	internal static class DialogSuppression
	{
		private const string EnvironmentVariable = "BRATADEX_SUPPRESS_DIALOG";

		public static bool IsSuppressedByEnvironment()
		{
			string raw;
			try
			{
				raw = Environment.GetEnvironmentVariable(EnvironmentVariable);
			}
			catch (Exception)
			{
				return false;
			}
			// An unset or empty variable means the dialog is shown. Surrounding spaces are not
			// trimmed, so " 1" does not suppress it.
			if (string.IsNullOrEmpty(raw))
				return false;
			return string.Equals(raw, "1", StringComparison.OrdinalIgnoreCase)
				|| string.Equals(raw, "true", StringComparison.OrdinalIgnoreCase)
				|| string.Equals(raw, "yes", StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// The gate every window asks. Mono reports UserInteractive as false even with a display,
		/// so there a set DISPLAY counts as an interactive session.
		/// </summary>
		public static bool IsInteractiveSession()
		{
			if (Environment.UserInteractive)
				return true;
			return Type.GetType("Mono.Runtime") != null
				&& !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"));
		}
	}
}
