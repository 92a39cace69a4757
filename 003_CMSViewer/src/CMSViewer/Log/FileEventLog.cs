/*
 * Appends timestamped diagnostic lines to one text log under the user's application-data folder,
 * sharing one static stream and writer across all calls. Write and WriteLn write straight to the
 * file and flush each time, but only while the LoggingOn setting is true. The private cacheEntry
 * overloads instead buffer lines and hand them to writeCacheToFile once the buffer passes
 * CachedItems or Flush is called. The stream is opened lazily in append mode.
 */
using System;
using System.Collections;
using System.IO;
using System.Threading;

namespace CMSViewer.Log
{
    public class FileEventLog
    {
        private static string logFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + @"\Teltalin\SignatureToolkit\";
        private static string logFile = logFolder + "SigToolkitLog.txt";
        private static FileStream fs = null;
        private static StreamWriter sw = null;
        private static ArrayList cacheEntries = new ArrayList();

        /// <summary>
        /// The buffer is written when its count exceeds this value, so with 100 the 101st cached
        /// entry triggers writing all of them.
        /// </summary>
        public static long CachedItems = 100;

        private static void openLogFile()
        {
            try {
                fs = new FileStream(logFile, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                sw = new StreamWriter(fs);
            } catch (Exception) {
                // On any open failure both fields go back to null, so callers test sw to see
                // whether the file is usable.
                fs = null;
                sw = null;
            }
        }

        public static void display()
        {
            try {
                System.Diagnostics.Process.Start(logFile);
            } catch (Exception) { }
        }

        private static void cacheEntry()
        {
            cacheEntries.Add("\r\n");
            if (cacheEntries.Count > CachedItems)
            {
                writeCacheToFile();
            }
        }

        private static void cacheEntry(string message)
        {
            DateTime gmtNow = DateTime.UtcNow;
            string dateStr = gmtNow.ToString("yyyyMMdd HH:mm.ss.ff");
            string dispString = "GMT " + dateStr + " [" + Thread.CurrentThread.GetHashCode().ToString() + "]  " + message + "\r\n";
            cacheEntries.Add(dispString);
            if (cacheEntries.Count > CachedItems)
            {
                writeCacheToFile();
            }
        }

        private static void writeCacheToFile()
        {
            if (sw == null)
            {
                openLogFile();
            }
            if (sw == null)
            {
                // If the file cannot be opened, the buffered entries stay in memory and are tried
                // again on the next write or Flush.
                return;
            }
            foreach (string s in cacheEntries)
            {
                sw.Write(s);
            }
            sw.Flush();
            cacheEntries.Clear();
        }

        public static void Flush()
        {
            writeCacheToFile();
        }

        public static void WriteLn()
        {
            if (!CMSViewer.Properties.Settings.Default.LoggingOn)
            {
                return;
            }
            if (sw == null)
            {
                openLogFile();
            }
            try {
                sw.Write("\r\n");
                sw.Flush();
            } catch (Exception) { }
        }

        public static void Write(string message)
        {
            if (!CMSViewer.Properties.Settings.Default.LoggingOn)
            {
                return;
            }
            // Only Write creates the folder; WriteLn and the cache path open the file without
            // doing so.
            if (!Directory.Exists(logFolder))
            {
                Directory.CreateDirectory(logFolder);
            }
            DateTime gmtNow = DateTime.UtcNow;
            string dateStr = gmtNow.ToString("yyyyMMdd HH:mm.ss.ff");
            if (sw == null)
            {
                openLogFile();
            }
            // Exceptions are swallowed here, including the one from a still-null sw after a failed
            // open, so logging never interrupts the caller.
            try {
                sw.Write("GMT " + dateStr + " [" + Thread.CurrentThread.GetHashCode().ToString() + "]  " + message + "\r\n");
                sw.Flush();
            } catch (Exception) { }
        }
    }
}
