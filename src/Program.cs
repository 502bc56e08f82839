/*
 * Acts either as its own installer or as the service host. An interactive start with arguments
 * selects install or uninstall. Every other start, including one by the service control manager,
 * runs Service1.
 */
using System;
using System.Configuration.Install;
using System.Linq;
using System.ServiceProcess;
using log4net;

namespace InputMapperCerberusWhitelister
{
    static class Program
    {
        private static readonly ILog log = LogManager.GetLogger("IMWhitelisterRoot");

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(String[] args)
        {
            if (Environment.UserInteractive && args.Count() > 0)
            {
                // Arguments are joined without separators, so any other text matches neither case
                // and the program exits without doing anything.
                switch (string.Concat(args))
                {
                    case "--install":
                        ManagedInstallerClass.InstallHelper(new string[] { System.Reflection.Assembly.GetExecutingAssembly().Location });
                        break;
                    case "--uninstall":
                        // The "/u" switch makes InstallHelper uninstall, which triggers the
                        // installer's BeforeUninstall handler.
                        ManagedInstallerClass.InstallHelper(new String[] { "/u", System.Reflection.Assembly.GetExecutingAssembly().Location });
                        break;
                }
            }
            else
            {
                ServiceBase.Run(new Service1());
            }
        }
    }
}
