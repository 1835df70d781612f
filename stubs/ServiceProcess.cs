// Stand-in for System.ServiceProcess on the stand-in Windows host (see WinHost.cs): the service control
// manager over the services that the stand-in InstallUtil.exe and sc in stubs/bin leave in services.txt.
// Starting a service runs its program: one that exits with an error leaves the service stopped.
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Threading;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StopPending = 3,
        Running = 4
    }

    public class ServiceController : IDisposable
    {
        private string name;

        public ServiceController(string name)
        {
            this.name = name;
        }

        public string DisplayName
        {
            get { return Row()[0]; }
        }

        public ServiceControllerStatus Status
        {
            get { return (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), Row()[1]); }
        }

        private string[] Row()
        {
            string[] row = WinHost.Read("services.txt").FirstOrDefault(r => WinHost.Same(r[0], name));
            if (row == null) throw new InvalidOperationException("Service " + name + " was not found on computer '.'.");
            return row;
        }

        private void SetStatus(ServiceControllerStatus status)
        {
            Row();
            WinHost.Write("services.txt", WinHost.Read("services.txt").Select(r => WinHost.Same(r[0], name) ? new[] { r[0], status.ToString(), r[2] } : r));
        }

        /// <summary>
        /// Start here runs the service's program to its end and sets Running or Stopped from its
        /// exit code. ServiceController.Start only sends the request to the service control manager
        /// and returns.
        /// </summary>
        public void Start()
        {
            Process program = Process.Start(new ProcessStartInfo(Row()[2]) { UseShellExecute = false });
            program.WaitForExit();
            SetStatus(program.ExitCode == 0 ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped);
        }

        public void Continue()
        {
            SetStatus(ServiceControllerStatus.Running);
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            for (DateTime end = DateTime.Now + timeout; Status != desiredStatus; Thread.Sleep(250))
                if (DateTime.Now > end) throw new TimeoutException("The service did not reach " + desiredStatus + " in time.");
        }

        public void Dispose()
        {
        }
    }

    public class TimeoutException : SystemException
    {
        public TimeoutException(string message) : base(message)
        {
        }
    }
}
