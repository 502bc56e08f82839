/*
 * Registers the executable as a Windows service that starts automatically under the LocalSystem
 * account. After installation it grants SYSTEM full control on a CLSID key and an AppID key, then
 * starts the service. Before uninstallation it stops the service and blocks until it reports
 * Stopped. The service name string used here must match Service1's ServiceName, because both event
 * handlers look the service up by that name.
 */
using System.ComponentModel;
using System.ServiceProcess;
using Microsoft.Win32;
using System.Security.AccessControl;

namespace InputMapperCerberusWhitelister
{
    /// <summary>
    /// RunInstaller(true) is what lets ManagedInstallerClass, called from Program with the assembly
    /// path, find and instantiate this installer.
    /// </summary>
    [RunInstaller(true)]
    public class MyWindowsServiceInstaller : System.Configuration.Install.Installer
    {
        public MyWindowsServiceInstaller()
        {
#pragma warning disable CS0168 // Die Variable ist deklariert, wird aber nie verwendet
            var processInstaller = new ServiceProcessInstaller();
            var serviceInstaller = new ServiceInstaller();

            //set the privileges
            processInstaller.Account = ServiceAccount.LocalSystem;

            serviceInstaller.DisplayName = "InputMapper Cerberus Whitelister";
            serviceInstaller.StartType = ServiceStartMode.Automatic;

            //must be the same as the ServiceName set in Service1
            serviceInstaller.ServiceName = "InputMapper Cerberus Whitelister";
            // Both sub-installers go into Installers so the process account and the service entry
            // are written in the same install or uninstall pass.
            this.Installers.Add(processInstaller);
            this.Installers.Add(serviceInstaller);
            this.AfterInstall += ServiceInstaller_AfterInstall;
            this.BeforeUninstall += MyWindowsServiceInstaller_BeforeUninstall;
#pragma warning restore CS0168 // Die Variable ist deklariert, wird aber nie verwendet
        }

        /// <summary>
        /// Runs before the service entry is removed, so the service is no longer running when it is
        /// deleted.
        /// </summary>
        private void MyWindowsServiceInstaller_BeforeUninstall(object sender, System.Configuration.Install.InstallEventArgs e)
        {
            //Make the service is stopped before uninstalling
            using (var serviceController = new ServiceController("InputMapper Cerberus Whitelister"))
            {
                // Stop is only requested when the service is not already stopped, since stopping a
                // stopped service raises an error.
                if (serviceController.Status != ServiceControllerStatus.Stopped)
                    serviceController.Stop();  
                // WaitForStatus has no timeout here, so uninstallation waits as long as OnStop
                // takes, including its pipe handshake.
                serviceController.WaitForStatus(ServiceControllerStatus.Stopped);
            }
        }

        /// <summary>
        /// The registry ACLs are changed before the service is started.
        /// </summary>
        private void ServiceInstaller_AfterInstall(object sender, System.Configuration.Install.InstallEventArgs e)
        {
            RegistryPermissionsConfigurator();
            using (var serviceController = new ServiceController("InputMapper Cerberus Whitelister"))
            {
                serviceController.Start();
            }
        }

        /// <summary>
        /// Each key is opened with only ReadPermissions and ChangePermissions, its ACL is read, a
        /// FullControl allow rule for SYSTEM is added, and the ACL is written back. Any exception
        /// is swallowed, so installation continues. If the first key fails, the second key is never
        /// reached.
        /// </summary>
        private void RegistryPermissionsConfigurator()
        {
            try
            {
                string accountName = @"NT AUTHORITY\SYSTEM";

#pragma warning disable CS0168 // Die Variable ist deklariert, wird aber nie verwendet
                // OpenSubKey returns null for a missing key, so the next line then throws and
                // lands in the catch.
                var rk = Registry.ClassesRoot.OpenSubKey(@"CLSID\{D63B10C5-BB46-4990-A94F-E40B9D520160}", RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.ReadPermissions | RegistryRights.ChangePermissions);
                var rs = rk.GetAccessControl();
                rs.AddAccessRule(new RegistryAccessRule(accountName, RegistryRights.FullControl, AccessControlType.Allow));
                rk.SetAccessControl(rs);
                rk.Close();

                // Opens the machine-wide Software\Classes branch directly, not the merged
                // ClassesRoot view.
                var rk2 = Registry.LocalMachine.OpenSubKey(@"Software\Classes\AppID\{9CA88EE3-ACB7-47C8-AFC4-AB702511C276}", RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.ReadPermissions | RegistryRights.ChangePermissions);
                var rs2 = rk2.GetAccessControl();
                rs2.AddAccessRule(new RegistryAccessRule(accountName, RegistryRights.FullControl, AccessControlType.Allow));
                rk2.SetAccessControl(rs2);
                rk2.Close();
#pragma warning restore CS0168 // Die Variable ist deklariert, wird aber nie verwendet
            }
            catch
            {
                //ignored
            }
        }
    }
}
