using System.Configuration;
using System.Configuration.Install;

namespace HostService
{
    partial class HostServiceInstaller
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        #region Component Designer generated code

        private void InitializeComponent()
        {
            this.DynamicServiceProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            this.DynamicServiceServiceInstaller = new System.ServiceProcess.ServiceInstaller();
            // 
            // DynamicServiceProcessInstaller
            // 
            this.DynamicServiceProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalService;
            this.DynamicServiceProcessInstaller.Password = null;
            this.DynamicServiceProcessInstaller.Username = null;
            this.DynamicServiceProcessInstaller.AfterInstall += new System.Configuration.Install.InstallEventHandler(this.DynamicServiceProcessInstaller_AfterInstall);
            // 
            // DynamicServiceServiceInstaller
            // 
            this.DynamicServiceServiceInstaller.Description = "Host Service Controller";
            this.DynamicServiceServiceInstaller.DisplayName = "Host Service";
            this.DynamicServiceServiceInstaller.ServiceName = "Host Service";
            this.DynamicServiceServiceInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            // 
            // HostServiceInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.DynamicServiceProcessInstaller,
            this.DynamicServiceServiceInstaller});

        }

        private System.ServiceProcess.ServiceProcessInstaller DynamicServiceProcessInstaller;
        private System.ServiceProcess.ServiceInstaller DynamicServiceServiceInstaller;
        #endregion
    }
}
