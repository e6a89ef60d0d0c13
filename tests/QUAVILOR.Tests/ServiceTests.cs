/*
 * Drives MainWatcher end to end. Each test copies the HotelTV tree found above the test binaries
 * into a temp folder whose path holds a space, and points the registry's InstallLocation at that
 * copy. It then starts the watcher and polls the process list and the day's log until the expected
 * processes and lines appear. Dispose stops the watcher, calls MainWatcher.ProcessStop with the
 * install path and deletes the copy. The tests check that a killed app restarts with the same
 * command line, that only that app restarts, and that an app without EXEC is logged while the
 * earlier apps still run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.ServiceProcess;
using System.Threading;
using Microsoft.Win32;
using Xunit;

// Log's file and the processes that the service starts are shared by the whole test run.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SNOWDROP.QUAVILOR.Tests
{
    /// <summary>
    /// Runs the service's MainWatcher on a copy of the stand-in install in stubs/HotelTV.
    /// </summary>
    public class ServiceTests : IDisposable
    {
        // A hotel's annexe: a space, as under Program Files, and "exe" before the executables' names.
        private readonly string _install = Path.Combine(Path.GetTempPath(), "hotel tv annexe-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own watcher, started
        /// inside the test body.
        /// </summary>
        private readonly MainWatcher _watcher = new MainWatcher();

        /// <summary>
        /// The static constructor runs before the first instance is built, so the variable is set
        /// before the instance constructor writes to the registry.
        /// </summary>
        static ServiceTests()
        {
            // Mono reads its registry folder once a process, so the test run gets one of its own.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "registry"));
        }

        public ServiceTests()
        {
            string stub = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the output folder until one holds stubs/HotelTV. At the root
            // GetDirectoryName returns null and Path.Combine throws.
            while (!Directory.Exists(Path.Combine(stub, "stubs", "HotelTV")))
            {
                stub = Path.GetDirectoryName(stub.TrimEnd(Path.DirectorySeparatorChar));
            }
            stub = Path.Combine(stub, "stubs", "HotelTV");
            // Each relative path starts with the separator, so _install + file rebuilds it under
            // the copy. Files with Logs in their path are skipped, so each test starts with no
            // log.
            foreach (string file in Directory.GetFiles(stub, "*", SearchOption.AllDirectories).Select(f => f.Substring(stub.Length)))
            {
                if (!file.Contains("Logs"))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(_install + file));
                    File.Copy(stub + file, _install + file);
                }
            }
            // MainWatcher finds the copied install through this value.
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Quavilor\HotelTV", "InstallLocation", _install);
        }

        public void Dispose()
        {
            // The watcher is stopped first, so it does not restart the apps that ProcessStop then
            // ends.
            _watcher.watchstop();
            MainWatcher.ProcessStop(_install);
            Directory.Delete(_install, true);
        }

        [Fact]
        public void StartsRestartsAndStopsTheApps()
        {
            _watcher.watchstart();
            Win32_Process php = WaitFor(() => Running("php.exe").SingleOrDefault());
            Win32_Process tuner = WaitFor(() => Running("dtvtuner.exe").SingleOrDefault());
            // Command-line words holding a space or a backslash are listed in quotes, so the ini
            // and script paths under the copy appear quoted.
            Assert.EndsWith(" -c \"" + _install + "\\php.ini\" \"" + _install + "\\htdocs\\bin\\epgupdate.php\"", php.CommandLine);
            Assert.EndsWith("dtvtuner.exe\" -channel 1", tuner.CommandLine);
            // The START line holds the command line and the process id followed by a space, so a
            // PID that is the prefix of a longer one does not match.
            WaitFor(() => ReadLog(_install).Contains("┃START ┃" + php.CommandLine + " " + php.ProcessId + " "));
            Assert.Contains("┃SERVICE START ", ReadLog(_install));

            // Killing php should log STOP for the old PID and START for a new one with the same
            // command line, while dtvtuner keeps its PID.
            Process.GetProcessById((int)php.ProcessId).Kill();
            Win32_Process again = WaitFor(() => Running("php.exe").SingleOrDefault(p => p.ProcessId != php.ProcessId));
            Assert.Equal(php.CommandLine, again.CommandLine);
            WaitFor(() => ReadLog(_install).Contains("┃START ┃" + again.CommandLine + " " + again.ProcessId + " "));
            Assert.Contains("┃STOP ┃" + php.CommandLine + " " + php.ProcessId + " ", ReadLog(_install));
            Assert.Equal(tuner.ProcessId, Running("dtvtuner.exe").Single().ProcessId);

            _watcher.watchstop();
            // With the watcher stopped, ProcessStop by executable name ends php, and nothing
            // starts it again.
            MainWatcher.ProcessStop("php.exe");
            WaitFor(() => !Running("php.exe").Any());
            Assert.Contains("┃SERVICE STOP ", ReadLog(_install));
        }

        [Fact]
        public void RestartsOnlyTheAppWhoseScriptEnded()
        {
            // App3 also runs php.exe, so the two php apps share an executable and are told apart
            // only by the script in their command line.
            AddApp3("php.exe");
            _watcher.watchstart();
            Win32_Process channels = WaitFor(() => Running("php.exe").SingleOrDefault(p => p.CommandLine.EndsWith("channels.php\"")));
            Win32_Process epg = Running("php.exe").Single(p => p.CommandLine.EndsWith("epgupdate.php\""));
            WaitFor(() => ReadLog(_install).Contains("┃START ┃" + epg.CommandLine + " " + epg.ProcessId + " "));

            Process.GetProcessById((int)epg.ProcessId).Kill();
            WaitFor(() => Running("php.exe").SingleOrDefault(p => p.ProcessId != epg.ProcessId && p.CommandLine == epg.CommandLine));
            // Gives the watcher time for more polls, so a wrong restart of channels.php would have
            // time to show.
            Thread.Sleep(2500);

            // channels.php must still run once, under its first PID.
            Assert.Equal(new[] { channels.ProcessId }, Running("php.exe").Where(p => p.CommandLine.EndsWith("channels.php\"")).Select(p => p.ProcessId));
            Assert.Single(Running("php.exe"), p => p.CommandLine == epg.CommandLine);
        }

        [Fact]
        public void LogsAnAppWithoutExecAndKeepsTheAppsBeforeIt()
        {
            // Without EXEC the log must show a NullReferenceException, while App1 and App2 still
            // start.
            AddApp3(null);
            _watcher.watchstart();

            Assert.Contains("System.NullReferenceException", ReadLog(_install));
            WaitFor(() => Running("php.exe").Any() && Running("dtvtuner.exe").Any());
        }

        [Fact]
        public void InstallerRegistersHotelCMSServer()
        {
            // Single throws unless the installer holds exactly one ServiceInstaller and one
            // ServiceProcessInstaller.
            var installer = new ProjectInstaller();
            ServiceInstaller service = installer.Installers.OfType<ServiceInstaller>().Single();

            Assert.Equal("HotelCMSServer", service.ServiceName);
            Assert.Equal(ServiceStartMode.Automatic, service.StartType);
            Assert.Equal(ServiceAccount.LocalSystem, installer.Installers.OfType<ServiceProcessInstaller>().Single().Account);
        }

        /// <summary>
        /// Adds App3, running channels.php, to this test's ini; it has no EXEC when exec is null.
        /// </summary>
        private void AddApp3(string exec)
        {
            var ini = new INIParser(Path.Combine(_install, "htdocs", "bin", "hoteltvdtv.ini"));
            // COUNT is raised to 3 so that App3 is read along with App1 and App2.
            ini.WritePrivateProfileString("GLOBALSETTING", "COUNT", "3");
            if (exec != null)
            {
                ini.WritePrivateProfileString("App3", "EXEC", exec);
            }
            ini.WritePrivateProfileString("App3", "PHP", "channels.php");
            ini.WriteToFile();
        }

        /// <summary>
        /// The day's log under basePath, read while Log holds it open.
        /// </summary>
        internal static string ReadLog(string basePath)
        {
            // The local date picks the same file that Log writes that day; a test running past
            // midnight would read the next day's file.
            string path = Path.Combine(basePath, "Logs", Process.GetCurrentProcess().ProcessName + "." + DateTime.Now.ToString("yyyy-MM-dd") + ".log");
            // Without FileShare.ReadWrite the open would fail, because the writer already holds
            // write access.
            using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// The processes of this test's install with the given name.
        /// </summary>
        private List<Win32_Process> Running(string name)
        {
            // The install is matched in C#, so no value is spliced into the WQL.
            var query = new SelectQuery("SELECT CommandLine, ProcessId FROM Win32_Process WHERE CommandLine LIKE '%'");
            // LIKE '%' matches every process that has a command line; the name and install path
            // are filtered afterwards.
            return new ManagementObjectSearcher(new ManagementScope(@"\\.\root\CIMV2"), query).Get()
                .Cast<ManagementBaseObject>().Select(m => new Win32_Process(m))
                .Where(p => p.Name == name && p.CommandLine.Contains(_install)).ToList();
        }

        private static T WaitFor<T>(Func<T> probe)
        {
            // Polls every 100 ms for at most 20 seconds.
            for (Stopwatch clock = Stopwatch.StartNew(); clock.Elapsed < TimeSpan.FromSeconds(20); Thread.Sleep(100))
            {
                T found = probe();
                // A probe that returns null, false or zero counts as not seen yet; a bool probe
                // that turns true returns true.
                if (!EqualityComparer<T>.Default.Equals(found, default(T)))
                {
                    return found;
                }
            }
            throw new System.TimeoutException("Not seen within 20 seconds");
        }
    }
}
