/*
 * Makes a Xerox device usable as a scan device and passes all four constructor arguments straight
 * to XeroxDevice.
 */
using System.Collections.Generic;
using PSVCore;
using OBTAVEL.Common.Accounting.Xerox;

namespace OBTAVEL.Common.Scanning.Xerox
{
	public class XeroxScanDevice : XeroxDevice, IScanDevice
	{
		public XeroxScanDevice(int p_id, string model, string address, string macAddress) : base(p_id, model, address, macAddress) {}
		public void SetProfiles(IEnumerable<ScanProfile> profiles, ObtavelDatabase pdb, UpdateScanProfileFolder updateFolder) {}
	}
}
