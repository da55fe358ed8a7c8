using System.Diagnostics;
using System.IO;
using Xunit;

namespace ServiceRestarter.Tests
{
    public class ServiceTests
    {
        private static void Install(ProgramRun run, string service, string status) => File.WriteAllText(Path.Combine(run.Services, service), status + "\n");

        private static string[] History(ProgramRun run, string service) => File.ReadAllLines(Path.Combine(run.Services, service));

        [Fact]
        public void RestartTeamViewerStopsAndStartsIt()
        {
            using (var run = new ProgramRun())
            {
                Install(run, "TeamViewer", "Running");

                Assert.Equal(0, run.Run("-tv"));

                Assert.Equal(new[] { "Running", "Stopped", "Running" }, History(run, "TeamViewer"));
            }
        }

        [Fact]
        public void RestartServicesRestartsOblerelServicesAndBcupdate()
        {
            using (var run = new ProgramRun())
            {
                Install(run, "OblerelConnectNotificationClient", "Running");
                Install(run, "OblerelConnectSyncClient", "Running");
                var bcupdate = Path.Combine(run.Root, "bcupdate");
                File.Copy("/bin/sleep", bcupdate);
                Process.Start("chmod", $"+x \"{bcupdate}\"").WaitForExit();
                var updater = Process.Start(new ProcessStartInfo(bcupdate, "60") { UseShellExecute = false });
                try
                {
                    Assert.Equal(0, run.Run("-svc"));

                    Assert.Equal(new[] { "Running", "Stopped", "Running" }, History(run, "OblerelConnectNotificationClient"));
                    Assert.Equal(new[] { "Running", "Stopped", "Running" }, History(run, "OblerelConnectSyncClient"));
                    Assert.True(updater.WaitForExit(5000));
                    Assert.Contains($"Restarting bcupdate.exe from {bcupdate}", run.Log);
                    Assert.Contains("bcupdate.exe restarted successfully", run.Log);
                }
                finally
                {
                    if (!updater.HasExited)
                    {
                        updater.Kill();
                    }
                }
            }
        }

        [Fact]
        public void NoArgumentsRestartsTeamViewer()
        {
            using (var run = new ProgramRun())
            {
                Install(run, "TeamViewer", "Running");

                Assert.Equal(0, run.Run());

                Assert.Equal(new[] { "Running", "Stopped", "Running" }, History(run, "TeamViewer"));
            }
        }

        [Fact]
        public void TeamViewerNotInstalledIsSkipped()
        {
            using (var run = new ProgramRun())
            {
                Assert.Equal(0, run.Run("-tv"));

                Assert.Contains("TeamViewer service not found - skipping restart", run.Log);
            }
        }

        [Fact]
        public void TeamViewerThatCannotBeStoppedFailsBothTriesWithExitCode1()
        {
            using (var run = new ProgramRun())
            {
                Install(run, "TeamViewer", "Stopped");

                Assert.Equal(1, run.Run("--restart-teamviewer"));

                Assert.Contains("failed on attempt 2", run.Log);
                Assert.Equal(new[] { "Stopped" }, History(run, "TeamViewer"));
            }
        }
    }
}
