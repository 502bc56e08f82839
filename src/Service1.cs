/*
 * Watches process start and stop events through WMI. For executables whose lower-cased names
 * appear in TrustedApplications, it creates a registry subkey named after the process ID under the
 * HidGuardian whitelist key, and deletes that subkey when the process exits. OnStart configures
 * logging, starts a named-pipe listener on a thread-pool thread, and starts both watchers. OnStop
 * clears isRunning, connects to its own pipe to release the blocked listener, then stops the
 * watchers. The static fields are shared by the service instance, the pipe thread and the WMI
 * callbacks.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using log4net;
using log4net.Config;
using System.IO;

namespace InputMapperCerberusWhitelister
{
    public class Service1 : ServiceBase
    {
        private static ILog log;
        /// <summary>
        /// Names are compared after ToLower, so entries must be lower case.
        /// </summary>
        static readonly string[] TrustedApplications = new string[]
        {
            "inputmapper.exe",
            "inputmapper1.exe",
            "inputmapper2.exe"
        };
        static NamedPipeServerStream pipeServer;
        static System.Management.ManagementEventWatcher startWatch;
        static System.Management.ManagementEventWatcher stopWatch;
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// The pipe loop reads this flag between connections. It is set before the listener starts
        /// so the loop runs at least once.
        /// </summary>
        private static bool isRunning = false;

        static string HidWhitelistRegistryKeyBase
        {
            get
            {
                return @"SYSTEM\CurrentControlSet\Services\HidGuardian\Parameters\Whitelist";
            }
        }

        public Service1()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
            XmlConfigurator.Configure();
            log.DebugFormat("Starting Service");
            log.DebugFormat("Starting Communication Pipe");
            isRunning = true;
            // The pipe is inbound only and allows at most two server instances under this name.
            pipeServer = new NamedPipeServerStream("InputMapperCerberusWhitelister", PipeDirection.In, 2);
            // BeginInvoke runs callBack on a thread-pool thread. The empty completion callback
            // means nothing waits for the loop to end.
            new Action<NamedPipeServerStream>(callBack).BeginInvoke(pipeServer, (ar) => { }, null);

            // Hook into Process Creation / Deletion Event
            log.DebugFormat("Hooking WMI");
            // Win32_ProcessStartTrace delivers one event per new process, and the handlers run on
            // WMI callback threads.
            startWatch = new System.Management.ManagementEventWatcher(new System.Management.WqlEventQuery("SELECT * FROM Win32_ProcessStartTrace"));
            startWatch.EventArrived += new System.Management.EventArrivedEventHandler(startWatch_EventArrived);
            startWatch.Start();
            stopWatch = new System.Management.ManagementEventWatcher(new System.Management.WqlEventQuery("SELECT * FROM Win32_ProcessStopTrace"));
            stopWatch.EventArrived += new System.Management.EventArrivedEventHandler(stopWatch_EventArrived);
            stopWatch.Start();
            log.DebugFormat("Listening...");
        }

        protected override void OnStop()
        {
            log.DebugFormat("Stoping Service");
            isRunning = false;

            // Send a dummy package
            log.DebugFormat("Closing Communication Pipe");
            // The dummy client connection unblocks WaitForConnection. Once the client closes, the
            // loop sees isRunning false and exits. Connect has no timeout, so it waits until the
            // listener accepts.
            using (var client = new NamedPipeClientStream(".", "InputMapperCerberusWhitelister", PipeDirection.Out))
            using (var writer = new StreamWriter(client))
            {
                client.Connect();
                writer.Write("Shutdown");
            }

            // Remove Process Watch Hook
            log.DebugFormat("Stoping WMI Events");
            if (startWatch != null)
                startWatch.Stop();
            if (stopWatch != null)
                stopWatch.Stop();
        }

        /// <summary>
        /// Each pass accepts one client, reads until that client closes, discards the text, and
        /// disconnects so the same pipe can accept the next client.
        /// </summary>
        private void callBack(NamedPipeServerStream pipe)
        {
            while (isRunning)
            {
                pipe.WaitForConnection();
                // The reader is not disposed, because disposing it would close the pipe that the
                // next pass reuses.
                var reader = new StreamReader(pipe);
                reader.ReadToEnd();
                pipe.Disconnect();
            }
        }

        static void startWatch_EventArrived(object sender, System.Management.EventArrivedEventArgs e)
        {
            String name = e.NewEvent.Properties["ProcessName"].Value.ToString().ToLower();
            // ProcessID is parsed as a number so that it can form the subkey name.
            int pid = Convert.ToInt32(e.NewEvent.Properties["ProcessID"].Value.ToString() ?? "0");
            if (TrustedApplications.Contains(name))
            {
                log.DebugFormat("Trusted application {0} at PID {1} detected.", name, pid);

                // Add to HidGuardian Whitelist
                try
                {
                    // For example, PID 4321 yields
                    // HKLM\SYSTEM\CurrentControlSet\Services\HidGuardian\Parameters\Whitelist\4321.
                    // CreateSubKey opens a key that already exists, so duplicate start events do
                    // no harm.
                    Microsoft.Win32.Registry.LocalMachine.CreateSubKey(String.Format(@"{0}\{1}", HidWhitelistRegistryKeyBase, pid)).Close();
                }
                catch (Exception ex)
                {
                    log.Error(ex);
                }
            }
        }

        /// <summary>
        /// A PID is removed if its name is trusted or if a whitelist key for it already exists,
        /// which also catches keys created while the name matched.
        /// </summary>
        void stopWatch_EventArrived(object sender, System.Management.EventArrivedEventArgs e)
        {
            String name = e.NewEvent.Properties["ProcessName"].Value.ToString().ToLower();
            int pid = Convert.ToInt32(e.NewEvent.Properties["ProcessID"].Value.ToString() ?? "0");
            // The probe key is closed immediately. Only whether it was found matters.
            var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(String.Format(@"{0}\{1}", HidWhitelistRegistryKeyBase, pid));
            if (key != null)
                key.Close();
            if (TrustedApplications.Contains(name) || key != null)
            {
                log.DebugFormat("Trusted application {0} at PID {1} exiting.", name, pid);

                // Remove from HidGuardian Whitelist
                try
                {
                    // DeleteSubKey throws when the key is absent, for example for a trusted
                    // process that started before the service. That exception is only logged.
                    Microsoft.Win32.Registry.LocalMachine.DeleteSubKey(String.Format(@"{0}\{1}", HidWhitelistRegistryKeyBase, pid));
                }
                catch (Exception ex)
                {
                    log.Error(ex);
                }
            }
        }

        /// <summary>
        /// Disposes the designer container created in InitializeComponent, then the base service.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();

            this.ServiceName = "InputMapper Cerberus Whitelister";
        }

        #endregion
    }
}
