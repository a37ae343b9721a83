/*
 * Updates an installed app from a zip package, in one of two modes read from
 * Program.StandaloneMode when the window loads. Standalone mode fetches version JSON and compares
 * it with the installed executable's file version. If newer, it downloads the zip to temp, stores
 * the path in Program.Args and hands off to the same install routine used when arguments are
 * given. Install waits for the caller process, kills two named background processes and extracts
 * entry by entry on a worker thread. It then either launches the app or leaves that to a hidden
 * batch script when locked files were deferred.
 */
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using System.Windows;

using Wpf.Ui.Controls;

namespace Updater;

public partial class MainWindow : FluentWindow
{
	/// <summary>
	/// One client is shared by every request made here; the five-minute value is the per-call
	/// timeout HttpClient applies.
	/// </summary>
	private static readonly HttpClient _httpClient = new()
	{
		Timeout = TimeSpan.FromMinutes(5)
	};

	// WPF runtime DLLs locked by this process — cannot be overwritten during update
	private static readonly HashSet<string> _wpfLockedDlls = new(StringComparer.OrdinalIgnoreCase)
	{
		"D3DCompiler_47_cor3.dll",
		"wpfgfx_cor3.dll",
		"PenImc_cor3.dll",
		"PresentationNative_cor3.dll",
		"vcruntime140_cor3.dll",
	};

	/// <summary>
	/// Together with _canClose this gates OnClosing; both are reset at every exit point of the two
	/// run methods, including the catch blocks.
	/// </summary>
	private bool _isUpdating;
	private bool _canClose;

	public MainWindow()
	{
		InitializeComponent();
		// Work starts on Loaded rather than in the constructor, so the named controls exist before
		// any run touches them.
		Loaded += MainWindow_Loaded;
	}

	private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
	{
		if (Program.StandaloneMode)
		{
			HeaderText.Text = "Checking for Updates...";
			await RunStandaloneUpdateAsync();
		}
		else
		{
			await RunUpdateAsync();
		}
	}

	/// <summary>
	/// Resets flags, hides error actions and resets the progress bar first, because Retry can call
	/// this again after a failed run.
	/// </summary>
	private async Task RunStandaloneUpdateAsync()
	{
		_isUpdating = true;
		_canClose = false;
		ErrorActions.Visibility = Visibility.Collapsed;
		ProgressBar.IsIndeterminate = true;
		ProgressBar.Value = 0;

		try
		{
			// Step 1: Fetch version info
			long cacheBust = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
			// The millisecond timestamp makes each URL unique so caches don't return a stale copy;
			// the same value is reused on the download URL.
			string versionUrl = $"{Program.UpdateUrl}?v={cacheBust}";
			SetStatus("Checking for updates...", versionUrl);
			UpdateLogger.Log("Fetching version info from " + versionUrl);

			string json = await _httpClient.GetStringAsync(versionUrl);
			// Case-insensitive matching lets lowercase JSON keys fill the PascalCase properties of
			// VersionInfo.
			VersionInfo? versionInfo = JsonSerializer.Deserialize<VersionInfo>(json, new JsonSerializerOptions
			{
				PropertyNameCaseInsensitive = true
			});

			// Null covers a body that is the JSON literal null; an empty Version covers a missing
			// key, since the property defaults to "".
			if (versionInfo == null || string.IsNullOrEmpty(versionInfo.Version))
			{
				throw new Exception("Invalid version response from server");
			}

			UpdateLogger.Log("Server version: " + versionInfo.Version);

			// Step 2: Compare versions
			string thorPath = Path.Combine(Program.Args!.TargetPath, "Thor.exe");
			if (!File.Exists(thorPath))
				throw new FileNotFoundException("Thor.exe not found at: " + thorPath);

			var thorVersionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(thorPath);
			var currentVersion = new Version(
				thorVersionInfo.FileMajorPart,
				thorVersionInfo.FileMinorPart,
				thorVersionInfo.FileBuildPart
			);

			if (!Version.TryParse(versionInfo.Version, out var latestVersion))
			{
				throw new Exception("Invalid version format: " + versionInfo.Version);
			}

			UpdateLogger.Log($"Current: {currentVersion}, Latest: {latestVersion}");
			SetStatus("Checking for updates...", $"Current: {currentVersion} | Latest: {latestVersion}");

			// An equal or older server version ends the run without downloading: closing is
			// allowed, the bar shows full, and the app shuts down after two seconds.
			if (latestVersion <= currentVersion)
			{
				_isUpdating = false;
				_canClose = true;
				UpdateLogger.Log("Already up to date");
				HeaderText.Text = "No Updates Available";
				SetStatus("Thor is already up to date.", $"Version {currentVersion}");
				ProgressBar.IsIndeterminate = false;
				ProgressBar.Value = 100;
				ProgressPercent.Text = "";
				ProgressLabel.Text = "";
				await Task.Delay(2000);
				Application.Current.Shutdown();
				return;
			}

			// Step 3: Download update
			HeaderText.Text = "Downloading Update...";

			if (string.IsNullOrEmpty(versionInfo.DownloadUrl))
				throw new Exception("Download URL is empty in version info");

			string downloadUrl = $"{versionInfo.DownloadUrl}?v={cacheBust}";
			UpdateLogger.Log("Downloading from " + downloadUrl);

			// The temp file is named after the server version, so a leftover from an earlier
			// attempt at the same version is deleted before writing.
			string zipPath = Path.Combine(Path.GetTempPath(), "Thor_Update_" + versionInfo.Version + ".zip");

			// Delete existing file if present
			if (File.Exists(zipPath))
				File.Delete(zipPath);

			// ResponseHeadersRead returns once headers arrive, so the body is streamed to disk in
			// 8 KB chunks instead of being buffered whole in memory.
			using (HttpResponseMessage httpResponse = await _httpClient.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead))
			{
				httpResponse.EnsureSuccessStatusCode();

				// Content-Length wins; the JSON FileSize is the fallback, and if both are absent
				// the total is 0 and only the running byte count is shown.
				long totalBytes = httpResponse.Content.Headers.ContentLength ?? versionInfo.FileSize;
				ProgressBar.IsIndeterminate = false;

				using (Stream contentStream = await httpResponse.Content.ReadAsStreamAsync())
				using (var fileStream = new FileStream(zipPath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true))
				{
					byte[] buffer = new byte[8192];
					long bytesDownloaded = 0;
					int bytesRead;

					while ((bytesRead = await contentStream.ReadAsync(buffer, CancellationToken.None)) > 0)
					{
						await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead));
						bytesDownloaded += bytesRead;

						// Update progress
						if (totalBytes > 0)
						{
							// The awaits resume on the UI thread, so controls are set directly
							// here. Example: 3 MB of 12 MB gives 25; the int cast truncates, so
							// 99.9 shows as 99.
							int percent = (int)((double)bytesDownloaded / totalBytes * 100);
							ProgressBar.Value = percent;
							ProgressPercent.Text = $"{percent}%";
							ProgressLabel.Text = FormatBytes(bytesDownloaded) + " / " + FormatBytes(totalBytes);
							SetStatus("Downloading update...", "Version " + versionInfo.Version);
						}
						else
						{
							ProgressLabel.Text = FormatBytes(bytesDownloaded);
						}
					}
				}

				// The file stream is already closed here, so the install step can open the zip.
				UpdateLogger.Log("Download complete: " + zipPath);

				// Set the zip path for installation
				Program.Args!.ZipPath = zipPath;

				// Step 4: Install
				HeaderText.Text = "Installing Update...";
				await RunUpdateAsync();
			}
		}
		catch (Exception ex)
		{
			_isUpdating = false;
			_canClose = true;
			UpdateLogger.LogError("Standalone update failed", ex);
			ShowError(ex.Message);
		}
	}

	/// <summary>
	/// Runs the install from Program.Args. It is called at load when arguments were given, after a
	/// standalone download, and from Retry.
	/// </summary>
	private async Task RunUpdateAsync()
	{
		UpdateArgs args = Program.Args!;
		_isUpdating = true;
		_canClose = false;
		ErrorActions.Visibility = Visibility.Collapsed;

		ProgressBar.IsIndeterminate = true;
		ProgressBar.Value = 0;

		try
		{
			// Step 1: Wait for Thor to exit
			if (args.Pid.HasValue)
			{
				SetStatus("Waiting for Thor to close...", $"Process ID: {args.Pid.Value}");
				UpdateLogger.Log($"Waiting for process {args.Pid.Value} to exit");
				// Waits at most 30 seconds; a timeout is only logged and the install carries on.
				await WaitForProcessExitAsync(args.Pid.Value, TimeSpan.FromSeconds(30));
				UpdateLogger.Log("Process exited");
			}

			// Step 2: Verify zip
			SetStatus("Verifying update package...", Path.GetFileName(args.ZipPath));
			if (!File.Exists(args.ZipPath))
			{
				throw new FileNotFoundException("Update package not found: " + args.ZipPath);
			}
			UpdateLogger.Log("Zip verified: " + args.ZipPath);

			// Step 3: Kill background processes
			SetStatus("Closing background processes...", "");
			// Names are matched without extension, and every process with either name is killed
			// wherever it runs from.
			KillProcessesSafe("chromedriver", "chrome");
			await Task.Delay(500);

			// Step 4: Extract with progress
			SetStatus("Installing update...", "");
			ProgressBar.IsIndeterminate = false;
			string launchPath = Path.Combine(args.TargetPath, args.LaunchExe);
			// True means at least one file was deferred, and the batch script, not this method,
			// must start the app.
			bool launchDeferred = await ExtractWithProgressAsync(args.ZipPath, args.TargetPath, launchPath);

			// Step 5: Cleanup (non-fatal since temp files are often locked)
			SetStatus("Cleaning up...", "");
			ProgressBar.IsIndeterminate = true;
			// A failed delete is logged and ignored, so a locked zip doesn't turn a finished
			// install into an error.
			try
			{
				File.Delete(args.ZipPath);
				UpdateLogger.Log("Deleted update zip");
			}
			catch (Exception cleanupEx)
			{
				UpdateLogger.Log("Could not delete zip (non-critical): " + cleanupEx.Message);
			}

			// Step 6: Launch Thor
			SetStatus("Launching Thor...", "");
			UpdateLogger.Log("Launching: " + launchPath);

			// In the deferred case the batch starts the app after its copies, so this branch only
			// logs.
			if (launchDeferred)
			{
				UpdateLogger.Log("Launch left to the deferred replace batch, after its copies");
			}
			else if (File.Exists(launchPath))
			{
				// The working directory is set to the install folder, so the launched app resolves
				// relative paths there.
				var psi = new System.Diagnostics.ProcessStartInfo
				{
					FileName = launchPath,
					WorkingDirectory = args.TargetPath,
					UseShellExecute = true
				};
				System.Diagnostics.Process.Start(psi);
			}
			else
			{
				UpdateLogger.Log("WARNING: Launch exe not found: " + launchPath);
			}

			_isUpdating = false;
			_canClose = true;
			UpdateLogger.Log("Update complete");

			// Close updater after launch
			await Task.Delay(500);
			// In the deferred case, exiting the process is what releases the batch script's wait
			// loop.
			Application.Current.Shutdown();
		}
		catch (Exception ex)
		{
			_isUpdating = false;
			_canClose = true;
			UpdateLogger.LogError("Update failed", ex);
			ShowError(ex.Message);
		}
	}

	/// <summary>
	/// Extracts zip entry-by-entry to avoid deadlocking on WPF runtime DLLs.
	/// Files that are locked get extracted to temp and replaced later via deferred batch,
	/// which then launches the app. Returns whether any file was deferred.
	/// </summary>
	private async Task<bool> ExtractWithProgressAsync(string zipPath, string targetPath, string launchPath)
	{
		// The zip work runs on a pool thread, which is why UpdateProgress and SetStatus marshal to
		// the UI through the Dispatcher.
		return await Task.Run(() =>
		{
			using (var zip = ZipFile.OpenRead(zipPath))
			{
				// Entries with an empty Name are folder entries; dropping them makes total count
				// files only, while folders come from CreateDirectory below.
				var entries = zip.Entries.Where(e => !string.IsNullOrEmpty(e.Name)).ToList();
				int total = entries.Count;
				int current = 0;
				var deferred = new List<(string TempPath, string DestPath)>();
				// The trailing separator makes the prefix check exact: with target C:\App,
				// C:\App\x.dll passes but C:\AppData\x.dll does not.
				string fullTarget = Path.GetFullPath(targetPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

				foreach (var entry in entries)
				{
					current++;
					string destPath = Path.Combine(targetPath, entry.FullName);
					// An entry whose resolved path leaves the target, such as ..\x.dll, is logged
					// and skipped; current was already incremented, so progress can still reach
					// 100.
					if (!Path.GetFullPath(destPath).StartsWith(fullTarget, StringComparison.OrdinalIgnoreCase))
					{
						UpdateLogger.Log("Skipped (outside target): " + entry.FullName);
						continue;
					}
					string? destDir = Path.GetDirectoryName(destPath);
					if (destDir != null)
						Directory.CreateDirectory(destDir);

					// Try direct extraction first (works for most files)
					if (!TryExtractFile(entry, destPath))
					{
						// File is locked - extract to temp and defer replacement
						string tempPath = Path.Combine(Path.GetTempPath(), "Thor_Update_" + current + "_" + entry.Name);
						try
						{
							entry.ExtractToFile(tempPath, overwrite: true);
							deferred.Add((tempPath, destPath));
							UpdateLogger.Log("Deferred: " + entry.FullName + " -> " + tempPath);
						}
						catch (Exception ex)
						{
							UpdateLogger.Log("Could not extract " + entry.FullName + ": " + ex.Message);
							// The rethrow aborts extraction and surfaces in RunUpdateAsync's catch
							// as a failed update.
							throw;
						}
					}

					UpdateProgress(current, total, entry.FullName);
				}

				// Schedule deferred files after we exit
				if (deferred.Count > 0)
				{
					// A single batch is written after the loop, so one script covers every
					// deferred file.
					ScheduleDeferredReplace(deferred, launchPath, targetPath);
				}
				return deferred.Count > 0;
			}
		});
	}

	/// <summary>
	/// Extracts a single file, retrying briefly on IOException (locked by antivirus etc).
	/// Returns false if extraction fails after retries.
	/// </summary>
	private static bool TryExtractFile(ZipArchiveEntry entry, string destPath)
	{
		// WPF runtime DLLs are locked because we are executing them in memory.
		// Skip them entirely.
		if (_wpfLockedDlls.Contains(entry.Name))
		{
			UpdateLogger.Log("Skipped (WPF runtime): " + entry.FullName);
			// Returning true reports success, so these files are neither extracted nor deferred,
			// and the installed copies stay as they are.
			return true;
		}

		// Locked by antivirus or prior handles - retry a few times (quick timeout)
		// If it still fails, let the caller defer it.
		for (int attempt = 1; attempt <= 3; attempt++)
		{
			try
			{
				entry.ExtractToFile(destPath, overwrite: true);
				return true;
			}
			catch (IOException) when (attempt < 3)
			{
				UpdateLogger.Log($"File locked, retry {attempt}/3: {entry.FullName}");
				// The backoff sleeps 500 ms after attempt 1 and 1000 ms after attempt 2 before the
				// final try. Only IOException is retried; other exceptions propagate and fail the
				// update.
				Thread.Sleep(500 * attempt);
			}
			catch (IOException)
			{
				UpdateLogger.Log("File locked after 3 retries, deferring: " + entry.FullName);
				return false;
			}
		}

		return false;
	}

	/// <summary>
	/// Creates and launches a hidden batch file that waits for this process to
	/// exit, then copies deferred files into place, launches the app and cleans up temp.
	/// </summary>
	private static void ScheduleDeferredReplace(List<(string TempPath, string DestPath)> files, string launchPath, string workingDirectory)
	{
		// The PID is written into the script, which runs tasklist filtered to it once a second.
		// find returns errorlevel 0 while the PID is still listed, so the loop exits only after
		// this updater has exited.
		int pid = Environment.ProcessId;
		// The file is written as UTF-8, so cmd is told to read the lines below as UTF-8
		var batch = "@echo off\r\n"
			+ "chcp 65001 >NUL\r\n"
			+ ":waitloop\r\n"
			+ $"tasklist /FI \"PID eq {pid}\" 2>NUL | find \"{pid}\" >NUL\r\n"
			+ "if not errorlevel 1 (\r\n"
			+ "    timeout /t 1 /nobreak >NUL\r\n"
			+ "    goto waitloop\r\n"
			+ ")\r\n";

		foreach (var (tempPath, destPath) in files)
		{
			// In a batch file % starts variable expansion, so each one is doubled to stay literal:
			// C:\50%off\a.dll becomes C:\50%%off\a.dll.
			string safeTemp = tempPath.Replace("%", "%%");
			string safeDest = destPath.Replace("%", "%%");
			batch += $"copy /Y \"{safeTemp}\" \"{safeDest}\"\r\n";
			batch += $"del \"{safeTemp}\"\r\n";
		}

		// The app starts only after the copies, so it cannot lock the files they replace
		string safeLaunch = launchPath.Replace("%", "%%");
		batch += $"if exist \"{safeLaunch}\" start \"\" /D \"{workingDirectory.Replace("%", "%%")}\" \"{safeLaunch}\"\r\n";
		// %~f0 expands to the script's own full path, so as its last step the script deletes
		// itself.
		batch += "del \"%~f0\"\r\n";

		// The name is fixed, so a later schedule overwrites an earlier script file.
		string batchPath = Path.Combine(Path.GetTempPath(), "thor_updater_replace.bat");
		File.WriteAllText(batchPath, batch);
		UpdateLogger.Log($"Scheduled deferred replace batch ({files.Count} files): {batchPath}");

		// With shell execute off and CreateNoWindow set, the script runs without a console window;
		// this method does not wait for it.
		var psi = new System.Diagnostics.ProcessStartInfo
		{
			FileName = batchPath,
			CreateNoWindow = true,
			UseShellExecute = false,
			WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden
		};
		System.Diagnostics.Process.Start(psi);
	}

	private void UpdateProgress(int current, int total, string fileName)
	{
		// The percentage comes from entries handled, e.g. 3 of 8 gives 37 and the last entry gives
		// 100; total is never 0 because this is called only inside the entry loop.
		int percent = (int)((double)current / total * 100);
		// Invoke blocks the worker until the UI has applied the values.
		Dispatcher.Invoke(() =>
		{
			ProgressBar.Value = percent;
			ProgressLabel.Text = Path.GetFileName(fileName);
			ProgressPercent.Text = $"{percent}%";
		});
	}

	private async Task WaitForProcessExitAsync(int pid, TimeSpan timeout)
	{
		if (pid <= 0)
		{
			UpdateLogger.Log("PID is 0 or invalid, skipping wait");
			return;
		}

		try
		{
			// GetProcessById throws ArgumentException when no process has that ID; the outer catch
			// treats this as already exited.
			using var process = System.Diagnostics.Process.GetProcessById(pid);
			// The token cancels only the wait; a process still running after the timeout is left
			// alone.
			using var cts = new CancellationTokenSource(timeout);
			try
			{
				await process.WaitForExitAsync(cts.Token);
			}
			catch (OperationCanceledException)
			{
				UpdateLogger.Log($"Process {pid} did not exit within timeout, proceeding anyway");
			}
		}
		catch (ArgumentException)
		{
			// Process already exited
			UpdateLogger.Log($"Process {pid} already exited");
		}
	}

	private static void KillProcessesSafe(params string[] processNames)
	{
		foreach (string name in processNames)
		{
			try
			{
				foreach (var proc in System.Diagnostics.Process.GetProcessesByName(name))
				{
					// Each kill has its own try, so one failure (access denied, already exited)
					// doesn't stop the remaining processes; each wait is capped at three seconds.
					try
					{
						proc.Kill();
						proc.WaitForExit(3000);
						UpdateLogger.Log($"Killed process: {name} (PID {proc.Id})");
					}
					catch (Exception ex)
					{
						UpdateLogger.Log($"Could not kill {name} (PID {proc.Id}): {ex.Message}");
					}
					finally
					{
						proc.Dispose();
					}
				}
			}
			catch (Exception ex)
			{
				UpdateLogger.Log($"Error enumerating {name} processes: {ex.Message}");
			}
		}
	}

	private void SetStatus(string status, string detail)
	{
		// Invoke lets this be called from the UI thread or from the extraction worker.
		Dispatcher.Invoke(() =>
		{
			StatusText.Text = status;
			DetailText.Text = detail;
		});
	}

	private void ShowError(string message)
	{
		Dispatcher.Invoke(() =>
		{
			HeaderText.Text = "Update Failed";
			StatusText.Text = message;
			DetailText.Text = "Check log for details: " + UpdateLogger.LogPath;
			ProgressBar.IsIndeterminate = false;
			ProgressBar.Value = 0;
			// This reveals the retry and close actions; the caller has already set the flags so
			// the window can close.
			ErrorActions.Visibility = Visibility.Visible;
		});
	}

	/// <summary>
	/// Retry reruns whichever mode started the window; each run resets its own flags and hides the
	/// error actions.
	/// </summary>
	private async void RetryButton_Click(object sender, RoutedEventArgs e)
	{
		if (Program.StandaloneMode)
		{
			await RunStandaloneUpdateAsync();
		}
		else
		{
			await RunUpdateAsync();
		}
	}

	private void CloseButton_Click(object sender, RoutedEventArgs e)
	{
		// The flag is set before Close so OnClosing lets it through even while _isUpdating is
		// true.
		_canClose = true;
		Close();
	}

	protected override void OnClosing(CancelEventArgs e)
	{
		// Closing is refused only while a run is active and not marked closable; every completion
		// or failure path sets _canClose.
		if (_isUpdating && !_canClose)
		{
			e.Cancel = true;
			return;
		}
		base.OnClosing(e);
	}

	/// <summary>
	/// Divides by 1024 until the value is under 1024 or GB is reached, e.g. 1536 gives "1.5 KB";
	/// larger values stay in GB, such as "2048 GB".
	/// </summary>
	private static string FormatBytes(long bytes)
	{
		string[] sizes = { "B", "KB", "MB", "GB" };
		double len = bytes;
		int order = 0;
		while (len >= 1024 && order < sizes.Length - 1)
		{
			order++;
			len /= 1024;
		}
		return $"{len:0.##} {sizes[order]}";
	}

	/// <summary>
	/// The "" defaults mean missing JSON keys come through as empty rather than null, which the
	/// emptiness checks rely on.
	/// </summary>
	private class VersionInfo
	{
		public string Version { get; set; } = "";
		public string DownloadUrl { get; set; } = "";
		public long FileSize { get; set; }
		public string Changelog { get; set; } = "";
	}
}
