using System.IO;
using System.Linq;
using Xunit;

namespace ServiceRestarter.Tests
{
    public class ProxyTests
    {
        private const string TeamViewer = @"LocalMachine\SOFTWARE\TeamViewer";
        private const string TeamViewer32 = @"LocalMachine\SOFTWARE\WOW6432Node\TeamViewer";
        private const string MachineProxySettings = @"LocalMachine\SOFTWARE\OblerelConnect\ProxySettings";
        private const string UserProxySettings = @"\SOFTWARE\OblerelConnect\ProxySettings";
        private const string ManualProxy = "{\"ProxyType\":2,\"ProxyAddress\":\"proxy.example\",\"Port\":3128,\"Username\":\"bob\"}";

        private static ProgramRun WithTeamViewer()
        {
            var run = new ProgramRun();
            run.SetValue(TeamViewer, "Proxy_Type", "int", "0");
            run.SetValue(TeamViewer32, "Proxy_Type", "int", "0");
            return run;
        }

        [Fact]
        public void ManualProxyIsWrittenToBothTeamViewerKeysAndTheFileDeleted()
        {
            using (var run = WithTeamViewer())
            {
                var file = run.ProxyFile(ManualProxy);

                Assert.Equal(0, run.Run("-p", file));

                foreach (var key in new[] { TeamViewer, TeamViewer32 })
                {
                    Assert.Equal("int:2", run.Value(key, "Proxy_Type"));
                    Assert.Equal("string:proxy.example:3128", run.Value(key, "Proxy_IP"));
                }
                Assert.False(File.Exists(file));
                Assert.Null(run.Value(MachineProxySettings, "ProxyConfig"));
            }
        }

        [Fact]
        public void UpdateOblerelRegistryWritesProxyConfigAndCopiesUserCredentials()
        {
            using (var run = WithTeamViewer())
            {
                run.SetValue(@"Users\S-1-5-21-100-200-300-1001" + UserProxySettings, "ProxyCredentials", "string", "user-blob");

                Assert.Equal(0, run.Run("--proxy-file", run.ProxyFile(ManualProxy), "--update-oblerel-registry"));

                Assert.Equal("string:{\"ProxyType\":2,\"ProxyAddress\":\"proxy.example\",\"Port\":3128}", run.Value(MachineProxySettings, "ProxyConfig"));
                Assert.Equal("string:user-blob", run.Value(MachineProxySettings, "ProxyCredentials"));
            }
        }

        [Fact]
        public void RunIsLoggedToTempFolderOrProgramDataFolder()
        {
            using (var run = new ProgramRun())
            {
                run.Run("-ubr");
                var log = Directory.GetFiles(run.Temp).Single();
                Assert.Matches(@"^OblerelConnect_\d{14}_ServiceRestarter\.log$", Path.GetFileName(log));
                Assert.Contains("UpdateOblerelRegistry=True", File.ReadAllText(log));

                run.Run("--log-to-programdata");
                // Off Windows the code's C:\ProgramData path is a folder of that name in the working folder.
                var programData = Path.Combine(run.Root, @"C:\ProgramData\Oblerel Dorvinia\Connect\Log");
                Assert.Matches(@"_ServiceRestarter\.log$", Directory.GetFiles(programData).Single());
                Assert.Single(Directory.GetFiles(run.Temp));
            }
        }

        [Fact]
        public void NoOrAutoProxyClearsProxyIp()
        {
            using (var run = WithTeamViewer())
            {
                run.SetValue(TeamViewer, "Proxy_IP", "string", "old.example:80");

                run.Run("-p", run.ProxyFile("{\"ProxyType\":1}"));

                Assert.Equal("int:1", run.Value(TeamViewer, "Proxy_Type"));
                Assert.Null(run.Value(TeamViewer, "Proxy_IP"));
            }
        }

        [Fact]
        public void MissingProxyFileLeavesOblerelKeysUnwritten()
        {
            using (var run = WithTeamViewer())
            {
                run.SetValue(@"Users\S-1-5-21-100-200-300-1001" + UserProxySettings, "ProxyCredentials", "string", "user-blob");

                Assert.Equal(0, run.Run("-p", Path.Combine(run.Root, "absent.dat"), "-ubr"));

                Assert.False(Directory.Exists(Path.Combine(run.Registry, "LocalMachine", "software", "oblerelconnect")));
                Assert.Contains("Warning: Proxy settings file not found", run.Log);
            }
        }

        [Fact]
        public void SystemAccountCredentialsAreNotCopied()
        {
            using (var run = WithTeamViewer())
            {
                run.SetValue(@"Users\S-1-5-18" + UserProxySettings, "ProxyCredentials", "string", "system-blob");

                run.Run("-p", run.ProxyFile(ManualProxy), "-ubr");

                Assert.NotNull(run.Value(MachineProxySettings, "ProxyConfig"));
                Assert.Null(run.Value(MachineProxySettings, "ProxyCredentials"));
            }
        }
    }
}
