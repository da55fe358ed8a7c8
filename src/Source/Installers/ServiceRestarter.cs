using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Diagnostics;
using Connect.Utils;
using System.ServiceProcess;
using Microsoft.Win32;
using System.Web.Script.Serialization;

namespace ServiceRestarter
{
    internal class Program
    {
        private class CommandLineArgs
        {
            public string ProxyFile { get; set; }
            public bool RestartTeamViewer { get; set; }
            public bool RestartServices { get; set; }
            public bool UpdateOblerelRegistry { get; set; }
        }

        
        public static void Main(string[] args)
        {
            Logger logger = null;
            bool canLog = false;
            bool shouldExit1 = false;
            
            try
            {
                
                string logDir;
                if (args.Any(a => a.Equals("--log-to-programdata", StringComparison.OrdinalIgnoreCase)))
                {
                    logDir = @"C:\ProgramData\Oblerel Dorvinia\Connect\Log";
                    Directory.CreateDirectory(logDir);  
                }
                else
                {
                    logDir = Path.GetTempPath();  
                }
                
                string logFile = $"OblerelConnect_{DateTime.Now:yyyyMMddHHmmss}_ServiceRestarter.log";
                var logFullPath = Path.Combine(logDir, logFile);
                logger = new Logger();
                logger.Open(logFullPath);
                canLog = true;
            }
            catch (Exception)
            {
            }

            try
            {
                var sw = new Stopwatch();
                sw.Start();

                
                var cmdArgs = ParseArguments(args);

                if (canLog)
                {
                    logger?.Log($"Parsed arguments: ProxyFile={cmdArgs.ProxyFile ?? "null"}, " +
                                $"RestartTeamViewer={cmdArgs.RestartTeamViewer}, " +
                                $"RestartServices={cmdArgs.RestartServices}, " +
                                $"UpdateOblerelRegistry={cmdArgs.UpdateOblerelRegistry}");
                }

                
                if (!string.IsNullOrEmpty(cmdArgs.ProxyFile))
                {
                    if (canLog)
                    {
                        logger?.Log($"Updating TeamViewer proxy registry from file: {cmdArgs.ProxyFile}");
                    }
                    
                    UpdateTeamViewerProxyRegistry(cmdArgs.ProxyFile, logger, canLog);
                    
                    
                    if (cmdArgs.UpdateOblerelRegistry)
                    {
                        if (canLog)
                        {
                            logger?.Log($"Updating OblerelConnect proxy registry to HKLM from file: {cmdArgs.ProxyFile}");
                        }
                        UpdateOblerelConnectProxyRegistry(cmdArgs.ProxyFile, logger, canLog);
                    }
                    
                    
                    try
                    {
                        if (File.Exists(cmdArgs.ProxyFile))
                        {
                            File.Delete(cmdArgs.ProxyFile);
                            if (canLog)
                            {
                                logger?.Log($"Deleted temp proxy file: {cmdArgs.ProxyFile}");
                            }
                        }
                    }
                    catch (Exception deleteEx)
                    {
                        if (canLog)
                        {
                            logger?.Log($"Warning: Could not delete temp file {cmdArgs.ProxyFile}: {deleteEx.Message}");
                        }
                    }
                }

                
                if (cmdArgs.RestartTeamViewer)
                {
                    if (canLog)
                    {
                        logger?.Log("Restarting TeamViewer service");
                    }
                    
                    
                    bool tvRestartSuccess = RestartTeamViewerService(logger, canLog, 60000);
                    
                    
                    if (!tvRestartSuccess)
                    {
                        shouldExit1 = true;
                        if (canLog)
                        {
                            logger?.Log("TeamViewer restart failed - will exit with code 1 to notify caller");
                        }
                    }
                }

                if (cmdArgs.RestartServices)
                {
                    if (canLog)
                    {
                        logger?.Log("Restarting OblerelConnect services and updater");
                    }
                    
                    RestartOblerelServices(logger, canLog, 60000);
                }

                sw.Stop();
                if (canLog)
                {
                    logger?.Log($"Service restart completed, time elapsed: {sw.Elapsed.TotalSeconds} seconds.");
                }

                
                if (shouldExit1)
                {
                    if (canLog)
                    {
                        logger?.Log("Exiting with code 1 (TeamViewer restart failed)");
                    }
                    Environment.ExitCode = 1;
                }
                else
                {
                    if (canLog)
                    {
                        logger?.Log("Exiting with code 0 (all operations succeeded)");
                    }
                    Environment.ExitCode = 0;
                }
            }
            catch (Exception ex)
            {
                if (canLog)
                {
                    logger?.Log($"Failed to restart services, exception message:{ex.Message}, exception type:{ex.GetType()}, exception details:{ex}.");
                }
                
                Environment.ExitCode = 2;
            }
            finally
            {
                if (canLog)
                {
                    logger?.Dispose();
                }
            }
        }

        
        private static CommandLineArgs ParseArguments(string[] args)
        {
            var result = new CommandLineArgs();

            
            if (args.Length == 0)
            {
                result.RestartTeamViewer = true;
                return result;
            }

            
            for (int i = 0; i < args.Length; i++)
            {
                var arg = args[i];

                if (arg.Equals("--proxy-file", StringComparison.OrdinalIgnoreCase) || 
                    arg.Equals("-p", StringComparison.OrdinalIgnoreCase))
                {
                    if (i + 1 < args.Length)
                    {
                        result.ProxyFile = args[i + 1];
                        i++; 
                    }
                }
                else if (arg.Equals("--restart-teamviewer", StringComparison.OrdinalIgnoreCase) || 
                         arg.Equals("-tv", StringComparison.OrdinalIgnoreCase))
                {
                    result.RestartTeamViewer = true;
                }
                else if (arg.Equals("--restart-services", StringComparison.OrdinalIgnoreCase) || 
                         arg.Equals("-svc", StringComparison.OrdinalIgnoreCase))
                {
                    result.RestartServices = true;
                }
                else if (arg.Equals("--update-oblerel-registry", StringComparison.OrdinalIgnoreCase) || 
                         arg.Equals("-ubr", StringComparison.OrdinalIgnoreCase))
                {
                    result.UpdateOblerelRegistry = true;
                }
            }

            return result;
        }

        
        private static void UpdateTeamViewerProxyRegistry(string proxyFilePath, Logger logger, bool canLog)
        {
            try
            {
                
                string proxyAddress = "";
                string proxyPort = "8080";
                int proxyType = 1;  

                
                if (File.Exists(proxyFilePath))
                {
                    if (canLog)
                    {
                        logger?.Log($"Reading proxy settings from encrypted file: {proxyFilePath}");
                    }

                    try
                    {
                        
                        var encryptedBytes = File.ReadAllBytes(proxyFilePath);
                        var decryptedBytes = XorDecrypt(encryptedBytes);
                        string jsonContent = Encoding.UTF8.GetString(decryptedBytes);

                        var serializer = new JavaScriptSerializer();
                        var proxyObj = serializer.Deserialize<System.Collections.Generic.Dictionary<string, object>>(jsonContent);

                        if (proxyObj != null)
                        {
                            if (proxyObj.ContainsKey("ProxyType"))
                            {
                                proxyType = Convert.ToInt32(proxyObj["ProxyType"]);
                            }
                            if (proxyObj.ContainsKey("ProxyAddress"))
                            {
                                proxyAddress = proxyObj["ProxyAddress"]?.ToString() ?? "";
                            }
                            if (proxyObj.ContainsKey("Port"))
                            {
                                proxyPort = proxyObj["Port"]?.ToString() ?? "8080";
                            }
                        }

                        if (canLog)
                        {
                            logger?.Log($"Parsed proxy settings: TeamViewerProxyType={proxyType}, Address={proxyAddress}:{proxyPort}");
                        }
                    }
                    catch (Exception ex)
                    {
                        if (canLog)
                        {
                            logger?.Log($"Error reading/decrypting proxy settings file: {ex.Message}");
                        }
                    }
                }
                else
                {
                    if (canLog)
                    {
                        logger?.Log($"Warning: Proxy settings file not found: {proxyFilePath}");
                    }
                }

                
                
                string modeDesc = proxyType == 0 ? "No Proxy" :
                                  proxyType == 1 ? "Auto Detect" : "Manual";
                if (canLog)
                {
                    logger?.Log($"Setting TeamViewer to {modeDesc} mode (Proxy_Type={proxyType})");
                }

                
                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\TeamViewer", true))
                {
                    if (key != null)
                    {
                        key.SetValue("Proxy_Type", proxyType, RegistryValueKind.DWord);
                        
                        if (proxyType == 2 && !string.IsNullOrWhiteSpace(proxyAddress))
                        {
                            
                            key.SetValue("Proxy_IP", $"{proxyAddress}:{proxyPort}", RegistryValueKind.String);
                            if (canLog)
                            {
                                logger?.Log($"Updated TeamViewer registry (WOW6432Node): Proxy_Type={proxyType}, Proxy_IP={proxyAddress}:{proxyPort}");
                            }
                        }
                        else
                        {
                            
                            try
                            {
                                key.DeleteValue("Proxy_IP", false);
                                if (canLog)
                                {
                                    logger?.Log($"Updated TeamViewer registry (WOW6432Node): Proxy_Type={proxyType}, Proxy_IP cleared");
                                }
                            }
                            catch
                            {
                                if (canLog)
                                {
                                    logger?.Log($"Updated TeamViewer registry (WOW6432Node): Proxy_Type={proxyType}");
                                }
                            }
                        }
                    }
                    else
                    {
                        if (canLog)
                        {
                            logger?.Log("Warning: TeamViewer registry key not found (SOFTWARE\\WOW6432Node\\TeamViewer)");
                        }
                    }
                }

                
                using (var key64 = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\TeamViewer", true))
                {
                    if (key64 != null)
                    {
                        key64.SetValue("Proxy_Type", proxyType, RegistryValueKind.DWord);
                        
                        if (proxyType == 2 && !string.IsNullOrWhiteSpace(proxyAddress))
                        {
                            
                            key64.SetValue("Proxy_IP", $"{proxyAddress}:{proxyPort}", RegistryValueKind.String);
                            if (canLog)
                            {
                                logger?.Log($"Updated TeamViewer registry (64-bit): Proxy_Type={proxyType}, Proxy_IP={proxyAddress}:{proxyPort}");
                            }
                        }
                        else
                        {
                            
                            try
                            {
                                key64.DeleteValue("Proxy_IP", false);
                                if (canLog)
                                {
                                    logger?.Log($"Updated TeamViewer registry (64-bit): Proxy_Type={proxyType}, Proxy_IP cleared");
                                }
                            }
                            catch
                            {
                                if (canLog)
                                {
                                    logger?.Log($"Updated TeamViewer registry (64-bit): Proxy_Type={proxyType}");
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (canLog)
                {
                    logger?.Log($"Error updating TeamViewer proxy registry: {ex.Message}");
                }
            }
        }

        
        private static void UpdateOblerelConnectProxyRegistry(string proxyFilePath, Logger logger, bool canLog)
        {
            try
            {
                
                if (!File.Exists(proxyFilePath))
                {
                    if (canLog)
                    {
                        logger?.Log($"Warning: Proxy settings file not found: {proxyFilePath}");
                    }
                    return;
                }

                if (canLog)
                {
                    logger?.Log($"Reading proxy settings from encrypted file: {proxyFilePath}");
                }

                
                byte[] encryptedBytes = File.ReadAllBytes(proxyFilePath);
                byte[] decryptedBytes = XorDecrypt(encryptedBytes);
                string jsonContent = Encoding.UTF8.GetString(decryptedBytes);

                var serializer = new JavaScriptSerializer();
                var proxyObj = serializer.Deserialize<System.Collections.Generic.Dictionary<string, object>>(jsonContent);

                if (proxyObj == null)
                {
                    if (canLog)
                    {
                        logger?.Log("Warning: Failed to parse proxy settings JSON");
                    }
                    return;
                }

                
                var proxyType = proxyObj.ContainsKey("ProxyType") ? Convert.ToInt32(proxyObj["ProxyType"]) : 1;
                var proxyAddress = proxyObj.ContainsKey("ProxyAddress") ? proxyObj["ProxyAddress"]?.ToString() ?? "" : "";
                var proxyPort = proxyObj.ContainsKey("Port") ? Convert.ToInt32(proxyObj["Port"]) : 0;
                var username = proxyObj.ContainsKey("Username") ? proxyObj["Username"]?.ToString() ?? "" : "";
                var hasCredentials = !string.IsNullOrEmpty(username);

                if (canLog)
                {
                    logger?.Log($"Parsed proxy settings: Type={proxyType}, Address={proxyAddress}, Port={proxyPort}, HasCredentials={hasCredentials}");
                }

                
                var updatedConfig = new System.Collections.Generic.Dictionary<string, object>
                {
                    { "ProxyType", proxyType },
                    { "ProxyAddress", proxyAddress },
                    { "Port", proxyPort }
                };

                
                
                string configJson = serializer.Serialize(updatedConfig);

                using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\OblerelConnect\ProxySettings"))
                {
                    if (key != null)
                    {
                        key.SetValue("ProxyConfig", configJson, RegistryValueKind.String);
                        if (canLog)
                        {
                            logger?.Log($"Successfully updated OblerelConnect proxy registry in HKLM: {configJson}");
                        }
                    }
                    else
                    {
                        if (canLog)
                        {
                            logger?.Log("Warning: Failed to create/open OblerelConnect registry key in HKLM");
                        }
                    }
                }

                
                if (hasCredentials)
                {
                    if (canLog)
                    {
                        logger?.Log($"Credentials found in encrypted file for user={username} - will copy from HKCU to HKLM");
                    }
                }

                
                
                CopyProxyCredentialsFromHKCUtoHKLM(logger, canLog);
            }
            catch (Exception ex)
            {
                if (canLog)
                {
                    logger?.Log($"Error updating OblerelConnect proxy registry: {ex.Message}");
                }
            }
        }

        
        private static void CopyProxyCredentialsFromHKCUtoHKLM(Logger logger, bool canLog)
        {
            try
            {
                string foundUserSid = null;
                string foundUserPath = null;
                
                using (var usersKey = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Default))
                {
                    if (usersKey != null)
                    {
                        var subKeys = usersKey.GetSubKeyNames();
                        foreach (var subKeyName in subKeys)
                        {
                            
                            if (subKeyName.StartsWith("S-1-5-18", StringComparison.OrdinalIgnoreCase) || 
                                subKeyName.StartsWith("S-1-5-19", StringComparison.OrdinalIgnoreCase) || 
                                subKeyName.StartsWith("S-1-5-20", StringComparison.OrdinalIgnoreCase))
                            {
                                continue; 
                            }
                            
                            var userProxyPath = $@"{subKeyName}\SOFTWARE\OblerelConnect\ProxySettings";
                            using (var userKey = usersKey.OpenSubKey(userProxyPath))
                            {
                                if (userKey != null)
                                {
                                    var credValue = userKey.GetValue("ProxyCredentials");
                                    if (credValue != null)
                                    {
                                        foundUserSid = subKeyName;
                                        foundUserPath = userProxyPath;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
                
                if (string.IsNullOrEmpty(foundUserSid) || string.IsNullOrEmpty(foundUserPath))
                {
                    if (canLog)
                    {
                        logger?.Log("No DPAPI credentials found in any user's HKCU - skipping credential copy");
                    }
                    return;
                }
                
                if (canLog)
                {
                    logger?.Log($"Found user credentials at: HKU\\{foundUserPath}");
                }

                
                string hkcuCredValue = null;
                
                using (var usersKey = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Default))
                {
                    using (var userKey = usersKey.OpenSubKey(foundUserPath))
                    {
                        if (userKey != null)
                        {
                            hkcuCredValue = userKey.GetValue("ProxyCredentials")?.ToString();
                        }
                    }
                }

                
                if (string.IsNullOrEmpty(hkcuCredValue))
                {
                    if (canLog)
                    {
                        logger?.Log("ProxyCredentials value is empty in HKCU - nothing to copy");
                    }
                    return;
                }

                
                using (var hklmKey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\OblerelConnect\ProxySettings"))
                {
                    if (hklmKey != null)
                    {
                        hklmKey.SetValue("ProxyCredentials", hkcuCredValue, RegistryValueKind.String);
                        if (canLog)
                        {
                            logger?.Log($"Successfully copied ProxyCredentials from HKCU to HKLM (length: {hkcuCredValue.Length} chars)");
                        }
                    }
                    else
                    {
                        if (canLog)
                        {
                            logger?.Log("Warning: Failed to create/open HKLM registry key for credential copy");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (canLog)
                {
                    logger?.Log($"Error copying proxy credentials from HKCU to HKLM: {ex.Message}");
                }
            }
        }

        
        private static bool RestartTeamViewerService(Logger logger, bool canLog, int restartTimeout)
        {
            var tvService = "TeamViewer";
            
            
            if (!WindowsServiceUtil.ServiceExists(tvService))
            {
                if (canLog)
                {
                    logger?.Log($"TeamViewer service not found - skipping restart (not installed)");
                }
                return true;  
            }
            
            const int MAX_RETRIES = 2;
            
            
            for (int attempt = 1; attempt <= MAX_RETRIES; attempt++)
            {
                try
                {
                    if (canLog)
                    {
                        logger?.Log($"Attempting to restart {tvService} service (attempt {attempt}/{MAX_RETRIES})");
                    }
                    WindowsServiceUtil.RestartService(tvService, restartTimeout);
                    if (canLog)
                    {
                        logger?.Log($"Succeeded to restart the {tvService} service on attempt {attempt}.");
                    }
                    return true;  
                }
                catch (Exception ex)
                {
                    if (canLog)
                    {
                        logger?.Log($"TeamViewer service restart failed on attempt {attempt}: {ex.Message}");
                    }
                    
                    
                    if (attempt < MAX_RETRIES)
                    {
                        if (canLog)
                        {
                            logger?.Log("Waiting 5 seconds before retry...");
                        }
                        Thread.Sleep(5000);
                    }
                    else
                    {
                        if (canLog)
                        {
                            logger?.Log($"All {MAX_RETRIES} restart attempts failed.");
                            logger?.Log("This is normal - TeamViewer protects its service from external restart.");
                            logger?.Log("Registry changes have been applied and will take effect when TeamViewer reconnects or restarts naturally.");
                        }
                    }
                }
            }
            
            return false;  
        }

        
        private static void RestartOblerelServices(Logger logger, bool canLog, int restartTimeout)
        {
            
            try
            {
                WindowsServiceUtil.RestartService("OblerelConnectNotificationClient", restartTimeout);
                if (canLog)
                {
                    logger?.Log("Succeeded to restart the OblerelConnectNotificationClient service.");
                }
            }
            catch (Exception ex)
            {
                if (canLog)
                {
                    logger?.Log($"Failed to restart OblerelConnectNotificationClient service: {ex.Message}");
                }
            }

            
            try
            {
                WindowsServiceUtil.RestartService("OblerelConnectSyncClient", restartTimeout);
                if (canLog)
                {
                    logger?.Log("Succeeded to restart the OblerelConnectSyncClient service.");
                }
            }
            catch (Exception ex)
            {
                if (canLog)
                {
                    logger?.Log($"Failed to restart OblerelConnectSyncClient service: {ex.Message}");
                }
            }

            
            
            try
            {
                string bcupdatePath = null;
                var bcupdateProcesses = Process.GetProcessesByName("bcupdate");
                
                if (bcupdateProcesses.Length > 0)
                {
                    
                    var mainModule = bcupdateProcesses[0].MainModule;
                    if (mainModule != null)
                    {
                        bcupdatePath = mainModule.FileName;
                    }
                    
                    
                    foreach (var process in bcupdateProcesses)
                    {
                        if (canLog)
                        {
                            logger?.Log($"Killing bcupdate.exe process (PID: {process.Id})");
                        }
                        process.Kill();
                        process.WaitForExit(5000);  
                        if (canLog)
                        {
                            logger?.Log($"bcupdate.exe process terminated (PID: {process.Id})");
                        }
                    }
                    
                    
                    if (!string.IsNullOrEmpty(bcupdatePath) && File.Exists(bcupdatePath))
                    {
                        if (canLog)
                        {
                            logger?.Log($"Restarting bcupdate.exe from {bcupdatePath}");
                        }
                        Process.Start(bcupdatePath);
                        if (canLog)
                        {
                            logger?.Log($"bcupdate.exe restarted successfully");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (canLog)
                {
                    logger?.Log($"Failed to restart bcupdate.exe: {ex.Message}");
                }
            }
        }
        
        
        private static byte[] XorDecrypt(byte[] data)
        {
            const string KEY = "XOR_KEY_PLACEHOLDER";
            byte[] keyBytes = Encoding.UTF8.GetBytes(KEY);
            
            byte[] decrypted = new byte[data.Length];
            for (int i = 0; i < data.Length; i++)
            {
                decrypted[i] = (byte)(data[i] ^ keyBytes[i % keyBytes.Length]);
            }
            return decrypted;
        }
    }
}
