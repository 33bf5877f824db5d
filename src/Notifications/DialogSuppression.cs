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
	}
}
