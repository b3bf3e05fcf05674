namespace OBTAVEL.Common.Accounting
{
    /// <summary>
    /// Data dictionary keys that the device job-log collection reads by SNMP. The MAC address
    /// and serial number are Key's (389, 1351); the job-log counter keys have no number anywhere
    /// in this code: those are unused ones and must equal the data dictionary's own.
    /// </summary>
    public enum DataDictionary
    {
        DeviceInformationMacAddress = 389,
        DeviceInformationDeviceSerialNumber = 1351,
        PageCntAll = 9280,
        JAData = 9281,
        JADeviceJobCount = 9282,
        PaperDeliveredCounter = 9283,
        PaperTransferCounter = 9284,
        ImageTransferOptionPictbridgePrintCounter = 9285,
        ImageTransferOptionNetworkScanCounter = 9286,
        JobLogCounterIndex = 9287,
        JobLogCounterCopyPrintCopy = 9288,
        JobLogCounterCopyPrintPrintRxThermalPrintCopyDiePunchThermal = 9289,
        PagesPerDay = 9290
    }

    /// <summary> Printer Status of the devices whose job logs are switched: 0, active. </summary>
    public static class PRINTER_SERVE_OPT
    {
        public const int Master = 0;
    }
}
