using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Threading.Tasks;

namespace AlviTec
{
    public partial class MainWindow : Window
    {
        // CONSTANTS
        private const string MainExeName = "DalleVikSystem.exe";
        private const string MainProcessName = "DalleVikSystem";
        
        // Update Server URLs
        private const string VersionUrl = "https://updates.example/version.txt";
        private const string UpdatePackageUrl = "https://updates.example/update.zip";

        public MainWindow()
        {
            InitializeComponent();
            // Load immediately (do NOT add delay)
            this.Loaded += MainWindow_Loaded;
        }

        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try 
            {
                bool needsUpdate = await CheckIfUpdateAvailable();
                
                if (needsUpdate)
                {
                    // Show UI only when necessary
                    this.Opacity = 1;
                    this.ShowInTaskbar = true;
                    // Topmost is held for 100 ms to pull the window in front of other windows,
                    // then cleared so it doesn't stay above them.
                    this.Topmost = true; 
                    this.Activate(); 
                    await Task.Delay(100); 
                    this.Topmost = false;
                    
                    await CloseRunningInstances();
                    await PerformUpdate();
                }
            }
            catch (Exception ex)
            {
                 MessageBox.Show("Update Check Failed: " + ex.Message);
            }
            finally
            {
                // Runs whether or not an update was found or applied, so the main program is
                // always started and the launcher always shuts down afterwards.
                LaunchMainApp();
            }
        }

        private async Task CloseRunningInstances()
        {
            TxtStatus.Text = "Closing running instances...";
            
            // Find all instances of the main process
            var processes = Process.GetProcessesByName(MainProcessName);
            if (processes.Length == 0) return;

            foreach (var process in processes)
            {
                try
                {
                    // Try graceful close first
                    process.CloseMainWindow();
                    // WaitForExit blocks, so it runs on the thread pool. The await resumes on the
                    // UI thread, which keeps the TxtStatus updates valid.
                    if (!await Task.Run(() => process.WaitForExit(5000)))
                    {
                        // If graceful close fails, force kill
                        if (!process.HasExited)
                        {
                            process.Kill();
                            await Task.Run(() => process.WaitForExit(2000));
                        }
                    }
                }
                catch 
                {
                    // Ignore errors (process might have already exited)
                }
                finally
                {
                    // This frees only the Process object's handle. It has no effect on the process
                    // itself.
                    process.Dispose();
                }
            }
            
            // Additional wait to ensure file handles are released
            await Task.Delay(500);
        }

        private static async Task<bool> CheckIfUpdateAvailable()
        {
            try
            {
                using var client = new HttpClient();
                // Keeps a slow or unreachable server from holding up startup for long.
                client.Timeout = TimeSpan.FromSeconds(5); // Short timeout for startup check

                string remoteVersionStr = await client.GetStringAsync(VersionUrl);
                remoteVersionStr = remoteVersionStr.Trim();

                string exePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, MainExeName);
                // With no main executable to compare against, no update is offered.
                if (!File.Exists(exePath)) return false; // Should not happen

                FileVersionInfo fileInfo = FileVersionInfo.GetVersionInfo(exePath);
                string? currentVersionStr = fileInfo.FileVersion; // e.g. "3.5.0.0"
                if (currentVersionStr == null) currentVersionStr = "1.0.0.0";

                Version remoteVersion = Version.Parse(remoteVersionStr);
                Version currentVersion = Version.Parse(currentVersionStr);

                return remoteVersion > currentVersion;
            }
            catch
            {
                // Covers timeouts, HTTP errors and bad version text alike, and the main program is
                // then launched unchanged.
                return false; // Network error or parsing error, assume no update
            }
        }

        private async Task<bool> PerformUpdate()
        {
            TxtStatus.Text = "Downloading update...";
            PbStatus.IsIndeterminate = false;

            string tempZipPath = Path.Combine(Path.GetTempPath(), "DalleVikUpdate.zip");
            // Extract to a temp folder to avoid locked files
            string extractPath = Path.Combine(Path.GetTempPath(), "DalleVik_Extracted");
            bool allCopied = true; // Track whether all files were successfully applied

            try
            {
                using var client = new HttpClient();
                // ResponseHeadersRead streams the body into the file instead of buffering the
                // whole package in memory.
                var response = await client.GetAsync(UpdatePackageUrl, HttpCompletionOption.ResponseHeadersRead);
                response.EnsureSuccessStatusCode();

                // Save ZIP
                using (var fs = new FileStream(tempZipPath, FileMode.Create))
                {
                    await response.Content.CopyToAsync(fs);
                }

                TxtStatus.Text = "Installing update...";
                PbStatus.IsIndeterminate = true;

                // Clean extract location
                if (Directory.Exists(extractPath))
                {
                    // ExtractToDirectory throws if a file it writes already exists, so leftovers
                    // from an earlier run must go first.
                    Directory.Delete(extractPath, true);
                }
                System.IO.Compression.ZipFile.ExtractToDirectory(tempZipPath, extractPath);

                string appDir = AppDomain.CurrentDomain.BaseDirectory;
                // Matching is by file name only, ignoring case, so a file with this name in any
                // subfolder of the package is skipped too.
                string launcherName = Path.GetFileName(Process.GetCurrentProcess().MainModule?.FileName ?? "AlviTec.exe");

                // Iterate through all files in the extracted folder and attempt to replace each file.
                foreach (var sourceFile in Directory.GetFiles(extractPath, "*.*", SearchOption.AllDirectories))
                {
                    string relativePath = Path.GetRelativePath(extractPath, sourceFile);
                    string destFile = Path.Combine(appDir, relativePath);

                    // Do not attempt to overwrite the currently running launcher executable
                    if (Path.GetFileName(destFile).Equals(launcherName, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // Ensure destination directory exists
                    string? destDir = Path.GetDirectoryName(destFile);
                    if (destDir != null) Directory.CreateDirectory(destDir);

                    // Try to replace the file, waiting/retrying if the file is temporarily locked
                    if (!await TryReplaceFileAsync(sourceFile, destFile))
                    {
                        // One failed file doesn't stop the loop. The remaining files are still
                        // replaced, and the outcome is reported once at the end.
                        allCopied = false;
                    }
                }
                
                if (allCopied)
                {
                    TxtStatus.Text = "Update Complete!";
                    await Task.Delay(500);
                }
                else
                {
                    TxtStatus.Text = "Update could not be fully applied.";
                    MessageBox.Show("The update was downloaded but some program files could not be replaced.\n\n" +
                        "This is usually caused by antivirus protection, a read-only install folder, or the application still running.\n\n" +
                        "Please close DalleVik completely, then run it again as administrator. If the problem continues, reinstall from https://downloads.example/download.html",
                        "Update Incomplete", MessageBoxButton.OK, MessageBoxImage.Warning);
                }

                return allCopied;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Update Failed: " + ex.Message);
                return false;
            }
            finally
            {
                // Cleanup temp files
                try 
                {
                    // Runs on success and on failure. Errors are swallowed so that cleanup can
                    // never block the launch of the main program.
                    if (File.Exists(tempZipPath)) File.Delete(tempZipPath);
                    if (Directory.Exists(extractPath)) Directory.Delete(extractPath, true);
                }
                catch { /* Ignore cleanup errors */ }
            }
        }

        /// <summary>
        /// Tries to replace a destination file with a source file.
        /// If the destination is locked (e.g. an antivirus scanner or the app is still releasing it),
        /// retries with a short delay (up to 5 attempts).
        /// </summary>
        private static async Task<bool> TryReplaceFileAsync(string sourceFile, string destFile)
        {
            const int maxAttempts = 5;
            // Five attempts with 1 s between them gives up to about 4 s of waiting per locked
            // file. On the fifth attempt the filters below are false, so the bare catch returns
            // false.
            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                try
                {
                    // Clear read-only attribute if present (Program Files files may be read-only)
                    if (File.Exists(destFile))
                    {
                        var attrs = File.GetAttributes(destFile);
                        if (attrs.HasFlag(FileAttributes.ReadOnly))
                        {
                            File.SetAttributes(destFile, attrs & ~FileAttributes.ReadOnly);
                        }
                    }

                    // Copy to a temporary .new file first, then attempt to move it into place.
                    // This can sometimes succeed even when direct overwrite fails.
                    string tempNewFile = destFile + ".new";
                    // The .new file sits in the destination folder, so the move is a rename on the
                    // same volume rather than a cross-volume copy.
                    File.Copy(sourceFile, tempNewFile, true);

                    // Move over the original in one step, so a failed move leaves the original in place.
                    File.Move(tempNewFile, destFile, true);

                    return true;
                }
                catch (IOException) when (attempt < maxAttempts)
                {
                    // The delay comes before the stray-file cleanup, which gives whatever held the
                    // lock time to release it.
                    await Task.Delay(1000);
                    // Remove stray .new file if it exists
                    try
                    {
                        string tempNewFile = destFile + ".new";
                        if (File.Exists(tempNewFile)) File.Delete(tempNewFile);
                    }
                    catch { /* ignore */ }
                }
                catch (UnauthorizedAccessException) when (attempt < maxAttempts)
                {
                    await Task.Delay(1000);
                    try
                    {
                        string tempNewFile = destFile + ".new";
                        if (File.Exists(tempNewFile)) File.Delete(tempNewFile);
                    }
                    catch { /* ignore */ }
                }
                catch
                {
                    // Non-retryable error or last attempt failed
                    return false;
                }
            }
            return false;
        }

        private static void LaunchMainApp()
        {
            string exePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, MainExeName);
            if (File.Exists(exePath))
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = exePath,
                    UseShellExecute = true
                });
            }
            // Called even when the executable is missing, so the launcher never stays open.
            Application.Current.Shutdown();
        }
    }
}
