/*
 * Runs the certified-report service against the stub host libraries, with each test in its own
 * temporary config folder that the CRG_CONFIG_FOLDER environment variable points the stubs at.
 * Each test builds data folders holding a Job Cost file of commitment lines and an empty AP file,
 * writes settings through the setup program, lists the folders in datafolders.txt and starts the
 * service. Tests wait for crgLastRun.bin to learn that a run finished and read crgErrorLog.txt for
 * failures, while a registry interval value makes runs repeat quickly.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace CertifiedReportGeneratorService.Tests {
    public class ServiceTests : IDisposable {
        const string RegistryKey = @"Software\Timberline\General";
        const string IntervalValue = "CertifiedReportGenerationInterval";
        /// <summary>
        /// The folder name is new for each instance, and xUnit builds a new instance for each test,
        /// so tests never share config files.
        /// </summary>
        readonly string configFolder = Path.Combine(Path.GetTempPath(), "crg-test-" + Guid.NewGuid().ToString("N"));

        class HostedService : CertifiedReportGeneratorService {
            public void Start() {
                OnStart(new string[0]);
            }
        }

        public ServiceTests() {
            // The stub Paths reads this variable on every access, so every config file the service
            // touches resolves into configFolder.
            Environment.SetEnvironmentVariable("CRG_CONFIG_FOLDER", configFolder);
            Directory.CreateDirectory(configFolder);
        }

        /// <summary>
        /// Runs after each test and is also called during a test to drop the interval; passing
        /// false ignores a value that is already absent.
        /// </summary>
        public void Dispose() {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(RegistryKey, true)) {
                if (key != null) {
                    key.DeleteValue(IntervalValue, false);
                }
            }
        }

        string ConfigFile(string name) {
            return Path.Combine(configFolder, name);
        }

        /// <summary>
        /// Without withJobCost the folder lacks master.jcm, which the stub OpenDataFile answers
        /// with -1.
        /// </summary>
        string DataFolder(string name, bool withJobCost, params string[] commitments) {
            string folder = Directory.CreateDirectory(ConfigFile(name)).FullName;
            if (withJobCost) {
                File.WriteAllLines(Path.Combine(folder, "master.jcm"), commitments);
            }
            File.WriteAllText(Path.Combine(folder, "master.apm"), "");
            return folder;
        }

        // Writes the settings through the setup's start.
        static void WriteSettings(string password) {
            // The setup's Main is found as the assembly's entry point, and its six arguments go in
            // as one string array, wrapped in an object array for Invoke.
            object exitCode = Assembly.Load("CertifiedReportServiceSetup").EntryPoint.Invoke(null,
                new object[] { new[] { "3", "15", "PM", "true", "alice", password } });
            Assert.Equal(0, (int)exitCode);
        }

        // Starts the service on a short registry interval, kept so that each run reschedules the next one soon.
        void StartRepeatedRuns(string password, params string[] dataFolders) {
            WriteSettings(password);
            if (dataFolders != null) {
                File.WriteAllLines(ConfigFile("datafolders.txt"), dataFolders);
            }
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(RegistryKey)) {
                key.SetValue(IntervalValue, "300");
            }
            new HostedService().Start();
        }

        // As above, with the interval removed again at once so that the run reschedules at the configured time.
        void StartScheduledRun(string password, params string[] dataFolders) {
            StartRepeatedRuns(password, dataFolders);
            Dispose();
        }

        // Removes the short interval and lets the run already scheduled reschedule at the configured time.
        void StopRepeatedRuns() {
            Dispose();
            Thread.Sleep(1000);
        }

        static void WaitFor(Func<bool> done) {
            // Polls at most 100 times, 100 ms apart, so it gives up after about 10 seconds without
            // failing; the asserts that follow then report the timeout.
            for (int i = 0; i < 100 && !done(); i++) {
                Thread.Sleep(100);
            }
        }

        [Fact]
        public void StartWithoutSettingsLogsTheFailure() {
            new HostedService().Start();
            Assert.Contains("Failed to read configuration file on startup.", File.ReadAllText(ConfigFile("crgErrorLog.txt")));
        }

        [Fact]
        public void ScheduledRunGeneratesReportsForEveryDataFolder() {
            // The blank commitment line and the blank entry in the folder list are both skipped,
            // so each report holds only the real commitments.
            string first = DataFolder("first", true, "C-100", "", "C-101");
            string second = DataFolder("second", true, "C-200", "C-201");
            StartScheduledRun("secret", first, "", second);
            WaitFor(() => File.Exists(ConfigFile("crgLastRun.bin")));
            Assert.Equal(new[] { "C-100", "C-101" }, File.ReadAllLines(Path.Combine(first, "certifiedreports.txt")));
            Assert.Equal(new[] { "C-200", "C-201" }, File.ReadAllLines(Path.Combine(second, "certifiedreports.txt")));
            Assert.True(File.Exists(ConfigFile("crgLastRun.bin")));
        }

        [Fact]
        public void ScheduledRunLogsAFolderWithoutJobCostAndGoesOn() {
            string missing = DataFolder("missing", false);
            string done = DataFolder("done", true, "C-300");
            StartScheduledRun("secret", missing, done);
            WaitFor(() => File.Exists(ConfigFile("crgLastRun.bin")));
            // The folder without a Job Cost file is logged and gets no report, yet the folder
            // after it is still processed.
            Assert.Contains("Failed to open JCM for " + missing + ".", File.ReadAllText(ConfigFile("crgErrorLog.txt")));
            Assert.False(File.Exists(Path.Combine(missing, "certifiedreports.txt")));
            Assert.Equal(new[] { "C-300" }, File.ReadAllLines(Path.Combine(done, "certifiedreports.txt")));
        }

        [Fact]
        public void ScheduledRunWithAnEmptyPasswordIsRefusedAndTriedAgain() {
            string folder = DataFolder("refused", true, "C-400");
            // The stub sign-in rejects an empty password, so the repeated runs keep failing and
            // nothing is written within these 2 seconds.
            StartRepeatedRuns("", folder);
            Thread.Sleep(2000);
            Assert.False(File.Exists(Path.Combine(folder, "certifiedreports.txt")));
            Assert.False(File.Exists(ConfigFile("crgLastRun.bin")));
            // A later repeated run must pick up the new settings without a restart of the service.
            WriteSettings("secret");
            WaitFor(() => File.Exists(ConfigFile("crgLastRun.bin")));
            StopRepeatedRuns();
            Assert.Equal(new[] { "C-400" }, File.ReadAllLines(Path.Combine(folder, "certifiedreports.txt")));
        }

        [Fact]
        public void ScheduledRunThatFailsIsTriedAgain() {
            string folder = DataFolder("late", true, "C-500");
            // A null array, not an empty one, skips writing datafolders.txt, so the first run
            // fails to read the list and logs; writing the list afterwards lets a retry succeed.
            StartRepeatedRuns("secret", null);
            WaitFor(() => File.Exists(ConfigFile("crgErrorLog.txt")));
            File.WriteAllLines(ConfigFile("datafolders.txt"), new[] { folder });
            WaitFor(() => File.Exists(ConfigFile("crgLastRun.bin")));
            StopRepeatedRuns();
            Assert.Equal(new[] { "C-500" }, File.ReadAllLines(Path.Combine(folder, "certifiedreports.txt")));
        }

        [Fact]
        public void InstallerRegistersTheServiceToStartAutomaticallyAsLocalSystem() {
            using (ProjectInstaller installer = new ProjectInstaller()) {
                // Single throws unless the installer holds exactly one installer of each type.
                ServiceInstaller service = installer.Installers.OfType<ServiceInstaller>().Single();
                ServiceProcessInstaller process = installer.Installers.OfType<ServiceProcessInstaller>().Single();
                Assert.Equal(new CertifiedReportGeneratorService().ServiceName, service.ServiceName);
                Assert.Equal(ServiceStartMode.Automatic, service.StartType);
                Assert.Equal(ServiceAccount.LocalSystem, process.Account);
            }
        }
    }
}
