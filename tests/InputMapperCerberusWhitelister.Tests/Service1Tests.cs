/*
 * Runs Service1 in-process through a subclass that calls its protected OnStart and OnStop. It
 * launches three renamed copies of /bin/sleep and polls the HidGuardian whitelist under HKLM,
 * where each whitelisted process gets a subkey named by its pid. Only the copy named
 * Inputmapper.exe should get a key, and keys must vanish once their process exits.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace InputMapperCerberusWhitelister.Tests
{
    public class Service1Tests
    {
        const string Whitelist = @"SYSTEM\CurrentControlSet\Services\HidGuardian\Parameters\Whitelist";

        // Starts and stops the service as the service manager does
        class ManagedService : Service1
        {
            public void StartService()
            {
                OnStart(new string[0]);
            }

            public void StopService()
            {
                OnStop();
            }
        }

        static bool IsWhitelisted(Process process)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(Whitelist + @"\" + process.Id))
            {
                return key != null;
            }
        }

        static void WaitUntil(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                // Fails the test once 10 seconds pass without the condition holding, re-checking
                // every 50 ms.
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10), "timed out");
                Thread.Sleep(50);
            }
        }

        static Process StartCopyOfSleep(string directory, string name)
        {
            var path = Path.Combine(directory, name);
            // Copying gives the running executable the chosen file name. File.Copy throws if the
            // target exists, which the test's fresh random directory prevents.
            File.Copy("/bin/sleep", path);
            return Process.Start(path, "60");
        }

        [Fact]
        public void WhitelistsTrustedProcessesWhileTheyRun()
        {
            var directory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            var service = new ManagedService();
            service.StartService();
            var untrusted = StartCopyOfSleep(directory, "untrusted.exe");
            var keyedByHand = StartCopyOfSleep(directory, "other.exe");
            var trusted = StartCopyOfSleep(directory, "Inputmapper.exe");
            try
            {
                WaitUntil(() => IsWhitelisted(trusted));

                // a key set by hand goes when its process exits, trusted or not
                Registry.LocalMachine.CreateSubKey(Whitelist + @"\" + keyedByHand.Id).Close();
                keyedByHand.Kill();
                WaitUntil(() => !IsWhitelisted(keyedByHand));

                trusted.Kill();
                WaitUntil(() => !IsWhitelisted(trusted));
                // Checked last, so the untrusted copy has had the whole run in which it could have
                // been wrongly whitelisted.
                Assert.False(IsWhitelisted(untrusted));
            }
            finally
            {
                service.StopService();
                foreach (var process in new[] { untrusted, keyedByHand, trusted })
                {
                    if (!process.HasExited)
                        process.Kill();
                    // With throwOnMissingSubKey false, a key the service already removed causes no
                    // exception here.
                    Registry.LocalMachine.DeleteSubKey(Whitelist + @"\" + process.Id, false);
                }
                Directory.Delete(directory, true);
            }
        }
    }
}
