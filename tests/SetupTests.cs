using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace RalnoTec.Tests {
    // Runs the built Setup.exe (Setup/bin/Debug) under Mono, as a user runs it.
    public class SetupTests : IDisposable {
        readonly string temp = Path.Combine(Path.GetTempPath(), "setup-tests-" + Guid.NewGuid().ToString("N"));

        public SetupTests() { Directory.CreateDirectory(temp); }

        public void Dispose() { Directory.Delete(temp, true); }

        static string SetupExe() {
            for (DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent) {
                string exe = Path.Combine(dir.FullName, "Setup", "bin", "Debug", "Setup.exe");
                if (File.Exists(exe)) return exe;
            }
            throw new FileNotFoundException("Setup.exe is not built");
        }

        // Runs a program and returns its exit code and standard error.
        Tuple<int, string> Run(string program, params string[] args) {
            ProcessStartInfo info = new ProcessStartInfo(program, string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\"")));
            info.UseShellExecute = false; info.RedirectStandardError = true;
            // Setup's own temp folders land here and go with Dispose.
            info.EnvironmentVariables["TMPDIR"] = temp;
            using (Process process = Process.Start(info)) {
                string errors = process.StandardError.ReadToEnd();
                Assert.True(process.WaitForExit(120000), program + " did not finish");
                return Tuple.Create(process.ExitCode, errors);
            }
        }

        [Fact]
        public void SimulatedInstallPlacesTheApplication() {
            string root = Path.Combine(temp, "KC Kasir");
            Tuple<int, string> result = Run("mono", SetupExe(), "--simulate-install", root);
            Assert.True(result.Item1 == 0, result.Item2);
            Assert.True(File.Exists(Path.Combine(root, "RalnoTec.exe")));
            Assert.True(File.Exists(Path.Combine(root, "desktop", "host.mjs")));
            Assert.False(File.Exists(Path.Combine(root, "install.ps1")));
            // The data service launcher must stay executable after the zip round trip.
            Assert.Equal(0, Run("test", "-x", Path.Combine(root, "runtime", "node.exe")).Item1);
        }

        [Fact]
        public void NonEmptyFolderIsRefused() {
            File.WriteAllText(Path.Combine(temp, "old.txt"), "");
            Tuple<int, string> result = Run("mono", SetupExe(), "--simulate-install", temp);
            Assert.Equal(1, result.Item1);
            Assert.Contains("Simulasi memerlukan folder tujuan kosong.", result.Item2);
        }

        [Fact]
        public void InstallScriptFailureIsReported() {
            // A folder below a file cannot be created, so install.ps1 fails and Setup shows its reason.
            File.WriteAllText(Path.Combine(temp, "file"), "");
            Tuple<int, string> result = Run("mono", SetupExe(), "--simulate-install", Path.Combine(temp, "file", "app"));
            Assert.Equal(1, result.Item1);
            Assert.Contains(Path.Combine(temp, "file"), result.Item2);
        }

        [Fact]
        public void WrongArgumentsExitWithTwo() {
            Assert.Equal(2, Run("mono", SetupExe(), "--simulate-install").Item1);
        }
    }
}
