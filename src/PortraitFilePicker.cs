/*
 * Shows a Windows open-file dialog for a PNG portrait by running a hidden PowerShell process on a
 * background thread, and turns its output into a PortraitFileChoice. Begin creates a
 * PortraitFileRequest whose thread runs Open. The caller polls TryTakeResult and disposes the
 * request to cancel, which kills the process. The script receives the start directory as Base64
 * UTF-8 and prints the chosen path as Base64 UTF-8 after a fixed prefix, so Parse can reject other
 * output.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Tabs.PersistentHealth.Mod
{
    /// <summary>
    /// Path set means a file was chosen, Error and Detail set mean failure, and all null means
    /// nothing was chosen or the request was cancelled.
    /// </summary>
    internal sealed class PortraitFileChoice
    {
        internal string Path;
        internal string Error;
        internal string Detail;
    }

    internal static class PortraitFilePicker
    {
        internal const string ResultPrefix = "BT-PORTRAIT-1:";

        /// <summary>
        /// Throws on invalid byte sequences instead of substituting characters, so a malformed path
        /// ends in Parse's catch.
        /// </summary>
        private static readonly Encoding StrictUtf8 = new UTF8Encoding(false, true);

        /// <summary>
        /// The directory placeholder is replaced with Base64 text before launch, so the directory
        /// needs no quoting inside the script. A hidden, topmost 1x1 owner form parents the dialog.
        /// On any error the script writes only the exception type name to stderr and exits with
        /// code 1.
        /// </summary>
        internal const string DialogScript = @"
$ErrorActionPreference = 'Stop'
$dialog = $null
$owner = $null
try {
    Add-Type -AssemblyName System.Windows.Forms
    [System.Windows.Forms.Application]::EnableVisualStyles()
    [Console]::OutputEncoding = [Text.UTF8Encoding]::new($false)
    $directory = [Text.Encoding]::UTF8.GetString([Convert]::FromBase64String('__DIRECTORY_BASE64__'))
    $dialog = [System.Windows.Forms.OpenFileDialog]::new()
    $dialog.Title = 'Choose unit portrait'
    $dialog.Filter = 'PNG images (*.png)|*.png'
    $dialog.DefaultExt = 'png'
    $dialog.Multiselect = $false
    $dialog.CheckFileExists = $true
    $dialog.CheckPathExists = $true
    $dialog.RestoreDirectory = $true
    if ([IO.Directory]::Exists($directory)) { $dialog.InitialDirectory = $directory }
    else { $dialog.InitialDirectory = [Environment]::GetFolderPath('MyPictures') }
    $owner = [System.Windows.Forms.Form]::new()
    $owner.ShowInTaskbar = $false
    $owner.StartPosition = 'CenterScreen'
    $owner.FormBorderStyle = 'None'
    $owner.Width = 1
    $owner.Height = 1
    $owner.Opacity = 0
    $owner.TopMost = $true
    $owner.Show()
    if ($dialog.ShowDialog($owner) -eq [System.Windows.Forms.DialogResult]::OK) {
        [Console]::Out.WriteLine('" + ResultPrefix + @"' + [Convert]::ToBase64String([Text.Encoding]::UTF8.GetBytes($dialog.FileName)))
    }
} catch {
    [Console]::Error.WriteLine('Portrait file dialog: ' + $_.Exception.GetType().Name)
    exit 1
} finally {
    if ($dialog -ne $null) { $dialog.Dispose() }
    if ($owner -ne $null) { $owner.Dispose() }
}
";

        internal static PortraitFileRequest Begin(string directory)
        {
            return new PortraitFileRequest(token => Open(CreateStartInfo(directory), token));
        }

        internal static ProcessStartInfo CreateStartInfo(string directory)
        {
            // A null directory becomes an empty string, which the script's Directory.Exists check
            // rejects, so the dialog opens in the Pictures folder.
            string encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(directory ?? ""));
            return ScriptStartInfo(DialogScript.Replace("__DIRECTORY_BASE64__", encoded));
        }

        internal static ProcessStartInfo ScriptStartInfo(string script)
        {
            // Uses the full path under the Windows folder instead of resolving powershell through
            // PATH.
            string powershell = System.IO.Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.Windows), "System32\\WindowsPowerShell\\v1.0\\powershell.exe");
            return new ProcessStartInfo {
                FileName = powershell,
                Arguments = "-NoLogo -NoProfile -NonInteractive -STA -WindowStyle Hidden -EncodedCommand " +
                    Convert.ToBase64String(Encoding.Unicode.GetBytes(script)),
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
            };
        }

        internal static PortraitFileChoice Open(ProcessStartInfo start, CancellationToken cancellation)
        {
            using (Process process = new Process { StartInfo = start })
                try {
                    // A request cancelled before this point starts no process and returns an empty
                    // choice.
                    if (cancellation.IsCancellationRequested)
                        return new PortraitFileChoice();
                    if (!process.Start())
                        return Failure("The file picker could not start.");
                    // Cancelling the token kills the process, which ends WaitForExit; the
                    // registration is removed when this block exits.
                    using (CancellationTokenRegistration registration = cancellation.Register(
                        () => Stop(process))) {
                        // Both streams are read asynchronously before waiting, so the child cannot
                        // stall on a full output buffer while WaitForExit blocks.
                        Task<string> output = process.StandardOutput.ReadToEndAsync();
                        Task<string> error = process.StandardError.ReadToEndAsync();
                        process.WaitForExit();
                        string result = output.GetAwaiter().GetResult();
                        // Stderr is drained to completion, but its text is not used.
                        error.GetAwaiter().GetResult();
                        // After a cancel, the output is ignored and an empty choice is returned
                        // instead of a failure from the killed process.
                        return cancellation.IsCancellationRequested ? new PortraitFileChoice() :
                            Parse(process.ExitCode, result);
                    }
                } catch (Exception ex) {
                    return cancellation.IsCancellationRequested ? new PortraitFileChoice() :
                        Failure(ex.GetType().Name);
                } finally { Stop(process); }
        }

        internal static PortraitFileChoice Parse(int exitCode, string output)
        {
            // A nonzero exit is a failure. Exit 0 with empty output means the dialog was closed
            // without a choice.
            if (exitCode != 0)
                return Failure("The file picker exited with code " + exitCode + ".");
            string trimmed = output?.Trim() ?? "";
            if (trimmed.Length == 0)
                return new PortraitFileChoice();
            try {
                if (!trimmed.StartsWith(ResultPrefix, StringComparison.Ordinal))
                    return Failure("Unexpected file picker response.");
                string path = StrictUtf8.GetString(Convert.FromBase64String(
                    trimmed.Substring(ResultPrefix.Length)));
                // Accepts only a rooted path with no invalid path characters and a .png extension
                // in any letter case.
                if (!System.IO.Path.IsPathRooted(path) ||
                    path.IndexOfAny(System.IO.Path.GetInvalidPathChars()) >= 0 ||
                    !string.Equals(System.IO.Path.GetExtension(path), ".png",
                        StringComparison.OrdinalIgnoreCase))
                    return Failure("Invalid PNG selection.");
                return new PortraitFileChoice { Path = path };
            } catch (Exception ex) {
                return Failure("Invalid file picker response: " + ex.GetType().Name);
            }
        }

        internal static PortraitFileChoice Failure(string detail)
        {
            return new PortraitFileChoice {
                Error = "Could not open the file picker. Please try again.",
                Detail = detail,
            };
        }

        private static void Stop(Process process)
        {
            // Kill or HasExited can throw when the process has already exited or never started;
            // those cases are ignored.
            try { if (!process.HasExited) process.Kill(); }
            catch (InvalidOperationException) { }
            catch (Win32Exception) { }
        }
    }

    /// <summary>
    /// Runs one picker call on a background thread and hands its result to a polling caller once.
    /// _gate guards _result, _finished and _disposed. Whichever of Run and Dispose takes the lock
    /// first decides whether the result is kept or the token is cancelled.
    /// </summary>
    internal sealed class PortraitFileRequest : IDisposable
    {
        private readonly object _gate = new object();
        private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();
        private PortraitFileChoice _result;
        private bool _finished;
        private bool _disposed;

        internal PortraitFileRequest(Func<CancellationToken, PortraitFileChoice> open)
        {
            var thread = new Thread(() => Run(open)) {
                IsBackground = true,
                Name = "BetterTracing portrait picker",
            };
            // If the thread cannot start, the failure becomes the result at once and the token
            // source is disposed here, because no Run will do it.
            try { thread.Start(); }
            catch (Exception ex) {
                _result = PortraitFilePicker.Failure(ex.GetType().Name);
                _finished = true;
                _cancellation.Dispose();
            }
        }

        private void Run(Func<CancellationToken, PortraitFileChoice> open)
        {
            PortraitFileChoice result;
            // A null return from the open delegate counts as a failure, not as an empty choice.
            try { result = open(_cancellation.Token) ??
                    PortraitFilePicker.Failure("No file picker response."); }
            catch (Exception ex) { result = PortraitFilePicker.Failure(ex.GetType().Name); }
            lock (_gate) {
                _finished = true;
                // A result that arrives after Dispose is dropped. The token source is disposed
                // under the lock, and Dispose cancels only while _finished is false, so it never
                // cancels a disposed source.
                if (!_disposed) _result = result;
                _cancellation.Dispose();
            }
        }

        internal bool TryTakeResult(out PortraitFileChoice result)
        {
            lock (_gate) {
                // The result is handed out once and cleared. The method returns false before
                // completion, after disposal and after the result has been taken.
                result = _result;
                _result = null;
                return !_disposed && result != null;
            }
        }

        public void Dispose()
        {
            lock (_gate) {
                if (_disposed) return;
                _disposed = true;
                _result = null;
                // Cancelling kills the process through the registration in Open; Run still
                // finishes afterwards and disposes the token source.
                if (!_finished) _cancellation.Cancel();
            }
        }
    }
}
