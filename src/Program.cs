/*
 * Replaces an installed program's files with those from a payload directory after a given process
 * exits, then starts the launcher again. Main parses the command-line pairs, sets the log path
 * that Log reads, checks the paths, waits on the process ID, applies the update and starts the
 * launcher, in that order. Any exception ends in a message box and exit code 1. ApplyUpdate swaps
 * files one at a time through ReplaceFile and records a FileUpdateOperation for each, so RollBack
 * can restore backups if a later file fails. Copies and moves are retried by RetryFileOperation
 * with growing delays.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace GunnyUpdater
{
    internal static class Program
    {
        /// <summary>
        /// The TimeoutException text in WaitForLauncherToExit also states this 30-second limit, so
        /// the two must change together.
        /// </summary>
        private const int LauncherExitTimeoutMilliseconds = 30000;
        /// <summary>
        /// With waits of attempt × 300 ms after every failed try, five failures sleep
        /// 300+600+900+1200+1500 = 4500 ms in all before RetryFileOperation throws.
        /// </summary>
        private const int FileOperationAttempts = 5;
        /// <summary>
        /// Stays null if argument parsing fails; Log then writes nothing, and the error dialog
        /// shows its fallback text instead of a path.
        /// </summary>
        private static string logFilePath;

        [STAThread]
        private static int Main(string[] args)
        {
            try
            {
                UpdateArguments options = UpdateArguments.Parse(args);
                // Assigned before any logging, because Log does nothing while this is empty.
                logFilePath = options.LogFilePath;
                Log("GunnyUpdater started.");
                Log("Payload: " + options.PayloadDirectory);
                Log("Target: " + options.TargetDirectory);
                Log("Launcher: " + options.LauncherPath);

                // Paths are checked before waiting, files are replaced only after the launcher has
                // exited, and the launcher is started only after every file was swapped.
                ValidatePaths(options);
                WaitForLauncherToExit(options.LauncherProcessId);
                ApplyUpdate(options.PayloadDirectory, options.TargetDirectory);
                StartLauncher(options.LauncherPath, options.TargetDirectory);

                Log("Update completed successfully.");
                return 0;
            }
            catch (Exception exception)
            {
                // The log gets the full exception text with stack trace, while the dialog shows
                // only the message and the log path.
                Log("Update failed: " + exception);
                MessageBox.Show(
                    "Không thể hoàn tất cập nhật Gunny Launcher.\r\n\r\n" + exception.Message + "\r\n\r\n"
                    + "Chi tiết: " + (logFilePath ?? "không có"),
                    "Lỗi cập nhật",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return 1;
            }
        }

        private static void ValidatePaths(UpdateArguments options)
        {
            // A trailing separator makes the prefix checks below compare whole directory names:
            // "C:\Game\" is not a prefix of "C:\Game2\", whereas "C:\Game" would be.
            string payloadDirectory = NormalizeDirectory(options.PayloadDirectory);
            string targetDirectory = NormalizeDirectory(options.TargetDirectory);
            string launcherPath = Path.GetFullPath(options.LauncherPath);

            if (!Directory.Exists(payloadDirectory))
            {
                throw new DirectoryNotFoundException("Không tìm thấy thư mục payload: " + payloadDirectory);
            }

            if (!Directory.Exists(targetDirectory))
            {
                throw new DirectoryNotFoundException("Không tìm thấy thư mục cài đặt: " + targetDirectory);
            }

            // Rejects equal or nested directories in either direction, since files are listed from
            // the payload and written into the target.
            if (string.Equals(payloadDirectory, targetDirectory, StringComparison.OrdinalIgnoreCase)
                || payloadDirectory.StartsWith(targetDirectory, StringComparison.OrdinalIgnoreCase)
                || targetDirectory.StartsWith(payloadDirectory, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Thư mục payload và thư mục cài đặt không được lồng nhau.");
            }

            if (!launcherPath.StartsWith(targetDirectory, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Launcher phải nằm trong thư mục cài đặt.");
            }
        }

        private static string NormalizeDirectory(string path)
        {
            // Both separator kinds are trimmed before one is added, so "C:\a" and "C:\a\" both
            // yield "C:\a\".
            string full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return full + Path.DirectorySeparatorChar;
        }

        private static void WaitForLauncherToExit(int processId)
        {
            // A zero or negative ID means there is nothing to wait for.
            if (processId <= 0)
            {
                return;
            }

            Process process;
            try
            {
                process = Process.GetProcessById(processId);
            }
            catch (ArgumentException)
            {
                // GetProcessById throws ArgumentException when no process has this ID, which is
                // taken to mean the launcher has already exited.
                return;
            }

            using (process)
            {
                Log("Waiting for launcher PID " + processId + " to exit.");
                if (!process.WaitForExit(LauncherExitTimeoutMilliseconds))
                {
                    // Thrown before any file is touched, so the install is left unchanged.
                    throw new TimeoutException("Launcher chưa thoát sau 30 giây.");
                }
            }
        }

        private static void ApplyUpdate(string payloadDirectory, string targetDirectory)
        {
            string normalizedPayload = NormalizeDirectory(payloadDirectory);
            string normalizedTarget = NormalizeDirectory(targetDirectory);
            // Only files are listed, so empty payload directories are not recreated in the target.
            string[] files = Directory.GetFiles(normalizedPayload, "*", SearchOption.AllDirectories);

            if (files.Length == 0)
            {
                throw new InvalidDataException("Gói cập nhật không chứa file.");
            }

            List<FileUpdateOperation> operations = new List<FileUpdateOperation>();
            try
            {
                foreach (string sourcePath in files)
                {
                    // The payload prefix ends in a separator, so cutting its length leaves a
                    // relative path such as "bin\a.dll".
                    string relativePath = sourcePath.Substring(normalizedPayload.Length);
                    string destinationPath = Path.GetFullPath(Path.Combine(normalizedTarget, relativePath));

                    // GetFullPath resolves ".." segments, so a relative path that climbs out of
                    // the target fails this check and aborts the update before that file is
                    // copied.
                    if (!destinationPath.StartsWith(normalizedTarget, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidDataException("Đường dẫn cập nhật không hợp lệ: " + relativePath);
                    }

                    // A file is added only after its swap fully succeeded, so the list holds
                    // exactly what RollBack has to undo.
                    operations.Add(ReplaceFile(sourcePath, destinationPath));
                }

                // Backups are removed only after every file succeeded; one that cannot be deleted
                // is logged and left without failing the update.
                foreach (FileUpdateOperation operation in operations)
                {
                    try
                    {
                        TryDeleteFile(operation.BackupPath);
                    }
                    catch (Exception exception)
                    {
                        Log("Could not remove backup " + operation.BackupPath + ": " + exception.Message);
                    }
                }
            }
            catch
            {
                // Any failure, including a bad path, restores the files already swapped, then
                // rethrows so Main reports it.
                RollBack(operations);
                throw;
            }
        }

        /// <summary>
        /// Swaps one file in three steps: copy the source to a temporary sibling, move the existing
        /// file to a backup, then move the temporary file into place, so the destination is absent
        /// only between the last two moves.
        /// </summary>
        private static FileUpdateOperation ReplaceFile(string sourcePath, string destinationPath)
        {
            string destinationDirectory = Path.GetDirectoryName(destinationPath);
            if (string.IsNullOrEmpty(destinationDirectory))
            {
                throw new InvalidDataException("Không xác định được thư mục đích.");
            }

            Directory.CreateDirectory(destinationDirectory);

            // A new GUID in "N" form, 32 hex digits without dashes, keeps the temporary and backup
            // names from clashing with existing files.
            string uniqueSuffix = Guid.NewGuid().ToString("N");
            string temporaryPath = destinationPath + ".gunny-new-" + uniqueSuffix;
            string backupPath = destinationPath + ".gunny-backup-" + uniqueSuffix;
            bool hadOriginal = File.Exists(destinationPath);

            try
            {
                RetryFileOperation(delegate
                {
                    // Overwrite is allowed so that a retry after a partial copy can still succeed.
                    File.Copy(sourcePath, temporaryPath, true);
                    File.SetLastWriteTimeUtc(temporaryPath, File.GetLastWriteTimeUtc(sourcePath));
                });

                if (hadOriginal)
                {
                    RetryFileOperation(delegate
                    {
                        // Attributes such as read-only are cleared first.
                        File.SetAttributes(destinationPath, FileAttributes.Normal);
                        File.Move(destinationPath, backupPath);
                    });
                }

                RetryFileOperation(delegate
                {
                    File.Move(temporaryPath, destinationPath);
                });

                Log("Updated: " + destinationPath);
                return new FileUpdateOperation(destinationPath, backupPath, hadOriginal);
            }
            catch
            {
                TryDeleteFile(temporaryPath);
                // If the original was already moved to backup but the new file never arrived, the
                // backup is moved back so the destination is as it was before.
                if (hadOriginal && File.Exists(backupPath) && !File.Exists(destinationPath))
                {
                    File.Move(backupPath, destinationPath);
                }

                throw;
            }
        }

        /// <summary>
        /// Undoes operations newest first: each installed file is deleted and its backup moved back
        /// if there was an original, while files that were new are only deleted. A failure on one
        /// file is logged and the rest are still tried.
        /// </summary>
        private static void RollBack(List<FileUpdateOperation> operations)
        {
            Log("Rolling back " + operations.Count + " file(s).");
            for (int index = operations.Count - 1; index >= 0; index--)
            {
                FileUpdateOperation operation = operations[index];
                try
                {
                    TryDeleteFile(operation.DestinationPath);
                    if (operation.HadOriginal && File.Exists(operation.BackupPath))
                    {
                        File.Move(operation.BackupPath, operation.DestinationPath);
                    }
                }
                catch (Exception exception)
                {
                    Log("Rollback failed for " + operation.DestinationPath + ": " + exception.Message);
                }
            }
        }

        /// <summary>
        /// Only IOException and UnauthorizedAccessException cause a retry; any other exception
        /// escapes at once. The delegate reruns from its start, and the last error becomes the
        /// inner exception of the final IOException.
        /// </summary>
        private static void RetryFileOperation(Action operation)
        {
            Exception lastException = null;
            for (int attempt = 1; attempt <= FileOperationAttempts; attempt++)
            {
                try
                {
                    operation();
                    return;
                }
                catch (IOException exception)
                {
                    lastException = exception;
                }
                catch (UnauthorizedAccessException exception)
                {
                    lastException = exception;
                }

                Thread.Sleep(attempt * 300);
            }

            throw new IOException("Thao tác file thất bại sau nhiều lần thử.", lastException);
        }

        private static void TryDeleteFile(string filePath)
        {
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                return;
            }

            // Read-only files cannot be deleted, so attributes are reset first; unlike the swap
            // steps, this is not retried and may throw.
            File.SetAttributes(filePath, FileAttributes.Normal);
            File.Delete(filePath);
        }

        private static void StartLauncher(string launcherPath, string workingDirectory)
        {
            if (!File.Exists(launcherPath))
            {
                throw new FileNotFoundException("Không tìm thấy launcher sau cập nhật.", launcherPath);
            }

            // UseShellExecute starts the launcher as a separate process that the updater does not
            // wait on.
            Process.Start(new ProcessStartInfo
            {
                FileName = launcherPath,
                WorkingDirectory = workingDirectory,
                UseShellExecute = true
            });
        }

        /// <summary>
        /// Appends a timestamped UTF-8 line and creates the log directory when needed.
        /// </summary>
        private static void Log(string message)
        {
            try
            {
                if (string.IsNullOrEmpty(logFilePath))
                {
                    return;
                }

                string directory = Path.GetDirectoryName(logFilePath);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                File.AppendAllText(
                    logFilePath,
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message + Environment.NewLine,
                    Encoding.UTF8);
            }
            catch
            {
                // Updater logging must never obscure the real update result.
            }
        }

        /// <summary>
        /// Holds what RollBack needs for one swapped file: its location, the backup name, and
        /// whether an original existed to restore.
        /// </summary>
        private sealed class FileUpdateOperation
        {
            public FileUpdateOperation(string destinationPath, string backupPath, bool hadOriginal)
            {
                DestinationPath = destinationPath;
                BackupPath = backupPath;
                HadOriginal = hadOriginal;
            }

            public string DestinationPath { get; private set; }
            public string BackupPath { get; private set; }
            public bool HadOriginal { get; private set; }
        }

        private sealed class UpdateArguments
        {
            public int LauncherProcessId { get; private set; }
            public string PayloadDirectory { get; private set; }
            public string TargetDirectory { get; private set; }
            public string LauncherPath { get; private set; }
            public string LogFilePath { get; private set; }

            /// <summary>
            /// Reads arguments as "--name value" pairs; an odd count or a name without the leading
            /// dashes throws. Names compare case-insensitively, a repeated name keeps its last
            /// value, and unknown names are ignored: "--payload C:\p --PAYLOAD C:\q" gives payload
            /// C:\q.
            /// </summary>
            public static UpdateArguments Parse(string[] args)
            {
                Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                for (int index = 0; index < args.Length; index += 2)
                {
                    if (index + 1 >= args.Length || !args[index].StartsWith("--", StringComparison.Ordinal))
                    {
                        throw new ArgumentException("Tham số updater không hợp lệ.");
                    }

                    values[args[index]] = args[index + 1];
                }

                int processId;
                // Any int is accepted here; 0 or a negative value makes WaitForLauncherToExit skip
                // waiting.
                if (!values.ContainsKey("--launcher-pid") || !int.TryParse(values["--launcher-pid"], out processId))
                {
                    throw new ArgumentException("Thiếu launcher PID.");
                }

                return new UpdateArguments
                {
                    LauncherProcessId = processId,
                    PayloadDirectory = GetRequired(values, "--payload"),
                    TargetDirectory = GetRequired(values, "--target"),
                    LauncherPath = GetRequired(values, "--launcher"),
                    LogFilePath = GetRequired(values, "--log")
                };
            }

            private static string GetRequired(Dictionary<string, string> values, string name)
            {
                string value;
                // Whitespace-only values count as missing.
                if (!values.TryGetValue(name, out value) || string.IsNullOrWhiteSpace(value))
                {
                    throw new ArgumentException("Thiếu tham số " + name + ".");
                }

                return value;
            }
        }
    }
}
