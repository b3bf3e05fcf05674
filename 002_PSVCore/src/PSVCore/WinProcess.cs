/*
 * Launches console programs with no window and captured output and returns their text. It also
 * reports the process and operating-system bitness, and whether a remote machine answers a
 * process-list query within a timeout. RunExternalProcess and Run both read stderr on a worker
 * thread while the calling thread reads stdout, and RunExternalProcess then flattens the text
 * through CleanInput. OSPlatform builds on IsWow64Process, which caches the native kernel32 answer
 * in a static field. IsMachineAvailable gives a shared object array to GetProcesses_Start on a
 * background thread and waits on the event stored in that array.
 */
using System;
using System.Threading;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace PSVCore
{
    public class WinProcess
    {
        [DllImport("kernel32.dll", EntryPoint = "IsWow64Process")]
        extern static bool __IsWow64Process(IntPtr hProcess, ref bool isWow64Process);
        /// <summary>
        /// Cached answer of the native call; stays null until IsWow64Process first gets through the
        /// call without a missing-export error.
        /// </summary>
        private static Nullable<bool> _IsWow64Process = null;

        /// <summary>
        /// Runs CmdLine with CmdArg and returns stdout as one line. When CopyStrErr is set, a
        /// newline and stderr follow; the whole string passes through CleanInput, so that separator
        /// is flattened as well.
        /// </summary>
        public static string RunExternalProcess(string CmdLine, string CmdArg, bool CopyStrErr)
        {
            System.Diagnostics.Process WinProc = new System.Diagnostics.Process();
            string strReadOut = null;
            string strReadErr = null;
            System.Diagnostics.ProcessStartInfo proginfo = new System.Diagnostics.ProcessStartInfo(CmdLine);

            WinProc.StartInfo.FileName = CmdLine;
            WinProc.StartInfo.Arguments = CmdArg;
            WinProc.StartInfo.UseShellExecute = false;
            WinProc.StartInfo.CreateNoWindow = true;
            WinProc.StartInfo.RedirectStandardInput = true;
            WinProc.StartInfo.RedirectStandardOutput = true;
            WinProc.StartInfo.RedirectStandardError = true;
            WinProc.Start();
            System.IO.StreamReader srReadOut = WinProc.StandardOutput;
            System.IO.StreamReader srReadErr = WinProc.StandardError;

            // Stderr is read on a separate thread while stdout is read here, so neither pipe
            // can fill and block the child.
            Thread errReader = new Thread(() => { strReadErr = srReadErr.ReadToEnd(); });
            errReader.Start();
            strReadOut = srReadOut.ReadToEnd();
            errReader.Join();
            // Both streams have reached end of file, but the child may still be running, so it is
            // killed before its handles are closed.
            if (!(WinProc.HasExited == true))
            {
                WinProc.Kill();
            }
            srReadOut.Close();
            srReadErr.Close();
            WinProc.Close();

            if (CopyStrErr)
                return CleanInput(strReadOut + Environment.NewLine + strReadErr);
            
            return CleanInput(strReadOut);

        }

        /// <summary>
        /// Turns each carriage return into a space and drops each line feed, so "a\r\nb" becomes "a
        /// b".
        /// </summary>
        public static string CleanInput(string strIn)
        {
            return strIn.Replace("\r", " ").Replace("\n", "");
        }

        /// <summary>
        /// Returns stdout and passes stderr out, waiting for exit; it reads both streams at once
        /// like RunExternalProcess.
        /// </summary>
        public static string Run(string sCommand, string sArgs, out string sError)
        {
            string sStdOut;
            using (Process p = new Process())
            {
                p.StartInfo.FileName = sCommand;
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.RedirectStandardError = true;
                p.StartInfo.Arguments = sArgs;
                // A false return from Start surfaces as an exception rather than as empty output.
                if (!p.Start())
                    throw new Exception("Error: could not start batch");

                string sErr = null;
                Thread errReader = new Thread(() => { sErr = p.StandardError.ReadToEnd(); });
                errReader.Start();
                sStdOut = p.StandardOutput.ReadToEnd();
                errReader.Join();
                sError = sErr;

                // Called only after both streams are drained, so the child cannot stall on a full
                // pipe while this waits.
                p.WaitForExit();
                return sStdOut;
            }
        }

        public static bool IsWow64Process
        {
            get
            {
                try
                {
                    if (!_IsWow64Process.HasValue)
                    {
                        bool IsWow64 = false;
                        // If the API call itself reports failure, the out value is ignored and the
                        // process counts as not WOW64; that false is cached like a real answer.
                        IsWow64 = __IsWow64Process(Process.GetCurrentProcess().Handle, ref IsWow64) ? IsWow64 : false;
                        _IsWow64Process = IsWow64;
                    }
                    return _IsWow64Process.Value;
                }
                catch (EntryPointNotFoundException)
                {
                    // A missing export is reported as false and is not cached, so each later read
                    // retries the call.
                    return false;
                }
            }

        }

        public static Platform AppPlatform
        {
            get
            {
                // An 8-byte pointer means this process runs as 64-bit.
                if (IntPtr.Size == 8)
                    return Platform.x64;
                else
                    return Platform.x86;
            }
        }

        public static Platform OSPlatform
        {
            get
            {
                // A 32-bit process outside WOW64 implies a 32-bit OS; a 64-bit process, or a
                // 32-bit one under WOW64, implies x64.
                if (IntPtr.Size != 8 && !IsWow64Process)
                    return Platform.x86;
                else
                    return Platform.x64;
            }
        }

        /// <summary>
        /// Returns true only when listing processes on machineName succeeds before timeout elapses;
        /// a timeout, a failed query or any exception here gives false.
        /// </summary>
        public static bool IsMachineAvailable(string machineName, TimeSpan timeout)
        {
            Thread getProcessesThread = null;

            try
            {
                getProcessesThread = new Thread(new ParameterizedThreadStart(GetProcesses_Start));
                getProcessesThread.IsBackground = true;

                // Slot 0 holds the completion event, slot 1 the machine name and slot 2 the
                // success flag that the worker sets; this array is the only state shared with the
                // thread.
                object[] parameters = new object[3];
                parameters[0] = new AutoResetEvent(false);
                parameters[1] = machineName;
                parameters[2] = false;
                getProcessesThread.Start(parameters);

                // A false from WaitOne on timeout skips the flag check; a 2-second TimeSpan
                // becomes a 2000 ms wait.
                bool IsMachineAvailable = ((AutoResetEvent)parameters[0]).WaitOne((Int32)timeout.TotalMilliseconds, false)
                                            && ((bool)parameters[2]);
                return IsMachineAvailable;
            }
            catch
            {
                return false;
            }
            finally
            {
                if (getProcessesThread != null)
                {
                    // A worker still blocked in the query after the wait is aborted so it does not
                    // outlive the call.
                    if (getProcessesThread.IsAlive)
                        getProcessesThread.Abort();

                    getProcessesThread = null;
                }
            }
        }

        delegate Process[] GetProcesses(string machineName);

        /// <summary>
        /// Worker body for IsMachineAvailable: sets the flag only if the query returns, and signals
        /// the event on success and failure alike so the caller stops waiting early.
        /// </summary>
        private static void GetProcesses_Start(object parameters)
        {
            try
            {
                // The returned list is discarded; only whether the call throws matters.
                Process.GetProcesses((string)(((object[])parameters)[1]));
                ((object[])parameters)[2] = true;
            }
            catch
            {
                ;
            }

            ((AutoResetEvent)(((object[])parameters)[0])).Set();
        }
     
    }
}
