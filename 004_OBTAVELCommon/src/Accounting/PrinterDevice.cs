using System;
using System.Collections.Generic;
using PSVCore;
using OBTAVEL.Common.Accounting;
using OBTAVEL.Common.Accounting.TopAccess;
using OBTAVEL.Common.Accounting.Xerox;
using OBTAVEL.Common.Scanning;
using OBTAVEL.Common.Scanning.TopAccess;
using OBTAVEL.Common.Scanning.Xerox;

namespace OBTAVEL.Common
{
    /// <summary>
    /// A managed print device as the accounting and scanning code sees it: the printer's row
    /// (P_ID, model, address, MAC address), its stored admin password and how the software manages
    /// it (setting 4270). Load picks the class from the model: Models.TopAccessModels and TOSHIBA
    /// models are TopAccess devices, Models.XeroxModels and Xerox models Xerox devices, all others
    /// Velrotro (PJL) devices.
    /// </summary>
    public abstract class PrinterDevice
    {
        private int _P_ID;
        private string _Model;
        private string _Address;
        private string _MacAddress;

        protected PrinterDevice(int p_id, string model, string address, string macAddress)
        {
            _P_ID = p_id;
            _Model = model;
            _Address = address;
            _MacAddress = macAddress;
        }

        public int P_ID { get { return _P_ID; } }
        public string Model { get { return _Model; } }
        public string Address { get { return _Address; } }
        public string MacAddress { get { return _MacAddress; } }
        public string Description { get { return _Model + " (" + _Address + ")"; } }

        /// <summary> Set by the caller that works on the device, e.g. an AccountingSyncContext. </summary>
        public object Context { get; set; }

        public abstract string DefaultPassword { get; }
        public abstract bool VerifyPassword(string password);

        /// <summary> The admin password stored for the printer (PSVPrinter.GetPassword). </summary>
        public string Password
        {
            get { return PSVDataCache.Get().GetPrinter(_P_ID).GetPassword(); }
        }

        /// <summary> Stores a password that the device now uses, as valid. </summary>
        protected void SavePassword(string password)
        {
            using (ObtavelDatabase pdb = EditionOption.Current.GetPsvDatabase())
            {
                PSVDataCache.Get().GetPrinter(_P_ID).SavePasswordStatus(pdb, PSVPrinter.PasswordStatuses.Valid, password);
            }
        }

        /// <summary>
        /// Setting 4270 (Managed_Device): "true" manages the device's users, "logging" and
        /// "loggingMFP" only collect its logs, anything else leaves it unmanaged.
        /// </summary>
        public ManagingType ManagingType
        {
            get
            {
                using (ObtavelDatabase pdb = EditionOption.Current.GetPsvDatabase())
                {
                    string value = VarValLog.GetVarValue(pdb, _P_ID, 4270);
                    if (value == "true")
                        return ManagingType.Exclusive;
                    if (value == "logging" || value == "loggingMFP")
                        return ManagingType.Logging;
                    return ManagingType.None;
                }
            }
        }

        /// <summary> Setting 4267 (Is_Color_Disabled) of the printer is "true". </summary>
        public static bool IsColorDisabled(ObtavelDatabase pdb, int p_id)
        {
            return VarValLog.GetVarValue(pdb, p_id, 4267) == "true";
        }

        public static PrinterDevice Load(int p_id)
        {
            return Load(PSVDataCache.Get().GetPrinter(p_id), null);
        }

        public static PrinterDevice Load(PSVPrinter p)
        {
            return Load(p, null);
        }

        /// <summary> Models whose devices take a new admin password: the TopAccess and Xerox ones. </summary>
        public static IEnumerable<string> PasswordChangeableModels
        {
            get
            {
                foreach (string model in Models.TopAccessModels) yield return model;
                foreach (string model in Models.XeroxModels) yield return model;
            }
        }

        /// <summary>
        /// The device for the printer; with requiredInterface typeof(IScanDevice) the scanning
        /// class of the same kind.
        /// </summary>
        public static PrinterDevice Load(PSVPrinter p, Type requiredInterface)
        {
            bool scan = requiredInterface == typeof(IScanDevice);
            string model = p.Model ?? string.Empty;
            if (Models.Is1145MFP(model) || model.ContainsInv("TOSHIBA"))
                return scan ? new TopAccessScanDevice(p.P_ID, p.Model, p.Address, p.MACaddress) : new TopAccessDevice(p.P_ID, p.Model, p.Address, p.MACaddress);
            if (model.ContainsInv(Models.XeroxModels) || model.ContainsInv("Xerox"))
                return scan ? new XeroxScanDevice(p.P_ID, p.Model, p.Address, p.MACaddress) : new XeroxDevice(p.P_ID, p.Model, p.Address, p.MACaddress);
            string manufacturer = p.GetVarValValue(Key.Manufacturer);
            if (scan)
                return new OkiScanDevice(p.P_ID, p.Model, p.Address, p.MACaddress, manufacturer, p.GetPassword());
            return new VelrotroPjlDevice(p.P_ID, p.Model, p.Address, p.MACaddress, manufacturer);
        }

        /// <summary> Every active print device; with managedOnly only those the software manages. </summary>
        public static IEnumerable<PrinterDevice> Load(bool managedOnly)
        {
            foreach (PSVPrinter p in PSVDataCache.Get().ActivePrintDevices)
            {
                PrinterDevice pd = Load(p, null);
                if (managedOnly && pd.ManagingType == ManagingType.None)
                    continue;
                yield return pd;
            }
        }
    }
}
