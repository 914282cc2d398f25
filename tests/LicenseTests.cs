using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using torviria.Licensing;
using Xunit;

namespace torviria.Tests
{
    public class LicenseTests
    {
        static LicenseTests()
        {
            // LicenseState keeps its file under the local application data folder, which Mono
            // takes from XDG_DATA_HOME; the README's command also gives the run a new HOME, so
            // that the registry's trial times start afresh too.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", NewFolder());
        }

        [Fact]
        public void LicenceRulesPassTheirSelfChecks()
        {
            LicenseState.RunDebugSelfCheck();
            LicenseService.RunDebugSelfCheck();
        }

        [Fact]
        public async Task ServiceRefusesAnOverlongKeyLocally()
        {
            LicenseOperationResult result = await LicenseService.ActivateAsync(new string('k', 257), "install");

            Assert.Equal(LicenseOperationStatus.Invalid, result.Status);
            Assert.Equal("Enter a valid license key.", result.Message);
        }

        [Fact]
        public async Task FreshInstallStartsTheTrial()
        {
            LicenseState.Initialize();

            Assert.Equal(LicenseStatus.Trial, LicenseState.Status);
            Assert.Equal("Trial — 14 days remaining", LicenseState.StatusText);
            Assert.False(LicenseState.IsActivationDenied(isStarting: true));
            Assert.True(File.Exists(Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME"), "torviria", "license.json")));

            await LicenseState.ActivateAsync(" ");
            Assert.Equal("Enter a valid license key.", LicenseState.Message);
            Assert.Equal(LicenseStatus.Trial, LicenseState.Status);
            Assert.False(LicenseState.HasActivatedLicense);

            Assert.True((await LicenseState.ValidateForUpdateAsync()).IsSuccess);

            LicenseOperationResult refresh = await LicenseState.RefreshLicenseAsync(force: false);
            Assert.Equal(LicenseOperationStatus.Invalid, refresh.Status);
            Assert.Equal("No active license.", refresh.Message);
        }

        [Fact]
        public void CommandLineDeactivationWithoutLicenceSucceeds()
        {
            string home = NewFolder();

            Assert.Equal(0, RunDeactivate(home));
            Assert.True(File.Exists(Path.Combine(home, ".local", "share", "torviria", "license.json")));
        }

        [Fact]
        public void CommandLineDeactivationKeepsDamagedStateAndFails()
        {
            string home = NewFolder();
            string folder = Path.Combine(home, ".local", "share", "torviria");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "license.json"), "broken");
            File.WriteAllText(Path.Combine(folder, "license.json.bak"), "broken");

            Assert.Equal(2, RunDeactivate(home));
            Assert.Single(Directory.GetFiles(folder, "license.json.corrupt-*"));
            Assert.Single(Directory.GetFiles(folder, "license.json.bak.corrupt-*"));
            Assert.False(File.Exists(Path.Combine(folder, "license.json")));
        }

        private static int RunDeactivate(string home)
        {
            var start = new ProcessStartInfo("mono", "\"" + typeof(App).Assembly.Location + "\" --deactivate")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            start.EnvironmentVariables["HOME"] = home;
            start.EnvironmentVariables.Remove("XDG_DATA_HOME");
            using (Process process = Process.Start(start))
            {
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        private static string NewFolder()
        {
            string path = Path.Combine(Path.GetTempPath(), "torviria-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
