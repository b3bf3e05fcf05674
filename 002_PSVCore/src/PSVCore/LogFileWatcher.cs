/*
 * Reports lines appended to one file by watching its directory with a FileSystemWatcher filtered
 * to that file name. On each change event it reads from the last known byte length to the end and
 * passes every line to the caller's delegate through w. Events start only after Enabled is set to
 * true.
 */
using System;
using System.IO;
using System.Threading;


namespace PSVCore
{
    public class LogFileWatcher
    {
        public delegate void LineAddedDelegate(string s);
        private string filepath;

        /// <summary>
        /// Called only through w, which skips the call when no handler is attached.
        /// </summary>
        LineAddedDelegate LineAddedEvent;

        private void w(string s)
        {
            if (LineAddedEvent != null)
                LineAddedEvent(s);
        }

        FileSystemWatcher fsWatchJobLogs = new FileSystemWatcher();
        
        /// <summary>
        /// LogFileWatcher constructor
        /// </summary>
        /// <param name="filepath">the file to watch</param>
        /// <param name="wDelegate">the delegate to call for each new line, not including the first line</param>
        public LogFileWatcher(string filepath, LineAddedDelegate wDelegate)
        {


            fsWatchJobLogs.Changed += new FileSystemEventHandler(fsWatchJobLogs_Changed);
            // Reading starts from the file's length at construction, so only text appended after
            // that point is reported.
            prevLen = new FileInfo(filepath).Length;
            FileInfo fi = new FileInfo(filepath);
            fsWatchJobLogs.Path = fi.DirectoryName;
            fsWatchJobLogs.Filter = fi.Name;
            this.filepath = filepath;
            LineAddedEvent += wDelegate;
        }


        /// <summary>
        /// Returns the first line of the file
        /// </summary>
        public string GetFirstLine()
        {
            using (StreamReader sr = new StreamReader(filepath)) {
                return sr.ReadLine();
            }
        }


        /// <summary>
        /// Enable/Disable the LogFileWatcher
        /// </summary>
        public bool Enabled
        {
            get
            {
                return fsWatchJobLogs.EnableRaisingEvents;
            }
            set
            {
                // The constructor leaves this false, so no lines are reported until the caller
                // enables it.
                fsWatchJobLogs.EnableRaisingEvents = value;
            }
        }
        
        long prevLen;

        /// <summary>
        /// While a change is being handled, further events are dropped. Their text is still read by
        /// the next handled event, because prevLen advances only after reading.
        /// </summary>
        bool busy = false;

        void fsWatchJobLogs_Changed(object sender, FileSystemEventArgs e)
        {
            if (busy)return;
            try
            {
                busy = true;

                Thread.Sleep(100);

                string fullpath = e.FullPath;
                long len = new FileInfo(fullpath).Length;
                // Unchanged or shrunken files are skipped. For example, prevLen 100 and len 160
                // reads from byte 100, then prevLen becomes 160.
                if (len > prevLen)
                {
                    // The sharing flags let the writer keep the file open while it is read.
                    using (FileStream fs = new FileStream(fullpath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    {
                        fs.Seek(prevLen, SeekOrigin.Begin);
                        string s;
                        using (StreamReader sr = new StreamReader(fs))
                        {
                            while ((s = sr.ReadLine()) != null) w(s);
                        }
                    }
                    prevLen = len;
                }
            }
            catch (Exception ex) { w("Error: " + ex.Message); }
            finally { busy = false; }

        }

    }
}
