/*
 * Manages Windows printer ports and queues by running the system printing administration VBScript
 * files through cscript and returning their text output. Each public method builds a command line
 * with every user value passed through QuoteArg. RunScript then starts the process and trims the
 * script banner. The script folder is resolved once and cached in a static field.
 */
using System;

namespace PSVCore.Printing
{
    public class WinPrint
    {
        static string _Printing_Admin_Scripts;

        /// <summary>
        /// Adds a raw TCP port called name for the host address and port number, using the -md
        /// option.
        /// </summary>
        public static string SaveWinPrintPort(String name, String address, String number)
        {
            return RunScript(
                    Printing_Admin_Scripts + @"\prnport.vbs -a -r "
                    + QuoteArg(name) + @" -h " + QuoteArg(address) + " -o raw -n " + QuoteArg(number) + " -md");
        }

        public static String AddWinPrintQueue(String queueName, String driverName, String portName)
        {
            return RunScript(
                     Printing_Admin_Scripts + @"\prnmngr.vbs -a -p "
                     + QuoteArg(queueName) + @" -m " + QuoteArg(driverName) + @" -r " + QuoteArg(portName));
        }

        /// <summary>
        /// Optional parts are added only for non-empty values: sharing with +shared -h, the
        /// location with -l and the comment with -m. Bidirectional support and the port are always
        /// set.
        /// </summary>
        public static String ConfigWinPrintQueue(
            String queueName,
            String shareName,
            String portName,
            String location,
            String comment)
        {
            String args = @"\prncnfg.vbs -t -p "
                 + QuoteArg(queueName) + @" ";
            if (!String.IsNullOrEmpty(shareName))
            {
                args += " +shared -h " + QuoteArg(shareName);
            }
            args += " -enablebidi -r " + QuoteArg(portName);
            if (!String.IsNullOrEmpty(location))
            {
                args += " -l " + QuoteArg(location);
            }
            if (!String.IsNullOrEmpty(comment))
            {
                args += " -m " + QuoteArg(comment);
            }
            return RunScript(Printing_Admin_Scripts + args);
        }

        /// <summary>
        /// Removes every double quote and wraps the result in quotes, so a value with spaces stays
        /// one argument. Null becomes an empty pair of quotes. For example, ab"c becomes abc inside
        /// quotes.
        /// </summary>
        static string QuoteArg(string value)
        {
            return "\"" + (value ?? string.Empty).Replace("\"", string.Empty) + "\"";
        }

        private static String RunScript(String args)
        {
            var cscriptFile = System.Environment.SystemDirectory + @"\cscript";
            String err;
            String res = WinProcess.Run(cscriptFile, args, out err);

            // Drops the output up to and including the first blank line. If the output starts with
            // a blank line or has none, the text is kept whole.
            int i = res.IndexOf("\r\n\r\n");
            if (i > 0)
            {
                res = res.Substring(i + 4);
            }
            // Any error output is appended on a new line after an Error: label.
            return res + (!String.IsNullOrEmpty(err) ? "\r\nError: " + err : null);
        }

        static string Printing_Admin_Scripts
        {
            get
            {
                // Uses the en-US script folder under the system directory when it exists,
                // otherwise the system directory itself. The choice is made once and reused.
                if (_Printing_Admin_Scripts == null)
                {
                    _Printing_Admin_Scripts = System.Environment.SystemDirectory + @"\Printing_Admin_Scripts\en-US";
                    if (!System.IO.Directory.Exists(_Printing_Admin_Scripts))
                    {
                        _Printing_Admin_Scripts = System.Environment.SystemDirectory;
                    }
                }
                return _Printing_Admin_Scripts;
            }
        }

    }
}
