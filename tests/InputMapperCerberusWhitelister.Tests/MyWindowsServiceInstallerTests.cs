/*
 * Checks that MyWindowsServiceInstaller holds one process installer and one service installer, and
 * that they register Service1's name to run as LocalSystem and start automatically.
 */
using System.Linq;
using System.ServiceProcess;
using Xunit;

namespace InputMapperCerberusWhitelister.Tests
{
    public class MyWindowsServiceInstallerTests
    {
        [Fact]
        public void InstallsTheServiceAsLocalSystemStartingAutomatically()
        {
            // Installing needs Windows' service manager, so this checks what the installer would register
            var installer = new MyWindowsServiceInstaller();

            // Single fails the test if the installer holds none or more than one of either kind.
            var processInstaller = installer.Installers.OfType<ServiceProcessInstaller>().Single();
            var serviceInstaller = installer.Installers.OfType<ServiceInstaller>().Single();
            Assert.Equal(ServiceAccount.LocalSystem, processInstaller.Account);
            Assert.Equal(ServiceStartMode.Automatic, serviceInstaller.StartType);
            Assert.Equal(new Service1().ServiceName, serviceInstaller.ServiceName);
        }
    }
}
