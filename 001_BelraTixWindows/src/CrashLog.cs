using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace BelraTix.Windows
{
    /// <summary>
    /// Writes an unexpected failure to a file that survives the process and never leaves the machine.
    /// There is no server log to consult, so this one is what turns "it crashed" into something fixable.
    /// </summary>
    internal static class CrashLog
    {
        private static readonly object Gate = new();
        private const long MaxBytes = 256 * 1024;
        private static int _toldUser;

        private static string Folder => Path.Combine(Installer.DataDirectory, "logs");
        public static string LogPath => Path.Combine(Folder, "belratix.log");

        public static void Install(Application app)
        {
            app.DispatcherUnhandledException += (_, e) =>
            {
                Write("UI", e.Exception);
                e.Handled = true; // Better a stray error than the whole tray app went away.
                TellUser(false);
            };
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            {
                // When the thrown object is not an Exception, the entry reads "(no exception)".
                Write(e.IsTerminating ? "Fatal" : "Background", e.ExceptionObject as Exception);
                // Non-fatal background failures are logged without a dialog.
                if (e.IsTerminating) TellUser(true);
            };
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) =>
            {
                Write("Task", e.Exception);
                // Marks the exception observed, so the runtime's unobserved-task policy does not
                // act on it further.
                e.SetObserved();
            };
        }

        public static void Write(string where, Exception? error)
        {
            try
            {
                // Serialises the UI, background and finalizer threads so a rotation and an append
                // never interleave.
                lock (Gate)
                {
                    Directory.CreateDirectory(Folder);
                    var file = new FileInfo(LogPath);
                    // Checked before appending, so the file can pass 256 KB (262,144 bytes) by one
                    // entry; only one older file is kept, and each rotation replaces it.
                    if (file.Exists && file.Length > MaxBytes)
                        File.Move(LogPath, Path.Combine(Folder, "belratix.1.log"), overwrite: true);

                    // The offset in the timestamp keeps entries comparable across time-zone
                    // changes.
                    var line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz} [{where}] build {Updater.CurrentBuild}{Environment.NewLine}" +
                               $"{Redact(error?.ToString() ?? "(no exception)")}{Environment.NewLine}{Environment.NewLine}";
                    File.AppendAllText(LogPath, line);
                }
            }
            catch
            {
                // The log is a convenience. It must never be what takes the app down.
            }
        }

        private static void TellUser(bool quitting)
        {
            // Only once — a storm of identical dialogs is worse than the crash itself.
            if (Interlocked.Exchange(ref _toldUser, 1) == 1) return;
            try
            {
                MessageBox.Show(
                    quitting
                        ? $"BelraTix ran into a problem and has to close. Details were saved in:\n{LogPath}"
                        : $"BelraTix ran into a problem. It keeps running; details were saved in:\n{LogPath}",
                    "BelraTix", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch { }
        }

        /// <summary>
        /// Removes pairing links and bearer tokens from the text.
        /// A pairing link is a credential and must never appear in a log.
        /// </summary>
        private static string Redact(string text)
        {
            // Each match runs to the next whitespace, so the whole link or token after the prefix
            // is replaced.
            text = Regex.Replace(text, @"belratix://\S+", "belratix://[removed]", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"/join#\S+", "/join#[removed]");
            return Regex.Replace(text, @"Bearer\s+\S+", "Bearer [removed]", RegexOptions.IgnoreCase);
        }
    }
}
