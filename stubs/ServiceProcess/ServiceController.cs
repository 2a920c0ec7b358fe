// Stand-in for System.ServiceProcess.ServiceController (the Windows service manager): each service's state
// is a text file named after the service in the folder that SERVICE_MANAGER_STATE_DIR names (default:
// <temp>/ServiceManager). Every service reads as installed; one never started reads as Stopped.
using System.IO;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus { Stopped = 1, StartPending, StopPending, Running, ContinuePending, PausePending, Paused }

    public class ServiceController : IDisposable
    {
        public ServiceController(string name)
        {
            this.ServiceName = name;
            this.Refresh();
        }

        public static string StateFolder =>
            Environment.GetEnvironmentVariable("SERVICE_MANAGER_STATE_DIR") ?? Path.Combine(Path.GetTempPath(), "ServiceManager");

        public string ServiceName { get; }

        public ServiceControllerStatus Status { get; private set; } = ServiceControllerStatus.Stopped;

        private string StateFile => Path.Combine(StateFolder, this.ServiceName);

        public void Refresh()
        {
            this.Status = File.Exists(this.StateFile)
                ? (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), File.ReadAllText(this.StateFile).Trim())
                : ServiceControllerStatus.Stopped;
        }

        /// <summary>
        /// The status turns Running at once, unlike the real Start, which returns while the service
        /// may still be StartPending.
        /// </summary>
        public void Start() => this.Set(ServiceControllerStatus.Stopped, ServiceControllerStatus.Running);

        public void Stop() => this.Set(ServiceControllerStatus.Running, ServiceControllerStatus.Stopped);

        /// <summary>
        /// This checks once and ignores the timeout, whereas the real method polls until the status
        /// comes or time runs out.
        /// </summary>
        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            this.Refresh();
            if (this.Status != desiredStatus)
            {
                throw new TimeoutException($"Service '{this.ServiceName}' did not reach {desiredStatus} within {timeout}.");
            }
        }

        public void Dispose()
        {
        }

        private void Set(ServiceControllerStatus from, ServiceControllerStatus to)
        {
            this.Refresh();
            if (this.Status != from)
            {
                throw new InvalidOperationException($"Cannot change service '{this.ServiceName}' from {this.Status} to {to}.");
            }

            Directory.CreateDirectory(StateFolder);
            File.WriteAllText(this.StateFile, to.ToString());
            this.Status = to;
        }
    }
}
