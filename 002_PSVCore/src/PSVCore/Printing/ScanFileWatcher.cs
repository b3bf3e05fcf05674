using System;
using System.IO;
using PSVCore;
using PSVCore.PSVAgent;
using PSVCore.Printing;

namespace PSVCore.Printing
{
    /// <summary>
    /// ScanFileWatcher watches a folder and its subfolders
    /// and raises ProcessFileEvent whenever a new file is created in it.
    /// optionally writes a log of File Watch activity to a log file
    /// </summary>
    public class ScanFileWatcher : PsvCoreBase, IDisposable
    {
        /// <summary>
        /// Raised on the watcher's thread pool thread, once per created file or folder, in any
        /// subfolder.
        /// </summary>
        public event ProcessFileDelegate ProcessFileEvent;
        public delegate void ProcessFileDelegate(string fileName);
        private string watchFolder;
        private string logFile;
        private FileSystemWatcher fsw;
        /// <summary>
        /// 
        /// </summary>
        /// <param name="watchFolder">String - full folder path to watch</param>
        /// <param name="logFile">String - file name of the log file, specify null to suppress logging</param>
        public ScanFileWatcher(string watchFolder, string logFile)
        {
            if (string.IsNullOrEmpty(watchFolder))
                throw new ApplicationException("watchFolder is required");
            this.watchFolder = watchFolder;
            this.logFile = logFile;
            StartFileWatching();
        }
        private void StartFileWatching()
        {
            FileWatchLog(" starting...");
            // Create a new FileSystemWatcher and set its properties.
            fsw = new FileSystemWatcher(watchFolder);
            fsw.Created += new FileSystemEventHandler(fsw_Created);
            fsw.IncludeSubdirectories = true;

            // Begin watching.
            fsw.EnableRaisingEvents = true;
            FileWatchLog(" started.");
        }
        #region IDisposable Members

        public void Dispose()
        {
            StopFileWatching();
        }

        #endregion

        public void StopFileWatching()
        {
            if (fsw == null)
                return;
            // stop watching
            fsw.EnableRaisingEvents = false;
            fsw.Dispose();
            fsw = null;
            // done
            FileWatchLog(" stopped.");
        }
        /// <summary>
        /// Fires on creation, which can come before the writer has finished the file.
        /// </summary>
        private void fsw_Created(object sender, FileSystemEventArgs e)
        {
            FileWatchLog(" created: " + e.FullPath);
            if (ProcessFileEvent != null)
                ProcessFileEvent(e.FullPath);
        }
        /// <summary>
        /// Logging failures are swallowed so they never stop the watcher.
        /// </summary>
        private void FileWatchLog(string s)
        {
            if (string.IsNullOrEmpty(logFile))
                return;
            TryCatch(delegate()
            {
                using (StreamWriter sr = new StreamWriter(logFile, true))
                    sr.WriteLine(DateTime.Now + s);
            }
            );
        }
    }
}
