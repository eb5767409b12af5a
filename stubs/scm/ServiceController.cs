// Stand-in for Windows' service control manager, as System.ServiceProcess.ServiceController sees it.
// It is compiled into KdsSyncServer.exe only off Windows, where Mono's ServiceController throws
// NotImplementedException. Services are the records that the stand-in sc.exe writes; a running
// service is a mono-service process. Nothing starts at boot.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;

namespace KdsSyncServer
{
    public class ServiceController : IDisposable
    {
        public ServiceController(string serviceName)
        {
            this.ServiceName = serviceName;
        }

        /// <summary>
        /// One file a service, NAME.service, holding its command line. SCM_STUB_DIR sets the folder.
        /// </summary>
        public static string Folder
        {
            get
            {
                string folder = Environment.GetEnvironmentVariable("SCM_STUB_DIR");
                return string.IsNullOrEmpty(folder) ? Path.Combine(Path.GetTempPath(), "scm-stub") : folder;
            }
        }

        public string ServiceName { get; private set; }

        public string RecordFile
        {
            get { return Path.Combine(Folder, this.ServiceName + ".service"); }
        }

        // mono-service writes its pid here and removes the file when it exits.
        private string LockFile
        {
            get { return Path.Combine(Folder, this.ServiceName + ".lock"); }
        }

        public static ServiceController[] GetServices()
        {
            if (!Directory.Exists(Folder))
            {
                return new ServiceController[0];
            }
            return Directory.GetFiles(Folder, "*.service")
                .Select(f => new ServiceController(Path.GetFileNameWithoutExtension(f)))
                .ToArray();
        }

        public ServiceControllerStatus Status
        {
            get
            {
                int pid;
                if (File.Exists(this.LockFile) && int.TryParse(File.ReadAllText(this.LockFile).Trim(), out pid))
                {
                    try
                    {
                        using (Process process = Process.GetProcessById(pid))
                        {
                            return process.HasExited ? ServiceControllerStatus.Stopped : ServiceControllerStatus.Running;
                        }
                    }
                    catch (ArgumentException)
                    {
                        // No such process: the service died without removing its lock file.
                    }
                }
                return ServiceControllerStatus.Stopped;
            }
        }

        /// <summary>
        /// Status is read afresh on each access, so there is nothing to refresh.
        /// </summary>
        public void Refresh()
        {
        }

        public void Start()
        {
            // The record holds "<exe>" <arguments>, as sc.exe's binPath= takes it.
            string[] commandLine = File.ReadAllText(this.RecordFile).Trim().Split(new[] { '"' }, 3);
            string exe = commandLine[1];
            ProcessStartInfo info = new ProcessStartInfo("mono-service",
                "-l:\"" + this.LockFile + "\" -d:\"" + Path.GetDirectoryName(exe) + "\" \"" + exe + "\" " + commandLine[2].Trim());
            info.UseShellExecute = false;
            using (Process launcher = Process.Start(info))
            {
                // mono-service sends the service to the background and returns at once.
                launcher.WaitForExit();
            }
        }

        /// <summary>
        /// SIGTERM makes mono-service call the service's OnStop before it exits.
        /// </summary>
        public void Stop()
        {
            using (Process kill = Process.Start("kill", "-TERM " + File.ReadAllText(this.LockFile).Trim()))
            {
                kill.WaitForExit();
            }
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime deadline = DateTime.UtcNow + timeout;
            while (this.Status != desiredStatus)
            {
                if (DateTime.UtcNow > deadline)
                {
                    throw new System.ServiceProcess.TimeoutException("The service did not reach the " + desiredStatus + " status in time.");
                }
                Thread.Sleep(250);
            }
        }

        public void Dispose()
        {
        }
    }
}
