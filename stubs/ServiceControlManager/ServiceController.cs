// Stand-in for the Windows service control manager, for running ServiceRestarter off Windows.
// The installed services are files in the folder named by SERVICE_CONTROL_DIR, one a service,
// named as the service; each change of status is appended as a line, the last line is the status now.
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        Running = 4
    }

    public class ServiceController
    {
        public ServiceController(string name)
        {
            ServiceName = name;
        }

        public string ServiceName { get; }

        private static string Folder => Environment.GetEnvironmentVariable("SERVICE_CONTROL_DIR");

        private string StatusFile => Path.Combine(Folder ?? "", ServiceName);

        public static ServiceController[] GetServices()
        {
            if (!Directory.Exists(Folder))
            {
                return new ServiceController[0];
            }
            return Directory.GetFiles(Folder).Select(f => new ServiceController(Path.GetFileName(f))).ToArray();
        }

        private ServiceControllerStatus Status
        {
            get
            {
                if (Folder == null || !File.Exists(StatusFile))
                {
                    throw new InvalidOperationException($"Service {ServiceName} was not found on computer '.'.");
                }
                var status = File.ReadAllLines(StatusFile).Last(l => l.Trim().Length > 0);
                return (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), status.Trim());
            }
        }

        public void Stop()
        {
            Change(ServiceControllerStatus.Running, ServiceControllerStatus.Stopped);
        }

        public void Start()
        {
            Change(ServiceControllerStatus.Stopped, ServiceControllerStatus.Running);
        }

        private void Change(ServiceControllerStatus from, ServiceControllerStatus to)
        {
            var status = Status;
            if (status != from)
            {
                throw new InvalidOperationException($"Cannot change {ServiceName} service to {to}: it is {status}.");
            }
            File.AppendAllText(StatusFile, to + Environment.NewLine);
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            var deadline = DateTime.UtcNow + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow >= deadline)
                {
                    throw new TimeoutException("Time out has expired and the operation has not been completed.");
                }
                Thread.Sleep(250);
            }
        }
    }
}
