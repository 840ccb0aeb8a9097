/*
 * Installs the service to run as LocalSystem with automatic start, starts it right after
 * installation and stops it before uninstall, waiting up to 60 seconds. Both hooks swallow every
 * exception, so a service that is already stopped or fails to start does not abort the install or
 * uninstall.
 */
using System.Configuration.Install;
using System.ServiceProcess;
using System.ComponentModel;

namespace LanleTor
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : Installer
    {
        /// <summary>
        /// Also used as display and service name by the designer's InitializeComponent, so the
        /// controller calls here address the same service.
        /// </summary>
        const string _serviceName = "Solnovan Speed Face Push Server";

        public ProjectInstaller()
        {
            InitializeComponent();
            this.BeforeUninstall += new InstallEventHandler(this.ProjectInstaller_BeforeUninstall);
            this.AfterInstall += new InstallEventHandler(this.ProjectInstaller_AfterInstall);
        }

        void ProjectInstaller_BeforeUninstall(object sender, InstallEventArgs e)
        {
            try
            {
                using (ServiceController sc = new ServiceController(_serviceName))
                {
                    sc.Stop();
                    System.TimeSpan waitTimeSpan = new System.TimeSpan(0, 0, 60);
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, waitTimeSpan);
                }
            }
            catch
            {
            }
        }

        void ProjectInstaller_AfterInstall(object sender, InstallEventArgs e)
        {
            try
            {
                using (ServiceController sc = new ServiceController(_serviceName))
                {
                    sc.Start();
                }
            }
            catch
            {
            }
        }
    }
}
