using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Xml.Linq;

namespace ServiceRestarter.Tests
{
    // One run of ServiceRestarter.exe under Mono, in folders of its own: the registry (MONO_REGISTRY_PATH),
    // the temp folder (TMPDIR), the service stand-in's folder (SERVICE_CONTROL_DIR) and the working folder.
    public sealed class ProgramRun : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "srtest-" + Guid.NewGuid().ToString("N"));
        public string Registry => Path.Combine(Root, "reg");
        public string Temp => Path.Combine(Root, "tmp");
        public string Services => Path.Combine(Root, "svc");

        public ProgramRun()
        {
            Directory.CreateDirectory(Temp);
            Directory.CreateDirectory(Services);
        }

        public int Run(params string[] args)
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ServiceRestarter.exe");
            var start = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args))
            {
                UseShellExecute = false,
                WorkingDirectory = Root
            };
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Registry;
            start.EnvironmentVariables["TMPDIR"] = Temp;
            start.EnvironmentVariables["SERVICE_CONTROL_DIR"] = Services;
            using (var process = Process.Start(start))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        public string Log => string.Concat(Directory.GetFiles(Temp, "*.log").Select(File.ReadAllText));

        // The proxy file as the Oblerel Connect client writes it: UTF-8 JSON XOR'd with the program's key.
        public string ProxyFile(string json)
        {
            var key = Encoding.UTF8.GetBytes("XOR_KEY_PLACEHOLDER");
            var path = Path.Combine(Root, "proxy.dat");
            File.WriteAllBytes(path, Encoding.UTF8.GetBytes(json).Select((b, i) => (byte)(b ^ key[i % key.Length])).ToArray());
            return path;
        }

        // Mono keeps a registry key as a folder under its hive's, named in lower case, holding values.xml.
        private string ValuesFile(string key)
        {
            var hive = key.Substring(0, key.IndexOf('\\'));
            return Path.Combine(Registry, hive, Path.Combine(key.Substring(hive.Length + 1).ToLowerInvariant().Split('\\')), "values.xml");
        }

        public void SetValue(string key, string name, string type, string value)
        {
            var file = ValuesFile(key);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            var values = File.Exists(file) ? File.ReadAllText(file).Replace("</values>", "") : "<values>";
            File.WriteAllText(file, $"{values}<value name=\"{name}\" type=\"{type}\">{SecurityElement.Escape(value)}</value></values>");
        }

        public string Value(string key, string name)
        {
            var file = ValuesFile(key);
            if (!File.Exists(file))
            {
                return null;
            }
            return XDocument.Load(file).Root.Elements("value").Where(v => (string)v.Attribute("name") == name)
                .Select(v => v.Attribute("type").Value + ":" + v.Value).FirstOrDefault();
        }

        public void Dispose()
        {
            Directory.Delete(Root, true);
        }
    }
}
