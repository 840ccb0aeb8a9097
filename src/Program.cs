using System.ServiceProcess;

namespace LanleTor
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            // Runs only as a Windows service: ServiceBase.Run needs the Service Control Manager to
            // start it.
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] { new MainService() };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
