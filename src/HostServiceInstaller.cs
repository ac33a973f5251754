/*
 * Installs the process as a Windows service under the LocalService account with automatic start.
 * The constructor first builds the installers. It then lets appSettings keys replace the service
 * name, display name and description, each trimmed, wherever the key is present. Program's /i and
 * /u options run this installer inside a TransactedInstaller.
 */
using System;
using System.Configuration;
using System.Configuration.Install;

namespace HostService
{
    [System.ComponentModel.RunInstaller(true)]
    public partial class HostServiceInstaller : Installer
    {
        public HostServiceInstaller()
        {
            InitializeComponent();
            // Must follow InitializeComponent, which creates DynamicServiceServiceInstaller and
            // sets the values this call overrides.
            LoadFromConfiguration();
        }

        private void LoadFromConfiguration()
        {
            if (ConfigurationManager.AppSettings["ServiceInstall_ServiceName"] != null)
            {
                DynamicServiceServiceInstaller.ServiceName = ConfigurationManager.AppSettings["ServiceInstall_ServiceName"].Trim();
            }
            if (ConfigurationManager.AppSettings["ServiceInstall_ServiceDisplayName"] != null)
            {
                DynamicServiceServiceInstaller.DisplayName = ConfigurationManager.AppSettings["ServiceInstall_ServiceDisplayName"].Trim();
            }
            if (ConfigurationManager.AppSettings["ServiceInstall_ServiceDescription"] != null)
            {
                DynamicServiceServiceInstaller.Description = ConfigurationManager.AppSettings["ServiceInstall_ServiceDescription"].Trim();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void DynamicServiceProcessInstaller_AfterInstall(object sender, InstallEventArgs e)
        {

        }
    }
}
