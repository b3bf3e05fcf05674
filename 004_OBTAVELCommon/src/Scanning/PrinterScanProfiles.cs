/*
 * Keeps one printer's scan profiles from the database, finds them by name and sends them to the
 * printer's scan device. The constructor loads that printer's profiles whose Status is 0 or null,
 * and AddSP appends more for the same printer. Device is loaded once through PrinterDevice.Load,
 * and SetDeviceProfiles passes it the list with a callback. When the device reports a folder for a
 * named profile, the callback stores it on that profile and saves it over a separate database
 * connection.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Runtime.CompilerServices;
using System.Collections;

using PSVCore;
using PSVCore.Web;
using OBTAVEL.Common.Accounting.Xerox;

using OBTAVEL.Common.Scanning.Xerox;
using OBTAVEL.Common.Scanning.TopAccess;

namespace OBTAVEL.Common.Scanning
{
    public enum Action { NoAction, Inssert, Update, Delete }
    public delegate void UpdateScanProfileFolder(string profileName, string folder);    
    public interface IScanDevice
    {        
        void SetProfiles(IEnumerable<ScanProfile> profiles, ObtavelDatabase pdb, UpdateScanProfileFolder updateFolder);
    }

    public interface IProfileCompare    
    {        
        Dictionary<string, string> Compare(ScanProfile spFromDB, ScanProfileInDevice spInDevice);
    }

    public class PrinterScanProfiles
    {
        public OBTAVELPrinter _p;
        public List<ScanProfile> _profiles;
        public PrinterScanProfiles(OBTAVELPrinter p, ObtavelDatabase pdb)
        {
            _p = p;
            // Copying into a List runs the lazy database enumeration to the end here, while pdb is
            // still open.
            _profiles = new List<ScanProfile>(ScanProfile.EnumPrinterScanProfiles(pdb,p.P_ID));
        }

        public List<ScanProfile> profiles { get { return _profiles; } }
        public OBTAVELPrinter p { get { return _p; } }
        public PrinterScanProfiles AddSP(ScanProfile sp)
        {
            if (sp.P_ID != _p.P_ID) throw new ApplicationException("Wrong P_ID in ScanProfile");
            _profiles.Add(sp);
            return this;
        }

        private SortedDictionary<string, ScanProfile> _dSPs;
        /// <summary>
        /// Built once, on first use, so profiles added with AddSP after that are not indexed; for
        /// duplicate names the later profile wins.
        /// </summary>
        private SortedDictionary<string, ScanProfile> dSPs
        {
            get
            {
                if (_dSPs == null)
                {
                    _dSPs = new SortedDictionary<string, ScanProfile>();
                    foreach (var sp in _profiles) _dSPs[sp.Name] = sp;
                }
                return _dSPs;
            }
        }
        /// <summary>
        /// Unknown names give null rather than an exception.
        /// </summary>
        public ScanProfile GetSP(string Name) { return dSPs.ContainsKey(Name) ? dSPs[Name] : null; }

        public IScanDevice Device
        {
            get
            {
                return _Device ??
                    (_Device = (IScanDevice) PrinterDevice.Load(p, typeof (IScanDevice)));
            }
        }
        private IScanDevice _Device;
        public void SetDeviceProfiles(ObtavelDatabase pdb)
        {
            Device.SetProfiles(profiles, pdb, SetDeviceProfiles_UpdateFolder);            
        }
        private void SetDeviceProfiles_UpdateFolder(string profileName, string folder) 
        {
             // Throws KeyNotFoundException if the device reports a name that is not in the index.
             var sp = dSPs[profileName];
             sp.Folder = folder;
             sp.Updated = DateTime.Now;
             // A fresh connection is opened and disposed for each call; the pdb passed to
             // SetDeviceProfiles is not used here.
             using (var pdbN = EditionOption.NewPsvDatabase())
             {
                 sp.UpdateFolder(pdbN);
             }
        }
    }
}
