/*
 * Answers questions about print devices held in an address-keyed dictionary supplied by the
 * caller. The dictionary is kept by reference, so later changes the caller makes to it are seen
 * here. GetPrintDeviceList applies the per-address checks as optional filters.
 */
using System.Collections.Generic;
using PSVCore.PSVAgent;

namespace PSVCore.Printing
{
    public class SPPrintDeviceInfo
    {
        private Dictionary<string, SpConfigXml.PrintDevice> _dAddress2PD;

        public SPPrintDeviceInfo(Dictionary<string, SpConfigXml.PrintDevice> dAddress2PD)
        {
            _dAddress2PD = dAddress2PD;
        }
       
        /// <summary>
        /// Addresses absent from the dictionary give false.
        /// </summary>
        public bool DeviceIsResponding(string address)
        {
            bool bRes = false;
            if (_dAddress2PD.ContainsKey(address))
            {
                bRes = !string.IsNullOrEmpty(_dAddress2PD[address].model) || !string.IsNullOrEmpty(_dAddress2PD[address].model);
            }
            return bRes;
        }

        /// <summary>
        /// A device matches when its entry has a non-empty model; absent addresses give false.
        /// </summary>
        public bool IsVelrotroDevice(string address)
        {
            bool bRes = false;
            if (_dAddress2PD.ContainsKey(address))
            {
                bRes = !string.IsNullOrEmpty(_dAddress2PD[address].model);
            }
            return bRes;
        }

        /// <summary>
        /// A device is kept only if it passes every enabled filter. With both flags false, every
        /// value is returned, in dictionary enumeration order.
        /// </summary>
        public List<SpConfigXml.PrintDevice> GetPrintDeviceList(bool bMustBeVelrotro, bool bMustBeResponding)
        {
            var lstPrintDevice = new List<SpConfigXml.PrintDevice>();
            foreach (var kv in _dAddress2PD)
            {
                bool bIsValidDevice = true;
                if (bMustBeVelrotro && !IsVelrotroDevice(kv.Key))
                {
                    bIsValidDevice = false;
                }
                if (bMustBeResponding && !DeviceIsResponding(kv.Key))
                {
                    bIsValidDevice = false;
                }

                if (bIsValidDevice)
                {
                    lstPrintDevice.Add(kv.Value);
                }
            }
            return lstPrintDevice;
        }
    }
}
