/*
 * Writes timestamped, numbered lines through System.Diagnostics.Trace to a per-process, per-day
 * file under logbasepath's Logs folder. On each call WriteLine works out that day's path and,
 * under a lock, replaces the shared trace listener when the path changes. It then flattens its
 * arguments with Split and joins the pieces with bars.
 */
using System;
using System.Collections;
using System.IO;
using System.Diagnostics;
using System.Text;
using System.Threading;

namespace SNOWDROP.QUAVILOR
{
    public class Log
    {
        public static string logbasepath;
        /// <summary>
        /// Built once at type initialization, before logbasepath can be assigned, so it holds a
        /// path with an unset base; a base assigned later makes the first WriteLine see a different
        /// path and open the file.
        /// </summary>
        private static string mLogFilePath = logbasepath + Path.DirectorySeparatorChar + "Logs" + Path.DirectorySeparatorChar + Process.GetCurrentProcess().ProcessName + "." + DateTime.Now.ToString("yyyy-MM-dd") + ".log";

        public static void WriteLine(params object[] values)
        {
            var builder = new StringBuilder();
            // Rebuilt on each call so the first write after midnight moves to a new dated file.
            var currentLogFilePath = logbasepath + Path.DirectorySeparatorChar + "Logs" + Path.DirectorySeparatorChar + Process.GetCurrentProcess().ProcessName + "." + DateTime.Now.ToString("yyyy-MM-dd") + ".log";
            // One thread at a time switches files, so the new file is opened only once.
            lock (_logFileLock)
            {
                if (currentLogFilePath != mLogFilePath)
                {
                    mLogFilePath = currentLogFilePath;

                    (new FileInfo(mLogFilePath)).Directory.Create();

                    // The old listener is detached and closed before the new one is attached, so
                    // each line reaches only the current day's file.
                    Trace.Listeners.Remove(traceListener);
                    traceListener?.Close();

                    // Append keeps the earlier lines of the same day, and FileShare.Read lets
                    // other readers open the file while it is held.
                    traceListener = new TextWriterTraceListener(new FileStream(mLogFilePath, FileMode.Append, FileAccess.Write, FileShare.Read));

                    Trace.Listeners.Add(traceListener);
                }
            }

            using (var writer = new StringWriter(builder))
            {
                var list = new ArrayList();

                if (values == null)
                {
                    list.Add("(null)");
                }
                else
                {
                    Split(list, values);
                }

                for (int index = 0; index < list.Count; index++)
                {
                    // Pieces are joined by the bar, so WriteLine("a", null, new[]{1,2}) gives
                    // "a┃(null)┃1┃2".
                    if (index != 0) writer.Write('┃');

                    writer.Write(list[index].ToString());
                }
            }

            // mCount starts at -1, so the first line gets sequence 00000000; Interlocked keeps the
            // numbers unique because this step runs outside the lock.
            var logMessage = DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss") + '┃' + Interlocked.Increment(ref mCount).ToString("D8") + '┃' + builder.ToString();

            Trace.WriteLine('┃' + logMessage + '┃');
            Trace.Flush();
        }

        private static TextWriterTraceListener traceListener;
        private static readonly object _logFileLock = new object();

        /// <summary>
        /// Flattens nested arrays depth-first and splits multi-line text into one piece per line,
        /// adding "(null)" for each null item and for an empty array.
        /// </summary>
        private static void Split(ArrayList list, Array array)
        {
            if (array.Length == 0)
            {
                list.Add("(null)");
            }
            else foreach (object value in array)
                {
                    if (value == null)
                    {
                        list.Add("(null)");
                    }
                    else if (value is Array)
                    {
                        Split(list, value as Array);
                    }
                    else
                    {
                        var text = value.ToString();

                        if (text.Length == 0)
                        {
                            list.Add("");
                        }
                        else
                        {
                            var linelist = new ArrayList();

                            using (var reader = new StringReader(text))
                            {
                                for (; ; )
                                {
                                    var line = reader.ReadLine();
                                    if (line == null) break;

                                    linelist.Add(line);
                                }
                            }

                            // Several lines recurse as a string array, so "x\ny" adds "x" and then
                            // "y".
                            if (linelist.Count == 1) list.Add(linelist[0]);
                            else Split(list, linelist.ToArray());
                        }
                    }
                }
        }

        static int mCount = -1;
    }
}
