/*
 * Runs the uninstaller's silent path against a made-up install folder and checks what survives.
 * UninstallProgram is found by name in the setup assembly, and its private static _installDir is
 * set by reflection before DoUninstall runs. DoUninstall leaves a batch file that the cmd.exe
 * script from stubs/bin, put first on PATH, runs; the wait ends once that batch file is gone.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Xunit;

namespace LawDesktop.Tests {
    public class UninstallTests {
        static readonly Type Program = typeof(LawSetup.UninstallForm).Assembly.GetType("LawSetup.UninstallProgram");

        /// <summary>Runs the silent uninstall of dir and waits for its batch (run by stubs/bin/cmd.exe) to finish.</summary>
        static void Uninstall(string dir, bool deleteCache) {
            string bat = Path.Combine(Path.GetTempPath(), "_lawdesk_uninstall.bat");
            Program.GetField("_installDir", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, dir);
            // A null return means DoUninstall reported no error.
            Assert.Null(Program.GetMethod("DoUninstall").Invoke(null, new object[] { deleteCache, true }));
            // Waits up to 15 seconds for the batch file to disappear, which marks its run as
            // finished.
            for (int i = 0; i < 150 && File.Exists(bat); i++) Thread.Sleep(100);
        }

        [Fact]
        public void SilentUninstallKeepsTheDataFolderUnlessTheCacheOptionIsChecked() {
            // Walks up from the test output folder until it finds one that holds
            // stubs/bin/cmd.exe.
            string stubs = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(stubs, "stubs", "bin", "cmd.exe"))) stubs = Path.GetDirectoryName(stubs.TrimEnd('/', '\\'));
            string oldPath = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", Path.Combine(stubs, "stubs", "bin") + Path.PathSeparator + oldPath);
            string dir = TestSite.NewTempDir(), data = Path.Combine(dir, "data"), cache = TestSite.NewTempDir();
            Directory.CreateDirectory(Path.Combine(dir, "x64"));
            Directory.CreateDirectory(data);
            File.WriteAllText(Path.Combine(dir, "律师办.exe"), "exe");
            File.WriteAllText(Path.Combine(data, "settings.json"), "{}");
            // cache-root.txt points at a separate cache folder, which only the cache option
            // removes.
            File.WriteAllText(Path.Combine(data, "cache-root.txt"), cache);
            try {
                // Without the option the program files go and data stays; with it the whole
                // install folder and the cache folder go.
                Uninstall(dir, false);
                Assert.False(File.Exists(Path.Combine(dir, "律师办.exe")));
                Assert.False(Directory.Exists(Path.Combine(dir, "x64")));
                Assert.True(File.Exists(Path.Combine(data, "settings.json")));
                Uninstall(dir, true);
                Assert.False(Directory.Exists(dir));
                Assert.False(Directory.Exists(cache));
            } finally { Environment.SetEnvironmentVariable("PATH", oldPath); }
        }
    }
}
