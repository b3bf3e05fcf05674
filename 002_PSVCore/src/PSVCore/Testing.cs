/*
 * Provides process-wide diagnostics through static state. Trace appends timestamped lines to a
 * file, but only when the trace folder exists. GetTrace finds the nearest calling method outside
 * the database and SQL helper types. The w family passes text to every handler subscribed to
 * wEvent. When the static form field is set, DoEvents, BusyWait and TryCatch pump Windows messages
 * or change the cursor; otherwise they use plain sleeps and leave the cursor alone.
 */
using System;
using System.Collections;
using System.Web;
using System.IO;
using System.Net.Mail;
using System.Windows.Forms;
using System.Threading;
using System.Diagnostics;          // StackTrace, StackFrame
using System.Reflection;           // MethodBase
using System.Runtime.CompilerServices;

namespace PSVCore
{
    public class Testing
    {
        /// <summary>
        /// Every Trace call locks this object, so only one thread opens and appends to the file at
        /// a time.
        /// </summary>
        public static object objTraceLock = new object();

        private Testing() { }

        #region Trace functions

        /// <summary>
        /// This stays null until the first Trace call and is then fixed for the life of the
        /// process, so creating the folder later does not turn tracing on.
        /// </summary>
        private static bool? bTrace = null;
        private static string sTraceFile = null;
        private static string sTraceFolder = @"C:\tmp\PSVAgent\Trace";

        public static void Trace(string Message)
        {
            try
            {
                // LOCK - Multiple threads could be calling Trace at the same time.
                //    Trace is encountering the following error:  "The process cannot access the
                //    file 'C:\tmp\PsvAgent\Trace\Trace.txt' because it is being used by
                //    another process."
                lock (objTraceLock)
                {
                    if (!bTrace.HasValue)
                    {
                        bTrace = Directory.Exists(sTraceFolder);
                        if (bTrace.Value)
                            sTraceFile = sTraceFolder + @"\Trace.txt";
                    }

                    if (bTrace.Value)
                    {
                        // The file is opened in append mode and disposed after each message, so it
                        // is never held open between calls. Any I/O error is swallowed by the
                        // outer catch.
                        using (StreamWriter sw = new StreamWriter(sTraceFile, true))
                            sw.WriteLine(DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff") + ": " + Message + "\r\n");
                    }
                }
            }
            catch
            { }
        }

        public static MethodBase GetTrace()
        {
            // Frame 0 is GetTrace itself and frame 1 is its caller, so the search starts at the
            // caller's caller.
            int iFrame = 2;
            StackTrace st = new StackTrace();
            StackFrame sf = null;
            MethodBase mb = null;
            bool bFoundFrame = false;

            while (!bFoundFrame)
            {
                sf = st.GetFrame(iFrame);
                mb = sf.GetMethod();
                // Frames whose type is PsvDatabase, DotSqlBuilder, DotSqlUtil or a subclass of one
                // are skipped, so the result is the first method outside those types.
                if (typeof(PsvDatabase).IsAssignableFrom(mb.ReflectedType) ||
                    typeof(DotSqlBuilder).IsAssignableFrom(mb.ReflectedType) ||
                    typeof(DotSqlUtil).IsAssignableFrom(mb.ReflectedType))
                { 
                    iFrame++;
                }
                else
                    bFoundFrame = true;
            }

            return mb;
        }

        
        #endregion


        #region w functions (output to web page, console, or stdout)

        public delegate void wDelegate(string s);
        public delegate void NoArgDelegate();   // For TryCatch

        //*** Testing output will be invoked with exactly 1 string argument.
        private static wDelegate cv;
        /// <summary>
        /// Subscribers are combined into the multicast delegate cv, and the synchronized accessors
        /// keep concurrent add and remove calls apart. w invokes each subscriber in turn, and Clear
        /// drops them all.
        /// </summary>
        public static event wDelegate wEvent
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { cv += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { cv -= value; }
        }

        public static void w(string s)
        {
            if (cv != null)
                cv(s);
        }

        public static bool bDebug = false;
        public static void wDebug(string s)
        {
            if (bDebug)
                w(s);
        }

        public static void Clear()
        {
            cv = null;
        }

        public static Form form = null;
        public static void DoEvents()
        {
            if (form != null)
                Application.DoEvents();   // guarded due to possible Thread.BadState
        }

        public static void BusyWait(int iCount, int iWaitMsec)
        {
            if (form != null)
            {
                for (int i = 0; i < iCount; i++)
                {
                    Thread.Sleep(iWaitMsec);
                    Application.DoEvents();
                }
            }
            else
            {
                // With no form there are no messages to pump, so the whole wait is one sleep; for
                // example, 10 × 50 gives 500 ms.
                Thread.Sleep(iCount * iWaitMsec);
            }
        }

        public static void wError(Exception ex)
        {
            w("Error: " + ex.Message);
            // The stack trace is written only in debug mode; the message is always written.
            if (bDebug)
                w("Stack trace: " + ex.StackTrace);
        }

        public static void TryCatch(string name, NoArgDelegate code)
        {
            try
            {
                if (!string.IsNullOrEmpty(name))
                    w(name + " started...");
                DateTime dtStart = DateTime.Now;

                if (form != null)
                    form.Cursor = Cursors.WaitCursor;

                // An exception from code is reported through wError and not rethrown, and the
                // finally block restores the cursor either way. The done line with elapsed time
                // appears only when code completes and name is non-empty.
                code();

                if (!string.IsNullOrEmpty(name))
                {
                    TimeSpan ts = DateTime.Now.Subtract(dtStart);
                    w(name + " done; Total time: " + ts);
                }
            }
            catch (Exception ex)
            {
                wError(ex);
            }
            finally
            {
                if (form != null)
                    form.Cursor = Cursors.Default;
            }
        }

        #endregion
    }
}
