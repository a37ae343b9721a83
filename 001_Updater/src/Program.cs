/*
 * Decides the mode before WPF starts. When --zip, --target and --launch are all given, it logs
 * them and installs. Otherwise it switches to standalone mode targeting its own folder, may
 * relaunch itself elevated and kills app instances from that folder, leaving the download to
 * MainWindow. Args and StandaloneMode are set only here and read by MainWindow, and the logger is
 * initialized before the window opens.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Windows;

namespace Updater;

public class UpdateArgs
{
	public string ZipPath { get; set; } = "";
	public string TargetPath { get; set; } = "";
	public string LaunchExe { get; set; } = "";
	/// <summary>
	/// Null means there is no process to wait for before installing.
	/// </summary>
	public int? Pid { get; set; }
}

public static class Program
{
	public static UpdateArgs? Args { get; private set; }
	public static bool StandaloneMode { get; private set; }

	private const string UPDATE_URL = "https://updates.example/downloads/thsniper/version.json";

	public static string UpdateUrl => UPDATE_URL;

	[STAThread]
	private static int Main(string[] args)
	{
		Args = ParseArgs(args);

		if (Args == null)
		{
			// Standalone mode: just check for updates, no arguments needed
			StandaloneMode = true;
			// ProcessPath is the updater's own executable, so standalone mode installs into the
			// folder it sits in; the current directory is the fallback.
			string targetDir = Path.GetDirectoryName(Environment.ProcessPath) ?? Directory.GetCurrentDirectory();
			Args = new UpdateArgs
			{
				TargetPath = targetDir,
				LaunchExe = "Thor.exe",
				ZipPath = "",
				Pid = null
			};

			// Request admin elevation if installed in Program Files
			if (targetDir.Contains("Program Files", StringComparison.OrdinalIgnoreCase))
			{
				using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
				var principal = new System.Security.Principal.WindowsPrincipal(identity);
				if (!principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator))
				{
					// Re-launch with admin privileges
					try
					{
						var psi = new ProcessStartInfo
						{
							FileName = Environment.ProcessPath!,
							UseShellExecute = true,
							Verb = "runas"
						};
						Process.Start(psi);
						// This returns before killing processes or logging; the elevated copy gets
						// no arguments, so it repeats these standalone steps itself.
						return 0; // Exit - elevated instance will take over
					}
					catch
					{
						// User declined UAC prompt - continue without elevation
					}
				}
			}

			// Kill any running Thor processes so we can overwrite their files
			KillThorProcesses(targetDir);

			UpdateLogger.Initialize(targetDir);
			UpdateLogger.Log("Standalone mode: checking for updates");
		}
		else
		{
			StandaloneMode = false;
			UpdateLogger.Initialize(Args.TargetPath);
			UpdateLogger.Log($"Args: zip={Args.ZipPath}, target={Args.TargetPath}, launch={Args.LaunchExe}, pid={Args.Pid}");
		}

		var app = new App();
		app.InitializeComponent();
		// App is created by hand here, so StartupUri is set in code to open MainWindow; Run blocks
		// until Shutdown.
		app.StartupUri = new Uri("MainWindow.xaml", UriKind.Relative);
		app.Run();
		return 0;
	}

	private static void KillThorProcesses(string installDir)
	{
		try
		{
			var thorPath = Path.Combine(installDir, "Thor.exe");
			foreach (var proc in Process.GetProcessesByName("Thor"))
			{
				try
				{
					// Only processes whose main module path equals the install folder's executable
					// are killed; reading MainModule can throw, which the empty catch absorbs.
					if (proc.MainModule?.FileName?.Equals(thorPath, StringComparison.OrdinalIgnoreCase) == true)
					{
						proc.Kill();
						proc.WaitForExit(5000);
					}
				}
				catch { /* access denied or already exited */ }
				finally
				{
					proc.Dispose();
				}
			}
		}
		catch { /* best effort */ }
	}

	/// <summary>
	/// Returns null unless all three required keys have non-empty values, which sends Main into
	/// standalone mode; an unparsable --pid becomes null.
	/// </summary>
	private static UpdateArgs? ParseArgs(string[] args)
	{
		string? zipPath = GetArgValue(args, "--zip");
		string? targetPath = GetArgValue(args, "--target");
		string? launchExe = GetArgValue(args, "--launch");
		string? pidStr = GetArgValue(args, "--pid");

		if (string.IsNullOrEmpty(zipPath) || string.IsNullOrEmpty(targetPath) || string.IsNullOrEmpty(launchExe))
			return null;

		int? pid = null;
		if (!string.IsNullOrEmpty(pidStr) && int.TryParse(pidStr, out int p))
			pid = p;

		return new UpdateArgs
		{
			ZipPath = zipPath,
			TargetPath = targetPath,
			LaunchExe = launchExe,
			Pid = pid
		};
	}

	private static string? GetArgValue(string[] args, string key)
	{
		// The loop stops one short so a key always has a following value; a key given last counts
		// as absent, and the first match wins, so "--zip a --zip b" yields a.
		for (int i = 0; i < args.Length - 1; i++)
		{
			if (args[i].Equals(key, StringComparison.OrdinalIgnoreCase))
				return args[i + 1];
		}
		return null;
	}
}
