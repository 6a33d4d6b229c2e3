/*
 * End-to-end tests that start the built updater executable under mono in a fresh temporary tree
 * holding a payload folder, a Game target with a read-only old readme, a launcher script and a log
 * path. They check the copied files and their timestamps, the launcher restart, the log lines and
 * the exit code. Run drives each updater process, polls it for exit and uses xdotool to spot and
 * dismiss any window it opens. Each test instance builds its own tree in the constructor, and
 * Dispose deletes it recursively, so tests share no files.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace GunnyUpdater.Tests
{
    /// <summary>
    /// Runs the built GunnyUpdater.exe under mono as the launcher would, with stubs/launcher.sh
    /// copied into the target folder as the launcher.
    /// </summary>
    public class JobTests : IDisposable
    {
        /// <summary>
        /// Loading the type with throwOnError true fails the whole class at type initialization if
        /// the updater assembly cannot be found; its Location is the executable handed to mono.
        /// </summary>
        private static readonly string Exe = Type.GetType("GunnyUpdater.Program, GunnyUpdater", true).Assembly.Location;
        /// <summary>
        /// A fixed UTC write time stamped on every payload file, so the first test can check that
        /// the copied files keep it.
        /// </summary>
        private static readonly DateTime PayloadTime = new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        /// <summary>
        /// A unique folder per test instance keeps repeated or parallel runs from colliding;
        /// everything below is created under it.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "gunny-test-" + Guid.NewGuid().ToString("N"));
        private readonly string payload, target, launcher, log;

        public JobTests()
        {
            payload = Path.Combine(root, "payload");
            target = Path.Combine(root, "Game");
            launcher = Path.Combine(target, "launcher.sh");
            log = Path.Combine(root, "update.log");
            Directory.CreateDirectory(Path.Combine(payload, "data"));
            Directory.CreateDirectory(target);
            File.WriteAllText(Path.Combine(payload, "readme.txt"), "new readme");
            File.WriteAllText(Path.Combine(payload, "data", "level.dat"), "level 2");
            // AllDirectories makes this stamp the nested data/level.dat as well.
            foreach (string file in Directory.GetFiles(payload, "*", SearchOption.AllDirectories))
            {
                File.SetLastWriteTimeUtc(file, PayloadTime);
            }

            File.WriteAllText(Path.Combine(target, "readme.txt"), "old readme");
            // The update must still replace this read-only file; the first test compares its
            // content afterwards.
            File.SetAttributes(Path.Combine(target, "readme.txt"), FileAttributes.ReadOnly);
            string stubs = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test output folder one parent at a time until a folder holding
            // stubs/launcher.sh is found; TrimEnd drops the trailing slash of BaseDirectory so
            // GetDirectoryName yields the parent and not the same folder.
            while (!File.Exists(Path.Combine(stubs, "stubs", "launcher.sh")))
            {
                stubs = Path.GetDirectoryName(stubs.TrimEnd('/'));
            }

            // The stub becomes the launcher inside the target; the tests read the launcher.log it
            // leaves there to see whether the updater restarted it.
            File.Copy(Path.Combine(stubs, "stubs", "launcher.sh"), launcher);
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        [Fact]
        public void AppliesTheUpdateAndRestartsTheLauncher()
        {
            bool dialog;
            // Launcher pid 0 is passed; the test expects exit code 0 and no window.
            Assert.Equal(0, Run(0, payload, log, out dialog));
            Assert.False(dialog);
            foreach (string relative in new[] { "readme.txt", Path.Combine("data", "level.dat") })
            {
                Assert.Equal(File.ReadAllText(Path.Combine(payload, relative)), File.ReadAllText(Path.Combine(target, relative)));
                // The copies must keep the payload write time, not the time of the copy.
                Assert.Equal(PayloadTime, File.GetLastWriteTimeUtc(Path.Combine(target, relative)));
            }

            // No temporary .gunny- entries may remain in the target after a successful run.
            Assert.DoesNotContain(Directory.GetFiles(target, "*", SearchOption.AllDirectories), file => file.Contains(".gunny-"));
            string launcherLog = Path.Combine(target, "launcher.log");
            // The launcher may still be starting when the updater exits, so this polls up to 50
            // times at 100 ms, about five seconds, before reading its log.
            for (int wait = 0; wait < 50 && !File.Exists(launcherLog); wait++)
            {
                Thread.Sleep(100);
            }

            Assert.Equal("launcher started in " + target, File.ReadAllText(launcherLog).Trim());
            string[] lines = File.ReadAllLines(log);
            // Exactly two Updated: lines, one for each payload file.
            Assert.Equal(2, lines.Count(line => line.Contains("Updated: ")));
            Assert.Contains(lines, line => line.EndsWith("Update completed successfully."));
        }

        [Fact]
        public void WaitsForTheLauncherToExit()
        {
            bool dialog;
            // true exits at once and sleep 60 keeps running, giving one pid of a finished process
            // and one of a live one.
            using (Process exited = Process.Start("true"))
            using (Process running = Process.Start("sleep", "60"))
            {
                exited.WaitForExit();
                // With a live launcher pid the test expects exit code 1, the dialog, and a target
                // left as it was.
                Assert.Equal(1, Run(running.Id, payload, log, out dialog));
                running.Kill();
                Assert.True(dialog);
                Assert.False(File.Exists(Path.Combine(target, "data", "level.dat")));
                Assert.Equal("old readme", File.ReadAllText(Path.Combine(target, "readme.txt")));

                // With the pid of a process that has already exited, the same payload must now
                // apply.
                Assert.Equal(0, Run(exited.Id, payload, log, out dialog));
                Assert.Equal("new readme", File.ReadAllText(Path.Combine(target, "readme.txt")));
            }
        }

        [Fact]
        public void ReportsAFailureWithTheDialogAndExitCodeOne()
        {
            bool dialog;
            Assert.Equal(1, Run(0, Path.Combine(root, "missing"), log, out dialog));
            Assert.True(dialog);
            Assert.Contains("Update failed: System.IO.DirectoryNotFoundException: Không tìm thấy thư mục payload", File.ReadAllText(log));
            // Gives a launcher, were one started, half a second to write its log before asserting
            // that none exists.
            Thread.Sleep(500);
            Assert.False(File.Exists(Path.Combine(target, "launcher.log")));
        }

        [Fact]
        public void AnUnwritableLogDoesNotFailTheUpdate()
        {
            bool dialog;
            // The root folder is passed as the log path, so the log cannot be written as a file;
            // the update must still succeed.
            Assert.Equal(0, Run(0, payload, root, out dialog));
            Assert.Equal("new readme", File.ReadAllText(Path.Combine(target, "readme.txt")));
        }

        /// <summary>
        /// Runs the updater and, while it runs, presses Return whenever it has a window open, which
        /// only its error dialog gives it. Reports whether that dialog opened.
        /// </summary>
        private int Run(int launcherPid, string payloadDirectory, string logPath, out bool dialog)
        {
            // Joining with quote-space-quote and wrapping the whole string in quotes below puts
            // every argument in its own double quotes, so paths with spaces stay single arguments.
            string arguments = string.Join("\" \"", Exe, "--launcher-pid", launcherPid.ToString(), "--payload", payloadDirectory,
                "--target", target, "--launcher", launcher, "--log", logPath);
            dialog = false;
            using (Process updater = Process.Start(new ProcessStartInfo("mono", "\"" + arguments + "\"") { UseShellExecute = false }))
            {
                // Waits in 300 ms steps; the assert fails after 200 polls, about a minute, if the
                // updater never exits.
                for (int poll = 0; !updater.WaitForExit(300); poll++)
                {
                    Assert.True(poll < 200, "The updater did not exit.");
                    // xdotool search prints the ids of windows owned by the pid, so non-empty
                    // output means a window is open; once set, dialog stays true and Return is
                    // sent on every later poll.
                    dialog |= Xdotool("search --pid " + updater.Id) != "";
                    if (dialog)
                    {
                        Xdotool("key Return");
                    }
                }

                return updater.ExitCode;
            }
        }

        /// <summary>
        /// Runs xdotool and returns its trimmed standard output, which is empty when nothing
        /// matches.
        /// </summary>
        private static string Xdotool(string arguments)
        {
            ProcessStartInfo start = new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process xdotool = Process.Start(start))
            {
                // Standard output is read to the end before WaitForExit so the child cannot block
                // on a full pipe.
                string output = xdotool.StandardOutput.ReadToEnd().Trim();
                xdotool.WaitForExit();
                return output;
            }
        }
    }
}
