/*
 * Runs MainForm on a single-threaded apartment thread, handing it the command-line arguments.
 */
using System;
using System.Windows.Forms;

namespace PkgMgr
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.Run(new MainForm(args));
        }
    }
}
