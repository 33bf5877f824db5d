using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace BrataDex.Notifications
{
	/// <summary>
	/// Starts a child program that must not die when a Citrix session is disconnected.
	/// </summary>
	/// <remarks>
	/// A process still in the session's Job Object can be terminated with it. The first choice is
	/// CREATE_BREAKAWAY_FROM_JOB together with DETACHED_PROCESS; if breakaway is forbidden, retry with
	/// DETACHED_PROCESS alone. A plain Process.Start cannot pass these flags, hence the CreateProcess P/Invoke here.
	/// </remarks>
	internal static class DetachedProcessLauncher
	{
		private static string childExecutableOverride;

		/// <summary>
		/// Start every child that must outlive a disconnect from this file instead of from this program's own.
		/// </summary>
		public static void UseExecutableForChildren(string exePath)
		{
			childExecutableOverride = exePath;
		}

		public static string ResolveOwnExecutablePath()
		{
			// An override set by UseExecutableForChildren takes precedence over this process's own
			// file.
			if (!string.IsNullOrEmpty(childExecutableOverride))
				return childExecutableOverride;
			try
			{
				using (Process process = Process.GetCurrentProcess())
				{
					// Under Mono the main module is the runtime, so the entry assembly below names this program.
					if (!IsMono() && process.MainModule != null && !string.IsNullOrEmpty(process.MainModule.FileName))
						return process.MainModule.FileName;
				}
			}
			catch (Exception)
			{
				// The main module file name may be unavailable; use the entry assembly location.
			}
			try
			{
				Assembly entry = Assembly.GetEntryAssembly();
				// Without an entry assembly the result is the empty string, and TryLaunchDetached
				// then returns false.
				return entry == null ? string.Empty : entry.Location;
			}
			catch (Exception)
			{
				return string.Empty;
			}
		}

		public static bool TryLaunchDetached(string exePath, string arguments)
		{
			if (string.IsNullOrEmpty(exePath))
				return false;
			// Breakaway fails when the job does not allow it, so the launch is retried without
			// that flag.
			if (TryCreate(exePath, arguments, CREATE_BREAKAWAY_FROM_JOB | DETACHED_PROCESS))
				return true;
			if (TryCreate(exePath, arguments, DETACHED_PROCESS))
				return true;
			// Without kernel32 (Mono on Linux) the child is started through Process.Start instead.
			return createProcessMissing && TryStart(exePath, arguments);
		}

		private static bool createProcessMissing;

		internal static bool IsMono()
		{
			return Type.GetType("Mono.Runtime") != null;
		}

		private static bool TryStart(string exePath, string arguments)
		{
			try
			{
				ProcessStartInfo info = new ProcessStartInfo();
				// Under Mono the runtime runs the program file named as its first argument.
				info.FileName = IsMono() ? MonoRuntimePath() : exePath;
				info.Arguments = IsMono() ? "\"" + exePath + "\" " + (arguments ?? string.Empty) : arguments;
				info.UseShellExecute = false;
				// Redirected and then closed, so the child keeps none of the parent's standard streams
				// (a caller reading this program's output is not held open by the dialog).
				info.RedirectStandardInput = true;
				info.RedirectStandardOutput = true;
				info.RedirectStandardError = true;
				using (Process child = Process.Start(info))
				{
					return child != null;
				}
			}
			catch
			{
				return false;
			}
		}

		private static string MonoRuntimePath()
		{
			using (Process process = Process.GetCurrentProcess())
			{
				return process.MainModule != null && !string.IsNullOrEmpty(process.MainModule.FileName) ? process.MainModule.FileName : "mono";
			}
		}

		private const uint CREATE_BREAKAWAY_FROM_JOB = 0x01000000;
		private const uint DETACHED_PROCESS = 0x00000008;

		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern bool CreateProcess(
			string lpApplicationName,
			StringBuilder lpCommandLine,
			IntPtr lpProcessAttributes,
			IntPtr lpThreadAttributes,
			bool bInheritHandles,
			uint dwCreationFlags,
			IntPtr lpEnvironment,
			string lpCurrentDirectory,
			ref STARTUPINFO lpStartupInfo,
			out PROCESS_INFORMATION lpProcessInformation);

		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern bool CloseHandle(IntPtr hObject);

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		private struct STARTUPINFO
		{
			public int cb;
			public string lpReserved;
			public string lpDesktop;
			public string lpTitle;
			public int dwX;
			public int dwY;
			public int dwXSize;
			public int dwYSize;
			public int dwXCountChars;
			public int dwYCountChars;
			public int dwFillAttribute;
			public int dwFlags;
			public short wShowWindow;
			public short cbReserved2;
			public IntPtr lpReserved2;
			public IntPtr hStdInput;
			public IntPtr hStdOutput;
			public IntPtr hStdError;
		}

		private struct PROCESS_INFORMATION
		{
			public IntPtr hProcess;
			public IntPtr hThread;
			public int dwProcessId;
			public int dwThreadId;
		}

		private static bool TryCreate(string exePath, string arguments, uint creationFlags)
		{
			STARTUPINFO startup = new STARTUPINFO();
			try
			{
				startup.cb = Marshal.SizeOf(typeof(STARTUPINFO));
				PROCESS_INFORMATION info;
				// The executable path is quoted in the command line because the child sees it as
				// argv[0] and a path with spaces would otherwise split.
				StringBuilder cmd = new StringBuilder("\"" + exePath + "\" " + (arguments ?? string.Empty));
				// Handles are not inherited and the current directory is the parent's, since null
				// is passed.
				if (!CreateProcess(exePath, cmd, IntPtr.Zero, IntPtr.Zero, false, creationFlags, IntPtr.Zero, null, ref startup, out info))
					return false;
				// Both handles returned by CreateProcess are closed at once; nothing waits for the
				// child, and leaving them open would leak a handle for every launch.
				CloseHandle(info.hThread);
				CloseHandle(info.hProcess);
				return true;
			}
			catch (Exception missing) when (missing is DllNotFoundException || missing is EntryPointNotFoundException)
			{
				createProcessMissing = true;
				return false;
			}
			catch
			{
				return false;
			}
		}
	}
}
