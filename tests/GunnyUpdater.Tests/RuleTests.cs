/*
 * Unit tests that reach the updater's Program class and its nested UpdateArguments type through
 * reflection, to check argument parsing, path validation, rollback in ApplyUpdate and the retry
 * rule of RetryFileOperation. Call finds a non-public static method by name, and Invoke rethrows
 * the inner exception of a TargetInvocationException with its original stack, so Assert.Throws
 * sees the real exception type. Each instance works in its own temporary root, created in the
 * constructor and deleted in Dispose.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Xunit;

namespace GunnyUpdater.Tests
{
    /// <summary>
    /// Calls Program's private static members through reflection, in temporary folders of its own.
    /// </summary>
    public class RuleTests : IDisposable
    {
        private static readonly Type ProgramType = Type.GetType("GunnyUpdater.Program, GunnyUpdater", true);
        /// <summary>
        /// NonPublic lets GetNestedType find the private nested type; its Parse method and
        /// properties are then looked up by name with the default public binding.
        /// </summary>
        private static readonly Type ArgumentsType = ProgramType.GetNestedType("UpdateArguments", BindingFlags.NonPublic);
        private readonly string root = Path.Combine(Path.GetTempPath(), "gunny-test-" + Guid.NewGuid().ToString("N"));

        public RuleTests()
        {
            Directory.CreateDirectory(root);
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        [Fact]
        public void ParseRejectsMalformedArgumentsAndKeepsTheLastValueOfARepeatedName()
        {
            string[] rest = { "--payload", "p", "--target", "t", "--launcher", "l", "--log", "g" };
            // Each case must throw ArgumentException: a name with no value, a stray token without
            // leading dashes, a missing launcher pid, a pid that is not a number, and an empty
            // value.
            string[][] malformed =
            {
                new[] { "--launcher-pid", "1", "--payload" },
                new[] { "--launcher-pid", "1" }.Concat(rest).Concat(new[] { "log", "g" }).ToArray(),
                rest,
                new[] { "--launcher-pid", "x" }.Concat(rest).ToArray(),
                new[] { "--launcher-pid", "1" }.Concat(rest).Concat(new[] { "--payload", "" }).ToArray(),
            };
            foreach (string[] args in malformed)
            {
                Assert.Throws<ArgumentException>(() => Parse(args));
            }

            // Names match regardless of case, and a repeated --payload keeps its last value, so
            // new wins over old.
            object parsed = Parse(new[] { "--LAUNCHER-PID", "7", "--Payload", "old" }.Concat(rest).Concat(new[] { "--payload", "new" }).ToArray());
            Assert.Equal(7, ArgumentsType.GetProperty("LauncherProcessId").GetValue(parsed));
            Assert.Equal("new", ArgumentsType.GetProperty("PayloadDirectory").GetValue(parsed));
        }

        [Fact]
        public void ValidatePathsRejectsMissingOrNestedFoldersAndALauncherOutsideTheTarget()
        {
            // GameData shares the Game prefix, which the last two checks below rely on.
            string game = Directory.CreateDirectory(Path.Combine(root, "Game")).FullName;
            string gameData = Directory.CreateDirectory(Path.Combine(root, "GameData")).FullName;
            string inner = Directory.CreateDirectory(Path.Combine(game, "Payload")).FullName;
            string missing = Path.Combine(root, "missing");
            string launcher = Path.Combine(game, "launcher.sh");

            // A missing payload or a missing target each throw DirectoryNotFoundException.
            Assert.Throws<DirectoryNotFoundException>(() => ValidatePaths(missing, game, launcher));
            Assert.Throws<DirectoryNotFoundException>(() => ValidatePaths(gameData, missing, launcher));
            // A payload inside the target, and a target inside the payload (root holds Game), are
            // both rejected.
            Assert.Throws<InvalidOperationException>(() => ValidatePaths(inner, game, launcher));
            Assert.Throws<InvalidOperationException>(() => ValidatePaths(root, game, launcher));
            // Here the launcher lies in Game, outside the target GameData, so it is rejected.
            Assert.Throws<InvalidOperationException>(() => ValidatePaths(game, gameData, launcher));
            // Sibling folders with a shared name prefix pass, so nesting is not judged by raw
            // string prefix.
            ValidatePaths(gameData, game, launcher);
        }

        [Fact]
        public void ApplyUpdateRollsBackEveryPlacedFileWhenOneFails()
        {
            string payload = Path.Combine(root, "payload");
            string target = Path.Combine(root, "Game");
            Directory.CreateDirectory(Path.Combine(payload, "sub"));
            // A folder named like a payload file blocks its copy, forcing a failure after the
            // other files have been placed.
            Directory.CreateDirectory(Path.Combine(target, "sub", "blocked.dat"));
            File.WriteAllText(Path.Combine(payload, "replaced.txt"), "new");
            File.WriteAllText(Path.Combine(payload, "added.txt"), "new");
            File.WriteAllText(Path.Combine(payload, "sub", "blocked.dat"), "new");
            File.WriteAllText(Path.Combine(target, "replaced.txt"), "old");

            // Top-level payload files are placed before the nested one, which finds a folder in its place.
            Assert.Throws<IOException>(() => Call("ApplyUpdate", payload, target));
            // After the failure the replaced file holds its old content, the added file is gone,
            // and no temporary .gunny- entries remain.
            Assert.Equal("old", File.ReadAllText(Path.Combine(target, "replaced.txt")));
            Assert.False(File.Exists(Path.Combine(target, "added.txt")));
            Assert.DoesNotContain(Directory.GetFileSystemEntries(target, "*", SearchOption.AllDirectories), entry => entry.Contains(".gunny-"));
        }

        [Fact]
        public void ApplyUpdateRejectsAnEmptyPayloadAndChangesNothing()
        {
            string payload = Directory.CreateDirectory(Path.Combine(root, "payload")).FullName;
            string target = Directory.CreateDirectory(Path.Combine(root, "Game")).FullName;
            File.WriteAllText(Path.Combine(target, "kept.txt"), "old");

            // A payload with no files throws InvalidDataException, and the target keeps exactly
            // its one file, unchanged.
            Assert.Throws<InvalidDataException>(() => Call("ApplyUpdate", payload, target));
            Assert.Equal(new[] { Path.Combine(target, "kept.txt") }, Directory.GetFileSystemEntries(target));
            Assert.Equal("old", File.ReadAllText(Path.Combine(target, "kept.txt")));
        }

        [Fact]
        public void RetryFileOperationRetriesOnlyIoAndAccessErrorsFiveTimes()
        {
            int calls = 0;
            // Two failures of the retried kinds and then success make three calls in total.
            Call("RetryFileOperation", (Action)delegate
            {
                calls++;
                if (calls == 1) throw new IOException();
                if (calls == 2) throw new UnauthorizedAccessException();
            });
            Assert.Equal(3, calls);

            calls = 0;
            Exception last = null;
            // A failure on every attempt stops after five calls and surfaces as an IOException
            // whose InnerException is the last error thrown.
            IOException wrapped = Assert.Throws<IOException>(() => Call("RetryFileOperation", (Action)delegate
            {
                calls++;
                throw last = new UnauthorizedAccessException();
            }));
            Assert.Equal(5, calls);
            Assert.Same(last, wrapped.InnerException);

            calls = 0;
            // Other exception types escape on the first call with no retry.
            Assert.Throws<InvalidOperationException>(() => Call("RetryFileOperation", (Action)delegate
            {
                calls++;
                throw new InvalidOperationException();
            }));
            Assert.Equal(1, calls);
        }

        private static object Parse(string[] args)
        {
            return Invoke(ArgumentsType.GetMethod("Parse"), new object[] { args });
        }

        private static void ValidatePaths(string payload, string target, string launcher)
        {
            // Builds the argument object through Parse so ValidatePaths receives a real
            // UpdateArguments instance.
            Call("ValidatePaths", Parse(new[] { "--launcher-pid", "0", "--payload", payload, "--target", target, "--launcher", launcher, "--log", "g" }));
        }

        private static object Call(string name, params object[] args)
        {
            // Only non-public static methods are found; a wrong name yields null, and Invoke then
            // throws NullReferenceException directly.
            return Invoke(ProgramType.GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic), args);
        }

        private static object Invoke(MethodInfo method, params object[] args)
        {
            try
            {
                return method.Invoke(null, args);
            }
            catch (TargetInvocationException exception)
            {
                // Rethrows the inner exception with its original stack trace so callers see the
                // real type; the plain throw after it is never reached but lets the method end
                // without a return.
                ExceptionDispatchInfo.Capture(exception.InnerException).Throw();
                throw;
            }
        }
    }
}
