/*
 * A Windows Forms dialog that configures IIS by running a chain of batch files and shows their
 * progress. Clicking Configure picks one package from the OS version and the version passed on the
 * command line, maps it to batch file names and runs them one at a time: each process's Exited
 * handler starts the next. A timer sizes the progress bar from the growing log file. When the
 * queue is empty, the InstallationCompleted event fires and the dialog switches to its finished
 * state, marshalling UI updates onto the form's thread. On load, the OS edition is checked and
 * rejected editions close the form.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using PSVCore.Web;

namespace PkgMgr
{
    [ComVisible(true)]
    public partial class MainForm : Form
    {
        /// <summary>
        /// Used by SetVisible to re-enter itself on the UI thread through Invoke.
        /// </summary>
        public delegate void SetVisibleD(Control ctl, bool bVisible);

        /// <summary>
        /// Used by SetText in the same way as SetVisibleD.
        /// </summary>
        public delegate void SetTextD(Control ctl, string sText);

        // The directory holding the batch files to be executed.

        private string _batchFileDirectory = AppDomain.CurrentDomain.BaseDirectory;


        // The path to the installation/uninstallation log.

        private string _logPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) +
                                  "\\temp\\prlog.txt";

        // The list of batch files to be executed.
        private List<string> _batchFiles;

        /// <summary>
        /// Empty until PackageManagerFilePath first resolves it, then cached.
        /// </summary>
        private string _packageManagerFilePath = string.Empty;

        /// <summary>
        /// Raw text after "=" in a "v=" argument, or null if no such argument was given.
        /// </summary>
        private string _psvVersion;

        public MainForm(string[] args)
        {
            InitializeComponent();

            // Every argument containing "v=" is checked and the last one wins, e.g. "v=4.2" leaves
            // "4.2"; an argument with no "=" value part stores null.
            foreach (var arg in args)
            {
                if (arg.Contains("v="))
                {
                    var vers = arg.Split('=');
                    _psvVersion = vers.Length < 2 ? null : vers[1];
                }
            }
        }

        /// <summary>
        /// Major part of the version argument as an integer: "4.2" gives 4, while null, empty or
        /// non-numeric text gives 0, because TryParse leaves v at 0 on failure.
        /// </summary>
        private int PsvVersion
        {
            get
            {
                var v = 0;

                if (_psvVersion != null)
                {
                    var sv = _psvVersion.Split('.');

                    if (sv.Length > 0)
                    {
                        int.TryParse(sv[0], out v);
                    }
                }

                return v;
            }
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            // Home Basic, Home Basic N, Home Server and Starter are rejected, and the form closes
            // before any configuration can start.
            if (!IsValidEdition())
            {
                MessageBox.Show("Unsupported Edition. This edition Windows Vista is not supported.",
                                "PrintSuperVision", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                Close();
            }
        }

        private void btnConfigure_Click(object sender, EventArgs e)
        {
            IIS7Progress.Visible = true;
            IIS7Progress.Style = ProgressBarStyle.Marquee;

            btnConfigure.Visible = false;
            btnCancel.Visible = false;

            // The handler must be attached before InstallPackages, because CallNextBatchFile
            // raises InstallationCompleted directly once the queue is empty.
            InstallationCompleted += MainForm_InstallationCompleted;

            var packageType = new List<PackageType>();

            // Major 6 with minor 2 or above selects a Windows 8 package. Below version 4 it uses
            // IIS7_Win8, so "3.5" gives IIS7_Win8 and "4.0" gives IIS8_Win8. Every other OS
            // version gets IIS7.
            if (Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor >= 2)
            {
                if (PsvVersion < 4)
                {
                    packageType.Add(PackageType.IIS7_Win8);
                }
                else
                {
                    packageType.Add(PackageType.IIS8_Win8);
                }
            }
            else
            {
                packageType.Add(PackageType.IIS7);
            }

            InstallPackages(packageType);
        }

        private void MainForm_InstallationCompleted(object sender, EventArgs e)
        {
            // Stops log polling first so a late tick cannot move the bar after it is filled.
            ProgressTimer.Enabled = false;

            IIS7Progress.Value = IIS7Progress.Maximum;

            Ok();
        }

        /// <summary>
        /// May be called from a thread other than the UI thread; it then re-invokes itself
        /// synchronously on the form's thread.
        /// </summary>
        private void SetVisible(Control ctl, bool bVisible)
        {
            if (InvokeRequired)
            {
                Invoke(new SetVisibleD(SetVisible), ctl, bVisible);
            }
            else
            {
                ctl.Visible = bVisible;
            }
        }

        private void SetText(Control ctl, string sText)
        {
            if (InvokeRequired)
            {
                Invoke(new SetTextD(SetText), ctl, sText);
            }
            else
            {
                ctl.Text = sText;
            }
        }

        /// <summary>
        /// Reached from the completion path, so every change goes through the thread-safe setters.
        /// </summary>
        private void Ok()
        {
            SetText(label1, "IIS configuration complete.");
            SetVisible(btnOk, true);
            SetVisible(btnCancel, false);
            SetVisible(btnConfigure, false);
            SetVisible(IIS7Progress, false);
        }

        private void mb(string s)
        {
            // TopMost is dropped while the box is shown and restored afterwards, so the box can
            // come in front of this form.
            TopMost = false;
            MessageBox.Show(s, "PrintSuperVision", MessageBoxButtons.OK);
            TopMost = true;
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// The batch process now running; replaced by each call to CallNextBatchFile and closed in
        /// its Exited handler.
        /// </summary>
        private Process _installProcess;

        /// <summary>
        /// Resolves PkgMgr.exe under the system directory on first access and caches it. It throws
        /// if the system directory or the executable is missing, and keeps nothing cached in either
        /// case.
        /// </summary>
        public string PackageManagerFilePath
        {
            get
            {
                if (string.IsNullOrEmpty(_packageManagerFilePath))
                {
                    // The system directory is the location of the %windir%\system32\ folder.
                    // We need this here in case the user has installed Windows on a different drive
                    // from which we are running (this is very common on servers).

                    if (!Directory.Exists(Environment.SystemDirectory))
                    {
                        throw new DirectoryNotFoundException("Could not locate system directory.");
                    }

                    _packageManagerFilePath = Environment.SystemDirectory + "\\PkgMgr.exe";

                    if (!File.Exists(_packageManagerFilePath))
                    {
                        throw new FileNotFoundException("Could not locate package manager.");
                    }
                }
                return _packageManagerFilePath;
            }
        }

        public void InstallPackages(List<PackageType> Packages)
        {
            try
            {
                // Clean up any previous logs so we get an accurate progress bar.

                if (File.Exists(_logPath))
                {
                    File.Delete(_logPath);
                }

                // The scale grows with the package count, e.g. 2 packages give 20000000. Zero
                // packages or more than four fall back to the single-package value, and the timer
                // tick caps the value at this maximum.
                if (Packages.Count == 4)
                {
                    IIS7Progress.Maximum = 40000000;
                }
                else if (Packages.Count == 3)
                {
                    IIS7Progress.Maximum = 30000000;
                }
                else if (Packages.Count == 2)
                {
                    IIS7Progress.Maximum = 20000000;
                }
                else
                {
                    IIS7Progress.Maximum = 10000000;
                }

                // Rebuilt on every call. Entries are added in a fixed order by package type, not
                // in the order of the Packages list.
                _batchFiles = new List<string>();

                if (Packages.Contains(PackageType.IIS8_Win8))
                {
                    // If we are on Windows 8 then add these files

                    if (IISUtil.IsWindowsAuthSupported)
                    {
                        _batchFiles.Add("iis8_ASP45.bat");
                    }
                    else
                    {
                        _batchFiles.Add("iis8_ASP45_NoWinAuth.bat");
                    }
                }

                if (Packages.Contains(PackageType.IIS7))
                {
                    if (IISUtil.IsWindowsAuthSupported)
                    {
                        _batchFiles.Add("iis7.bat");
                    }
                    else
                    {
                        _batchFiles.Add("iis7_NoWinAuth.bat");
                    }
                }

                if (Packages.Contains(PackageType.IIS7_Win8))
                {
                    // If we are on Windows 8 then add these files
                    if (IISUtil.IsWindowsAuthSupported)
                    {
                        _batchFiles.Add("iisWin8.bat");
                    }
                    else
                    {
                        _batchFiles.Add("IISWin8_NoWinAuth.bat");
                    }
                }

                if (Packages.Contains(PackageType.ASPNET))
                {
                    _batchFiles.Add("iis7_aspnet.bat");

                    // The extra .NET-enabling script is added only on major version 6 when the
                    // product type is not Workstation.
                    if (Environment.OSVersion.Version.Major == 6 &&
                        Environment.OSVersion.ProductType() != OSProductType.Workstation)
                    {
                        _batchFiles.Add("iis7_2k8_enabledotnet.bat");
                    }
                }

                if (Packages.Contains(PackageType.IIS6))
                {
                    _batchFiles.Add("iis7_iis6compat.bat");
                }

                // The timer starts before the first batch file so polling covers the whole run.
                // Any exception while building the list is shown in a message box and no batch
                // file is started.
                IIS7Progress.Value = 0;
                ProgressTimer.Enabled = true;

                CallNextBatchFile();
            }
            catch (Exception e)
            {
                mb("Error. " + e.Message);
            }
        }

        /// <summary>
        /// Takes the head of the queue, starts it hidden with events enabled, then removes it; its
        /// Exited handler calls back here, so the files run strictly one after another. With a null
        /// or empty queue, it marshals to the UI thread, updates the label and raises
        /// InstallationCompleted.
        /// </summary>
        private void CallNextBatchFile()
        {
            if (_batchFiles == null || _batchFiles.Count == 0)
            {
                // Exited can be raised off the UI thread, so the label and the event are handled
                // on the form's thread.
                if (InvokeRequired)
                {
                    Invoke(new MethodInvoker(CallNextBatchFile));
                    return;
                }

                label1.Text =
                    "Configuration Complete. The IIS7 configuration has completed successfully.";
                InstallationCompleted(this, new EventArgs());
                return;
            }

            // Run Setup/Admin Installation

            _installProcess = new Process();
            // The directory and the file name are joined by plain concatenation with no separator
            // added.
            _installProcess.StartInfo.FileName = _batchFileDirectory + _batchFiles[0];
            _installProcess.StartInfo.CreateNoWindow = true;
            _installProcess.StartInfo.UseShellExecute = false;
            _installProcess.EnableRaisingEvents = true;
            _installProcess.Exited += InstallProcess_Exited;
            _installProcess.Start();

            // Removal happens after Start, so if Start throws the file stays at the head of the
            // queue.
            _batchFiles.RemoveAt(0);
        }

        private void InstallProcess_Exited(object sender, EventArgs e)
        {
            // Releases the finished process's resources before the next one replaces the field.
            if (_installProcess != null)
            {
                _installProcess.Close();
            }

            CallNextBatchFile();
        }

        private void ProgressTimer_Tick(object sender, EventArgs e)
        {
            // NOTE: This method gets called by a timer.

            // Draw the progress bar.
            if (File.Exists(_logPath))
            {
                // Uses the log's size in bytes as the progress value. Capping at Maximum keeps the
                // ProgressBar from throwing when the log grows past the scale.
                IIS7Progress.Value = Math.Min((int) new FileInfo(_logPath).Length, IIS7Progress.Maximum);
            }
        }


        #region Validate the current Product Edition

        #region Declarations

        /// <summary>
        /// P/Invoke into Kernel32 that reports the installed product edition for the given OS and
        /// service pack version numbers.
        /// </summary>
        [DllImport("Kernel32.dll", CharSet = CharSet.Unicode)]
        internal static extern bool GetProductInfo(int osMajorVersion, int osMinorVersion, int spMajorVersion

            , int spMinorVersion, out ProductEdition edition);

        /// <summary>
        /// Product type codes returned by GetProductInfo, held in a uint-backed enum so the out
        /// parameter maps to them directly.
        /// </summary>
        internal enum ProductEdition : uint

        {
            PRODUCT_BUSINESS = 0x00000006,

            PRODUCT_BUSINESS_N = 0x00000010,

            PRODUCT_CLUSTER_SERVER = 0x00000012,

            PRODUCT_DATACENTER_SERVER = 0x00000008,

            PRODUCT_DATACENTER_SERVER_CORE = 0x0000000C,

            PRODUCT_ENTERPRISE = 0x00000004,

            PRODUCT_ENTERPRISE_SERVER = 0x0000000A,

            PRODUCT_ENTERPRISE_SERVER_CORE = 0x0000000E,

            PRODUCT_ENTERPRISE_SERVER_IA64 = 0x0000000F,

            PRODUCT_HOME_BASIC = 0x00000002,

            PRODUCT_HOME_BASIC_N = 0x00000005,

            PRODUCT_HOME_PREMIUM = 0x00000003,

            PRODUCT_HOME_SERVER = 0x00000013,

            PRODUCT_SERVER_FOR_SMALLBUSINESS = 0x00000018,

            PRODUCT_SMALLBUSINESS_SERVER = 0x00000009,

            PRODUCT_SMALLBUSINESS_SERVER_PREMIUM = 0x00000019,

            PRODUCT_STANDARD_SERVER = 0x00000007,

            PRODUCT_STANDARD_SERVER_CORE = 0x0000000D,

            PRODUCT_STARTER = 0x0000000B,

            PRODUCT_STORAGE_ENTERPRISE_SERVER = 0x00000017,

            PRODUCT_STORAGE_EXPRESS_SERVER = 0x00000014,

            PRODUCT_STORAGE_STANDARD_SERVER = 0x00000015,

            PRODUCT_STORAGE_WORKGROUP_SERVER = 0x00000016,

            PRODUCT_UNDEFINED = 0x00000000,

            PRODUCT_ULTIMATE = 0x00000001,

            PRODUCT_WEB_SERVER = 0x00000011,
        }

        #endregion

        #region Wrappers

        /// <summary>
        /// Always queries with OS version 6.0 and service pack 0.0, whatever the running version
        /// is.
        /// </summary>
        private ProductEdition GetProductEdition()

        {
            var productEdition = new ProductEdition();

            GetProductInfo(6, 0, 0, 0, out productEdition);

            return productEdition;
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Only the four listed editions fail the check; every other value, including
        /// PRODUCT_UNDEFINED or an unlisted code, passes.
        /// </summary>
        private bool IsValidEdition()

        {
            var result = false;

            var productEdition = GetProductEdition();

            switch (productEdition)
            {
                case ProductEdition.PRODUCT_HOME_BASIC:
                case ProductEdition.PRODUCT_HOME_BASIC_N:
                case ProductEdition.PRODUCT_HOME_SERVER:
                case ProductEdition.PRODUCT_STARTER:
                    result = false;
                    break;
                default:
                    result = true;
                    break;
            }

            return result;
        }

        #endregion

        #endregion

        private void btnOk_Click(object sender, EventArgs e)
        {
            // close
            Close();
        }

        /// <summary>
        /// Raised once by CallNextBatchFile when the queue empties, on the UI thread;
        /// btnConfigure_Click subscribes to it.
        /// </summary>
        public event EventHandler InstallationCompleted;
    }
}
