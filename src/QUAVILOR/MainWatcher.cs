/*
 * Starts a set of programs listed in an INI file found through the registry, and restarts them
 * when they end. watchstart first kills any process with php.exe in its command line. Then, for
 * each section App1 to AppN, it creates a ProcessWatcher, hooks the created and deleted handlers,
 * runs a WaitForNextEvent loop on a thread of its own, and launches the program. When a watched
 * process ends, the deleted handler logs it and starts the same executable again with the
 * arguments cut from its old command line. watchstop aborts those threads and then stops each
 * watcher. The watcherThreads and processWatchers lists are the state shared with WatchService.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Threading;
using Microsoft.Win32;
using ProcessWatcher;
namespace SNOWDROP.QUAVILOR
{
    class MainWatcher
    {
        /// <summary>
        /// Filled by watchstart. WatchService.OnStop and watchstop both walk this list to abort the
        /// threads.
        /// </summary>
        public List<Thread> watcherThreads = new List<Thread>();
        /// <summary>
        /// Kept so watchstop can call Stop on each watcher once its thread has ended.
        /// </summary>
        public List<ProcessWatcher.ProcessWatcher> processWatchers = new List<ProcessWatcher.ProcessWatcher>();
        /// <summary>
        /// Holds only the most recently created watcher, because each loop pass overwrites it; the
        /// two lists are what keep the others.
        /// </summary>
        private ProcessWatcher.ProcessWatcher procWatcher;
        public MainWatcher()
        {
            
        }
        public void watchstart()
        {
            String regPath;
            String installPath;
            
            try
            {
                regPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\Quavilor\HotelTV";
                // Registry.GetValue returns null when the key or value is absent, and the 32-bit
                // view under Wow6432Node is tried next. If both are absent, installPath stays null
                // and the string concatenations below treat it as empty.
                installPath = (String)Registry.GetValue(regPath, "InstallLocation", null);
                if (installPath == null)
                {
                    regPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Quavilor\HotelTV";
                    installPath = (String)Registry.GetValue(regPath, "InstallLocation", null);
                }
       
                String iniFilePath = installPath + Path.DirectorySeparatorChar +  @"htdocs\bin\hoteltvdtv.ini";

                INIParser parser = new INIParser(iniFilePath);

                String regKey = parser.GetPrivateProfileString("GLOBALSETTING", "REGKEY",null);
                String bin = parser.GetPrivateProfileString("GLOBALSETTING", "BIN", null);
                String watchtime = parser.GetPrivateProfileString("GLOBALSETTING", "TIME", null);
                // Convert.ToInt32 turns a null string into 0, so a missing COUNT starts no apps. A
                // COUNT that is not numeric throws and lands in the catch.
                int iniCount = Convert.ToInt32(parser.GetPrivateProfileString("GLOBALSETTING", "COUNT", null));
                
                // Runs before any app is launched, so the PHP processes started below do not run
                // beside PHP processes that were already there.
                ProcessStop("php.exe");
                Thread.Sleep(10);
                // Set only after the registry and INI reads, so a failure in those reads is logged
                // before this base path is set.
                Log.logbasepath = installPath;
                // Sections are read from App1 to App<COUNT>, both ends included.
                for (int i = 1; i <= iniCount; i++)
                {
                    INIItem appheader = parser.GetAppHeaderItem("App" + i.ToString());
                    String parameter = parser.GetPrivateProfileString("App" + i.ToString(),"PHP",null).Trim();
                    String executable = parser.GetPrivateProfileString("App" + i.ToString(),"EXEC",null).Trim();
                    Log.WriteLine("SERVICE START " + " DateTime:" + DateTime.Now);
                    // php.exe entries run from the Server\PHP5 folder with an explicit php.ini and
                    // a script path. Every other entry runs minimized from htdocs\bin, with its
                    // PHP value as the argument string.
                    if (executable.Trim() == "php.exe")
                    {

                        procWatcher = new ProcessWatcher.ProcessWatcher(executable, parameter, watchtime);
                        procWatcher.ProcessCreated += procWatcher_ProcessCreated;
                        procWatcher.ProcessDeleted += procWatcher_ProcessDeleted;
                        procWatcher.Start();
                        processWatchers.Add(procWatcher);
                       
                        // Each watcher gets its own blocking thread, kept in watcherThreads so it
                        // can be aborted at stop.
                        MainWatcher watcher = new MainWatcher();
                        // The new MainWatcher only supplies the watch method and its own lists
                        // stay empty; the thread works on the procWatcher passed to Start.
                        Thread t = new Thread(watcher.watch);
                        t.Start(procWatcher);
                        watcherThreads.Add(t);
                        String strCmdLine = installPath + "\\Server\\PHP5\\" + executable;
                        // With install path C:\H this gives -c "C:\H\php.ini" "C:\H\<BIN>\<PHP>"; the
                        // quotes keep a path with spaces one argument.
                        String strCmdParam = "-c \"" + installPath + "\\php.ini\" \"" + installPath + @"\" + bin + @"\" + parameter + "\"";
                        // This overload trims the parameters, puts one space in front and hides
                        // the window.
                        ProcessStart(strCmdLine, strCmdParam);
                    }
                    else
                    {
                        procWatcher = new ProcessWatcher.ProcessWatcher(executable, parameter, watchtime);
                        procWatcher.ProcessCreated += procWatcher_ProcessCreated;
                        procWatcher.ProcessDeleted += procWatcher_ProcessDeleted;
                        procWatcher.Start();
                        processWatchers.Add(procWatcher);

                        MainWatcher watcher = new MainWatcher();
                        Thread t = new Thread(watcher.watch);
                        t.Start(procWatcher);
                        watcherThreads.Add(t);
                        // Uses the overload that sets UseShellExecute and takes an explicit window
                        // style, here Minimized.
                        ProcessStart(installPath + "\\htdocs\\bin\\" + executable, parameter, ProcessWindowStyle.Minimized);
                   }

                }
            }
            catch (Exception e)
            {
                // A failure ends the loop at that app, and the watchers and programs already
                // started for earlier apps keep running.
                Log.WriteLine(e.ToString());
            }
        }

        /// <summary>
        /// Calls WaitForNextEvent over and over on the watcher passed in as the thread state; only
        /// Thread.Abort ends the loop.
        /// </summary>
        private void watch(Object procWatcher)
        {
            ProcessWatcher.ProcessWatcher pWatcher = (ProcessWatcher.ProcessWatcher) procWatcher;
            while (true)
            {
                pWatcher.WaitForNextEvent(); 
                Thread.Sleep(1);
            }
        }
        private static void procWatcher_ProcessCreated(Win32_Process proc)
        {
           
            Log.WriteLine("START ", proc.CommandLine + @" " + proc.ProcessId + "  DateTime:" + DateTime.Now);
        }

        private static void procWatcher_ProcessDeleted(Win32_Process proc)
        {
            // Keeps the arguments after the executable. For "C:\H\PHP.EXE" -c a.ini b.php, IndexOf finds
            // the process's name in any case and the closing quote is dropped, leaving " -c a.ini b.php".
            string CmdParam = proc.CommandLine.Substring(proc.CommandLine.IndexOf(proc.Name, StringComparison.OrdinalIgnoreCase) + proc.Name.Length).TrimStart('"');
            Log.WriteLine("STOP ", proc.CommandLine + @" " + proc.ProcessId + "  DateTime:" + DateTime.Now);
            // Restarts the ended program with a hidden window, using its own path and the cut
            // arguments; ProcessStart trims the leading space that the cut leaves.
            ProcessStart(proc.ExecutablePath, CmdParam);
      
        }
        /// <summary>
        /// Arguments becomes the trimmed argument with one leading space, for example " -c a.ini
        /// b.php".
        /// </summary>
        static void ProcessStart(String executablepath, String argument)
        {
            ProcessStartInfo procStartInfo = new ProcessStartInfo();
            procStartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
            procStartInfo.FileName = executablepath;
            procStartInfo.Arguments = ' ' + argument.Trim();
            Process proc = new Process();
            proc.StartInfo = procStartInfo;
            proc.Start();
        }

        static void ProcessStart(String executablepath, String argument, ProcessWindowStyle processStyle)
        {
           
            ProcessStartInfo procStartInfo = new ProcessStartInfo();
            procStartInfo.WindowStyle = processStyle;
            procStartInfo.FileName = executablepath;
            procStartInfo.UseShellExecute = true;

            procStartInfo.Arguments = ' '+ argument.Trim();
            Process proc = new Process();
            proc.StartInfo = procStartInfo;
            proc.Start();
          
            
        }

        /// <summary>
        /// Kills every process whose command line contains processname anywhere, found with a WMI
        /// LIKE query. Backslashes and single quotes are escaped so the name stays inside the
        /// quoted WQL string.
        /// </summary>
        public static void ProcessStop(String processname)
        {
            string safeName = processname.Replace("\\", "\\\\").Replace("'", "\\'");
            string query = "SELECT CommandLine , ProcessId   FROM Win32_Process WHERE CommandLine LIKE '%" + safeName + "%'";
            SelectQuery selectQuery = new SelectQuery(query);


            ManagementScope scope = new ManagementScope(@"\\.\root\CIMV2");
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, selectQuery);
            ManagementObjectCollection collection = searcher.Get();

            foreach (ManagementObject m in collection)
            {
                try
                {
                    Process process = Process.GetProcessById(Convert.ToInt32(m["ProcessId"]));
                    process.Kill(); 
                }
                catch (ArgumentException)
                {
                    // The process has exited since the query ran.
                }
            }
        }

        private static void procWatcher_ProcessModified(Win32_Process proc)
        {
         
        }

        /// <summary>
        /// Logs the stop, aborts each watcher thread and waits for it to end, then stops each
        /// watcher. Any exception is swallowed, which ends the remaining work without a log entry.
        /// </summary>
        public void watchstop()
        {
            try
            {
                Log.WriteLine("SERVICE STOP " + " DateTime:" + DateTime.Now);
                foreach (Thread t in watcherThreads)
                {
                    // Abort raises ThreadAbortException in the watch loop; the object passed in is
                    // the abort state.
                    t.Abort(t);
                    // Polls every millisecond until the thread has ended, so Stop below is not
                    // called while WaitForNextEvent may still be running.
                    while ((t.ThreadState & System.Threading.ThreadState.Stopped) == 0)
                    {
                        System.Threading.Thread.Sleep(1);
                    }
                }
                foreach (ProcessWatcher.ProcessWatcher procWatcher in processWatchers)
                {
                    procWatcher.Stop(); 
                }
            }
            catch
            {
                
            }

        }
    }
}
