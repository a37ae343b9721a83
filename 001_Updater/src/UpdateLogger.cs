/*
 * Appends timestamped lines to updater.log under the roaming app data folder, falling back to a
 * temp file when that folder cannot be created. Initialize must run before Log; Log takes a lock
 * so UI and extraction threads don't interleave, and swallows every write error.
 */
using System.IO;

namespace Updater;

public static class UpdateLogger
{
	/// <summary>
	/// Stays empty until Initialize sets it; until then every append fails and is silently ignored.
	/// </summary>
	public static string LogPath { get; private set; } = "";
	private static readonly object _lock = new();

	public static void Initialize(string targetPath)
	{
		try
		{
			string logDir = Path.Combine(
				Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
				"Thor", "Logs");
			Directory.CreateDirectory(logDir);
			LogPath = Path.Combine(logDir, "updater.log");
			// The header lines are written only on the app data path; the fallback in the catch
			// writes none.
			Log($"=== Update started at {DateTime.Now:yyyy-MM-dd HH:mm:ss} ===");
			Log("Target: " + targetPath);
		}
		catch
		{
			// Fall back to temp
			LogPath = Path.Combine(Path.GetTempPath(), "thor_updater.log");
		}
	}

	public static void Log(string message)
	{
		try
		{
			lock (_lock)
			{
				File.AppendAllText(LogPath, $"[{DateTime.Now:HH:mm:ss.fff}] {message}{Environment.NewLine}");
			}
		}
		catch
		{
			// Ignore logging errors
		}
	}

	/// <summary>
	/// Only the inner exception's message is kept, not its type or stack trace.
	/// </summary>
	public static void LogError(string message, Exception ex)
	{
		Log("ERROR: " + message);
		Log("  Type: " + ex.GetType().Name);
		Log("  Message: " + ex.Message);
		if (ex.StackTrace != null)
			Log("  StackTrace: " + ex.StackTrace);
		if (ex.InnerException != null)
			Log("  Inner: " + ex.InnerException.Message);
	}
}
