/*
 * Tests run the built UpdateConsole executable as a child process in a temporary folder and check
 * its console output and the files it leaves behind. Each test first writes an update.temp of the
 * form "staging|install|application", and sometimes a staging tree, an empty update.zip and a
 * shell-script application. It then calls RunUpdater and asserts on the results. The folder field
 * is the only state the helpers share, and Dispose removes it after each test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace UpdateConsole.Tests
{
    // All tests are in one class, so xunit runs them one at a time and no updater waits for or
    // kills another test's application.
    public class UpdaterTests : IDisposable
    {
        /// <summary>
        /// xunit creates a new class instance for every test, so each test gets its own empty
        /// folder.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory("updater").FullName;

        public void Dispose()
        {
            // The recursive delete also removes the install folders, markers and scripts that the
            // updater or the application created.
            Directory.Delete(folder, true);
        }

        private string InFolder(string path)
        {
            return Path.Combine(folder, path);
        }

        // The application: a script that by default writes its first argument to "marker" beside it.
        private void WriteApplication(string path, string body = "echo \"$1\" > \"$(dirname \"$0\")/marker\"")
        {
            Directory.CreateDirectory(Path.GetDirectoryName(InFolder(path)));
            File.WriteAllText(InFolder(path), "#!/bin/sh\n" + body + "\n");
            // The owner-only read, write and execute mode lets the script be started directly
            // through its shebang line.
            File.SetUnixFileMode(InFolder(path), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }

        // Runs the built updater in the test's folder with its input closed and returns its output.
        private string RunUpdater(params string[] arguments)
        {
            // The updater binary is expected to be copied next to the test assembly.
            var startInfo = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "UpdateConsole"))
            {
                WorkingDirectory = folder,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            foreach (string argument in arguments)
            {
                // ArgumentList passes each argument as a separate value, so no quoting is needed.
                startInfo.ArgumentList.Add(argument);
            }

            using var updater = Process.Start(startInfo);
            try
            {
                // Closing input makes any read by the updater see end of stream at once instead of
                // blocking.
                updater.StandardInput.Close();
                // After 60 seconds the assertion throws, and the finally block then kills the
                // updater.
                Assert.True(updater.WaitForExit(60000));
                return updater.StandardOutput.ReadToEnd();
            }
            finally
            {
                // This only happens on timeout: the still-running updater is killed so it does not
                // outlive the test.
                if (!updater.HasExited)
                {
                    updater.Kill();
                }
            }
        }

        private string WaitForMarker(string path)
        {
            // Polls up to 50 times at 100 ms, about 5 seconds, until the file exists with
            // non-blank text, because the restarted application may still be starting or writing.
            // If the file never appears, the read below throws and the test fails.
            for (int i = 0; i < 50 && !(File.Exists(InFolder(path)) && File.ReadAllText(InFolder(path)).Trim() != ""); i++)
            {
                Thread.Sleep(100);
            }

            return File.ReadAllText(InFolder(path)).Trim();
        }

        [Fact]
        public void AppliesStagedUpdateAndRestartsApplication()
        {
            WriteApplication("staging/markapp");
            File.WriteAllText(InFolder("staging/a.txt"), "a");
            Directory.CreateDirectory(InFolder("staging/sub"));
            File.WriteAllText(InFolder("staging/sub/c.txt"), "c");
            File.WriteAllText(InFolder("update.zip"), "");
            // Fields: staging folder, install folder, application name.
            File.WriteAllText(InFolder("update.temp"), "staging|inst|markapp");

            string output = RunUpdater("doupdate");

            Assert.Contains("Procedura di aggiornamento completata con successo.", output);
            Assert.True(File.Exists(InFolder("inst/a.txt")));
            Assert.Equal("c", File.ReadAllText(InFolder("inst/sub/c.txt")));
            Assert.False(Directory.Exists(InFolder("staging")));
            Assert.False(File.Exists(InFolder("update.temp")));
            Assert.False(File.Exists(InFolder("update.zip")));
            // The script writes its first argument, so this expects the restarted application to
            // get "updated".
            Assert.Equal("updated", WaitForMarker("inst/marker"));
        }

        [Fact]
        public void ClosesRunningApplicationFirst()
        {
            // This application loops until killed, so only the updater can end it. No staging
            // folder exists in this test.
            WriteApplication("running/loopapp", "while :; do sleep 1; done");
            File.WriteAllText(InFolder("update.temp"), "staging|inst|loopapp");
            using var application = Process.Start(InFolder("running/loopapp"));
            try
            {
                string output = RunUpdater("doupdate");

                Assert.Contains("Il processo è stato terminato", output);
                // The application must actually be gone within 5 seconds, not merely reported as
                // terminated.
                Assert.True(application.WaitForExit(5000));
            }
            finally
            {
                if (!application.HasExited)
                {
                    application.Kill();
                }
            }
        }

        [Fact]
        public void KeepsOwnFileInStaging()
        {
            WriteApplication("staging/selfapp");
            // This file has the updater's own name and is expected to stay in staging rather than
            // be copied.
            File.WriteAllText(InFolder("staging/UpdateConsole"), "new updater");
            File.WriteAllText(InFolder("update.temp"), "staging|inst|selfapp");

            RunUpdater("doupdate");

            Assert.True(File.Exists(InFolder("staging/UpdateConsole")));
            Assert.False(File.Exists(InFolder("inst/UpdateConsole")));
            Assert.False(File.Exists(InFolder("staging/selfapp")));
            Assert.True(File.Exists(InFolder("inst/selfapp")));
        }

        [Theory]
        [InlineData(null)]
        [InlineData("staging|inst")]
        public void ReportsFailedUpdate(string updateTemp)
        {
            if (updateTemp != null)
            {
                File.WriteAllText(InFolder("update.temp"), updateTemp);
            }

            string output = RunUpdater("doupdate");

            Assert.Contains("ERRORE: ", output);
            Assert.Contains("Aggiornamento non riuscito", output);
        }

        [Theory]
        [InlineData(null)]
        [InlineData("update")]
        public void IgnoresAnyStartButDoupdate(string argument)
        {
            Directory.CreateDirectory(InFolder("staging"));
            File.WriteAllText(InFolder("staging/a.txt"), "a");
            File.WriteAllText(InFolder("update.temp"), "staging|inst|app");

            // A null argument runs the updater with no arguments.
            string output = argument == null ? RunUpdater() : RunUpdater(argument);

            // With no output and all files unchanged, the updater must have done nothing.
            Assert.Equal("", output);
            Assert.Equal("staging|inst|app", File.ReadAllText(InFolder("update.temp")));
            Assert.True(File.Exists(InFolder("staging/a.txt")));
        }

        [Fact]
        public void MissingStagingLeavesEverythingAsItWas()
        {
            WriteApplication("inst/idleapp");
            File.WriteAllText(InFolder("update.zip"), "");
            File.WriteAllText(InFolder("update.temp"), "staging|inst|idleapp");

            string output = RunUpdater("doupdate");

            Assert.DoesNotContain("ERRORE", output);
            Assert.True(File.Exists(InFolder("update.temp")) && File.Exists(InFolder("update.zip")));
            // Gives a restarted application time to write its marker, so a missing marker shows
            // that no restart happened.
            Thread.Sleep(500);
            Assert.False(File.Exists(InFolder("inst/marker")));
        }
    }
}
