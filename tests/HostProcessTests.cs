/*
 * Starts the built host as a child process and checks it only from outside, through the config
 * files it rewrites, the lines it adds to the shared log and how it exits. Each test makes a
 * temporary root whose Common Files subfolder serves as the host's config folder, because
 * StartHost points ProgramFiles(x86) at that root. The log lives in the machine-wide working
 * folder and outlives every test, so the constructor notes its length and Log reads only what
 * comes after that offset. Dispose kills whatever is still running before it deletes the root.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace IBuEngHost.Tests
{
    /// <summary>
    /// The built host started as its own process under Mono, with its program files folder
    /// pointed at a folder of the test. It needs a display (the README's test command runs under
    /// xvfb-run).
    /// </summary>
    public class HostProcessTests : IDisposable
    {
        /// <summary>
        /// A config already in the form the host should leave it, with the legacy activation policy
        /// on and runtime v4.0; WriteCurrentConfigs writes it under all three names so a start
        /// finds nothing to fix.
        /// </summary>
        private const string kCurrent = "<configuration><startup useLegacyV2RuntimeActivationPolicy=\"true\"><supportedRuntime version=\"v4.0\"/></startup></configuration>";
        private static readonly string[] kConfigs = { "IntuitDataProtect.exe.config", "QBIDPService.exe.config", "IBuEngHost.exe.config" };

        /// <summary>
        /// A fresh GUID per instance, so tests never share a root with each other or with a run
        /// that left files behind.
        /// </summary>
        private readonly string m_root = Path.Combine(Path.GetTempPath(), "ibuenghost-" + Guid.NewGuid().ToString("N"));
        private readonly string m_configFolder;
        private readonly string m_log = Path.Combine(OnlineBackupConstants.WorkingPath, "IBuEngHost.log");
        private readonly long m_logStart;
        private Process m_host;
        private Process m_parent;

        public HostProcessTests()
        {
            m_configFolder = Path.Combine(m_root, "Common Files", "Intuit", "DataProtect");
            Directory.CreateDirectory(m_configFolder);
            // A missing log counts as length 0, so Log then answers everything the host writes.
            m_logStart = File.Exists(m_log) ? new FileInfo(m_log).Length : 0;
        }

        public void Dispose()
        {
            // The fake parent is killed too, or its sleep would run its full 600 seconds; waiting
            // for exit lets both processes let go of files under m_root before the delete.
            foreach (Process p in new[] { m_host, m_parent })
            {
                if (p != null && !p.HasExited)
                {
                    p.Kill();
                    p.WaitForExit();
                }
            }
            Directory.Delete(m_root, true);
        }

        private void WriteCurrentConfigs()
        {
            foreach (string name in kConfigs)
            {
                File.WriteAllText(Path.Combine(m_configFolder, name), kCurrent);
            }
        }

        private Process StartHost()
        {
            // The path is quoted because the test's base folder may contain spaces.
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "IBuEngHost.exe") + "\"");
            // EnvironmentVariables reach the child only when UseShellExecute is false.
            info.UseShellExecute = false;
            info.EnvironmentVariables["ProgramFiles(x86)"] = m_root;
            // MONO_IOMAP=all makes Mono match Windows-style paths, with backslashes and any letter
            // case, against this file system.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            m_host = Process.Start(info);
            return m_host;
        }

        /// <summary>
        /// What the log got since the test began; empty while the host has not written it yet.
        /// </summary>
        private string Log()
        {
            if (!File.Exists(m_log))
            {
                return String.Empty;
            }
            // FileShare.ReadWrite is needed because the running host's Logger keeps its writer
            // open for appending.
            using (FileStream stream = new FileStream(m_log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // Math.Min keeps the seek inside the file: if the log is now shorter than at the
                // start, say 300 bytes against 5000, reading begins at byte 300, its end, and
                // answers empty text.
                stream.Seek(Math.Min(m_logStart, stream.Length), SeekOrigin.Begin);
                return new StreamReader(stream).ReadToEnd();
            }
        }

        private void WaitForLog(string text)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // Polls every 200 ms for at most 60 seconds; the Assert.Contains after the loop then
            // fails with the log text when the line never arrived.
            while (!Log().Contains(text) && watch.Elapsed < TimeSpan.FromSeconds(60))
            {
                Thread.Sleep(200);
            }
            Assert.Contains(text, Log());
        }

        [Fact]
        public void FirstStartFixesTheConfigFilesAndStops()
        {
            // Current already, but with an extra appSettings element; the test checks that this
            // file is left exactly as written.
            string current = "<configuration><appSettings /><startup useLegacyV2RuntimeActivationPolicy=\"true\"><supportedRuntime version=\"v4.0\" /></startup></configuration>";
            File.WriteAllText(Path.Combine(m_configFolder, kConfigs[0]), current);
            File.WriteAllText(Path.Combine(m_configFolder, kConfigs[1]), "<configuration><startup useLegacyV2RuntimeActivationPolicy=\"false\"><supportedRuntime version=\"v2.0.50727\"/></startup></configuration>");

            // The first start only fixes the configs and must exit by itself within 60 seconds;
            // the third config did not exist before and is read afterwards.
            Assert.True(StartHost().WaitForExit(60000));

            Assert.Equal(current, File.ReadAllText(Path.Combine(m_configFolder, kConfigs[0])));
            foreach (string name in new[] { kConfigs[1], kConfigs[2] })
            {
                string text = File.ReadAllText(Path.Combine(m_configFolder, name));
                Assert.Contains("useLegacyV2RuntimeActivationPolicy=\"true\"", text);
                // The expected " />" has a space that kCurrent lacks, so this checks text the host
                // wrote, not a copy of kCurrent.
                Assert.Contains("<supportedRuntime version=\"v4.0\" />", text);
                Assert.DoesNotContain("v2.0", text);
            }
            Assert.Contains("Fixed the app.config.", Log());
        }

        [Fact]
        public void NextStartOpensTheServiceAndMarksItselfReady()
        {
            WriteCurrentConfigs();

            StartHost();

            // With every config current the host stays up; once the mutex line is logged, the
            // earlier start line must be there too.
            WaitForLog("Success creating initialized mutex");
            Assert.Contains("service Start on different thread", Log());
            Assert.False(m_host.HasExited);
        }

        [Fact]
        public void HostExitsWhenItsParentUiExits()
        {
            WriteCurrentConfigs();
            // The fake parent is /bin/sleep copied under the name the host watches as its UI
            // process; chmod makes the copy runnable whatever mode File.Copy gave it.
            string parent = Path.Combine(m_root, "IntuitDataProtect");
            File.Copy("/bin/sleep", parent);
            Process.Start("chmod", "+x \"" + parent + "\"").WaitForExit();
            m_parent = Process.Start(new ProcessStartInfo(parent, "600") { UseShellExecute = false });

            StartHost();
            // Killing the parent before the host has attached its exit handler would leave nothing
            // to check.
            WaitForLog("adding exited handler for parent process");
            m_parent.Kill();

            Assert.True(m_host.WaitForExit(60000));
            // The host ends with code 1 when its parent goes away.
            Assert.Equal(1, m_host.ExitCode);
            Assert.Contains("Backup application has stopped. Exiting...", Log());
        }
    }
}
