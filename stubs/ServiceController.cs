// Stands in for the Service Control Manager, which Mono lacks: each service's status is kept in a file named after it.
namespace System.ServiceProcess
{
    using System.ComponentModel;
    using System.IO;

    public class ServiceController : Component
    {
        private readonly string mFile;

        public ServiceController(string name)
        {
            this.mFile = Path.Combine(Path.GetTempPath(), "launchpad-services", name);
        }

        public ServiceControllerStatus Status
        {
            // Unlike .NET, which caches the status until Refresh is called, this stub reads the
            // file again on every get.
            get
            {
                if (!File.Exists(this.mFile))
                {
                    throw new InvalidOperationException("Service " + Path.GetFileName(this.mFile) + " was not found on this computer.");
                }

                return (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), File.ReadAllText(this.mFile).Trim());
            }
        }

        #region Control

        public void Refresh()
        {
            this.Status.ToString();
        }

        public void Start()
        {
            File.WriteAllText(this.mFile, ServiceControllerStatus.Running.ToString());
        }

        public void Stop()
        {
            File.WriteAllText(this.mFile, ServiceControllerStatus.Stopped.ToString());
        }

        #endregion
    }
}
