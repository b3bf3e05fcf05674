/*
 * Queries, creates and deletes Windows scheduled tasks by running schtasks.exe from the system
 * folder. Queries request CSV output and parse it line by line in an output handler that fills the
 * shared fields _TaskPropertyNames, _TaskNames, _TaskProperties and _TaskName, so each public
 * query resets them before its run and one instance should not run two queries at once. Create and
 * delete first check the task list, then run schtasks and turn any error output into an exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.IO;

namespace PSVCore
{
    public class WindowsTaskScheduler
    {
        /// <summary>
        /// Name being looked up by GetTaskProperties, read by its output handler.
        /// </summary>
        string _TaskName;
        /// <summary>
        /// Column names from the first CSV line of the current query; null means no header has been
        /// read yet.
        /// </summary>
        List<string> _TaskPropertyNames;
        Dictionary<string, string> _TaskProperties;
        List<string> _TaskNames;
        /// <summary>
        /// Cleared at the start of each handler-based run and rethrown after the process exits when
        /// set.
        /// </summary>
        Exception _Exception;


        /// <summary>
        /// Waits for schtasks to exit, then returns both redirected streams for the caller to read;
        /// create and delete read only the error stream.
        /// </summary>
        protected void StartSchTasks(string arguments, out StreamReader standardOutput, out StreamReader standardError)
        {
            Process proc = new Process();
            proc.StartInfo.FileName = System.Environment.GetFolderPath(Environment.SpecialFolder.System) + @"\schtasks.exe";
            proc.StartInfo.Arguments = arguments;
            proc.StartInfo.CreateNoWindow = true;
            proc.StartInfo.UseShellExecute = false;
            proc.StartInfo.RedirectStandardOutput = true;
            proc.StartInfo.RedirectStandardError = true;

            proc.Start();
            proc.WaitForExit();

            standardOutput = proc.StandardOutput;
            standardError = proc.StandardError;
        }

        /// <summary>
        /// Delivers each output line to handler as it arrives and returns only after the process
        /// exits; BeginOutputReadLine has to follow Start.
        /// </summary>
        protected void StartSchTasks(string arguments, DataReceivedEventHandler handler)
        {
            _Exception = null;

            Process proc = new Process();
            proc.StartInfo.FileName = System.Environment.GetFolderPath(Environment.SpecialFolder.System) + @"\schtasks.exe";
            proc.StartInfo.Arguments = arguments;
            proc.StartInfo.CreateNoWindow = true;
            proc.StartInfo.UseShellExecute = false;
            proc.StartInfo.RedirectStandardOutput = true;

            if (handler != null)
                proc.OutputDataReceived += handler;

            proc.Start();
            proc.BeginOutputReadLine();
            proc.WaitForExit();

            if (_Exception != null)
                throw _Exception;
        }

        /// <summary>
        /// Matches names case-insensitively against GetTaskNames; any exception, including one from
        /// a null taskName, is reported as false.
        /// </summary>
        public bool TaskExists(string taskName)
        {
            try {
                List<string> taskNames = GetTaskNames();
                foreach (string t in taskNames)
                {
                    if (t.ToLower() == taskName.ToLower())
                        return true;
                }
            } catch {
                return false;
            }
            return false;
        }

        /// <summary>
        /// The first non-empty line sets the column names, and each later non-header line adds its
        /// first field without the leading backslash, so "\Backup" is listed as Backup.
        /// </summary>
        public List<string> GetTaskNames()
        {
            _TaskNames = new List<string>();
            _TaskPropertyNames = null;

            this.StartSchTasks(@"/query /fo csv", new DataReceivedEventHandler(GetTaskNames_OutputDataReceived));
            if (_Exception != null)
                throw _Exception;

            return _TaskNames;
        }

        void GetTaskNames_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (_TaskPropertyNames == null)
            {
                if (String.IsNullOrEmpty(e.Data))
                    return;

                // Quotes around the whole line are removed, then fields are split on the ","
                // sequence between them.
                _TaskPropertyNames = new List<string>(Regex.Split(e.Data.RemoveLeading('"').RemoveTrailing('"'), "\",\""));
            }
            else
            {
                if (!String.IsNullOrEmpty(e.Data))
                {
                    string[] taskProprtyValues = Regex.Split(e.Data.RemoveLeading('"').RemoveTrailing('"'), "\",\"");
                    // Repeated header lines are skipped by comparing them with the first header.
                    if (!IsHeaderRow(_TaskPropertyNames, taskProprtyValues))
                    {
                        _TaskNames.Add(taskProprtyValues[0].RemoveLeading('\\'));
                    }
                }
            }
        }

        /// <summary>
        /// Runs the verbose query and keeps only the first data row whose second field, without its
        /// leading backslash, matches taskName case-insensitively; returns null when no row
        /// matches.
        /// </summary>
        public Dictionary<string, string> GetTaskProperties(string taskName)
        {
            _TaskName = taskName;
            _TaskPropertyNames = null;
            _TaskProperties = null;

            this.StartSchTasks(@"/query /fo csv /v", new DataReceivedEventHandler(GetTaskProperties_OutputDataReceived));

            return _TaskProperties;
        }

        void GetTaskProperties_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (_TaskPropertyNames == null)
            {
                if (String.IsNullOrEmpty(e.Data))
                    return;

                _TaskPropertyNames = new List<string>(Regex.Split(e.Data.RemoveLeading('"').RemoveTrailing('"'), "\",\""));
            }
            else
            {
                if (_TaskProperties == null)
                {
                    if (String.IsNullOrEmpty(e.Data))
                        return;

                    string[] taskProprtyValues = Regex.Split(e.Data.RemoveLeading('"').RemoveTrailing('"'), "\",\"");
                    if (taskProprtyValues[1].ToLower().RemoveLeading('\\') == _TaskName.ToLower() && !IsHeaderRow(_TaskPropertyNames, taskProprtyValues))
                    {
                        _TaskProperties = new Dictionary<string, string>();

                        for (int i = 0; i < taskProprtyValues.Length; i++)
                        {
                            // Keys come from the header names by position, and the task name field
                            // loses its leading backslash; duplicate header names would make Add
                            // throw.
                            _TaskProperties.Add(_TaskPropertyNames[i], (i == 1 ? taskProprtyValues[i].RemoveLeading('\\') : taskProprtyValues[i]));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A line counts as a header when each of its fields equals the stored header name at the
        /// same position.
        /// </summary>
        bool IsHeaderRow(List<string> propertyNames, string[] propertyValues)
        {
            for (int i = 0; i < propertyValues.Length; i++)
            {
                if (propertyValues[i] != _TaskPropertyNames[i])
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Rejects existing names, and names or run paths containing quotes, because the name is
        /// quoted and the run path is wrapped in escaped quotes inside the quoted /tr value.
        /// Example: name Poll, file C:\p.exe, arguments -x and interval 5 give /create /tn "Poll"
        /// /tr "\"C:\p.exe\" -x" /sc minute /mo 5 /ru System.
        /// </summary>
        public void CreateTask(string taskName, string runFile, string arguments, int intervalMinutes)
        {
            if (TaskExists(taskName))
                throw new ArgumentException("Error: A scheduled task with the name \"" + taskName + "\" already exists.");

            if ((taskName != null && taskName.Contains("\"")) || (runFile != null && runFile.Contains("\"")))
                throw new ArgumentException("Error: The task name and the file to run must not contain quotation marks.");

            StreamReader standardOutput, standardError;
            this.StartSchTasks(
                @"/create /tn """ + taskName +
                @""" /tr ""\""" + runFile + @"\"" " + arguments +
                @""" /sc minute /mo " + intervalMinutes + @" /ru System",
                out standardOutput, out standardError);

            // Any error output counts as failure, and only its first line is put into the
            // exception.
            if (standardError.EndOfStream == false)
                throw new ArgumentException(standardError.ReadLine());
        }

        public void DeleteTask(string taskName)
        {
            if (!TaskExists(taskName))
                throw new ArgumentException("Error: Could not find a scheduled task with the name \"" + taskName + "\".");

            StreamReader standardOutput, standardError;
            // /f makes schtasks delete without asking for confirmation.
            this.StartSchTasks(
                @"/delete /f /tn """ + taskName + @"""",
                out standardOutput, out standardError);

            if (standardError.EndOfStream == false)
                throw new ArgumentException(standardError.ReadLine());
        }

    }
}
