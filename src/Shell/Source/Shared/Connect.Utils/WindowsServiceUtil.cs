using System;
using System.ServiceProcess;

namespace ServiceRestarter
{
    public class WindowsServiceUtil
    {
        public static bool ServiceExists(string serviceName)
        {
            try
            {
                var services = System.ServiceProcess.ServiceController.GetServices();
                foreach (var service in services)
                {
                    if (service.ServiceName.Equals(serviceName, System.StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        public static void RestartService(string serviceName, int timeoutMilliseconds)
        {
            System.ServiceProcess.ServiceController serviceController = new System.ServiceProcess.ServiceController(serviceName);
            int startTickCount = Environment.TickCount;
            TimeSpan timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);

            serviceController.Stop();
            serviceController.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped, timeout);

            int stoppedTickCount = Environment.TickCount;
            timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds - (stoppedTickCount - startTickCount));
            serviceController.Start();
            serviceController.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running, timeout);
        }
    }
}
