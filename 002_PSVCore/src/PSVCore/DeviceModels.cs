/*
 * Reports whether a device model uses the newer usage-report format by testing the model name,
 * through ContainsInv, for any of six fixed model codes.
 */
using System;
namespace PSVCore
{
    public class DeviceModels
    {
        public static bool HasNewUsageReportFormat(string strModelName)
        {
            return strModelName.ContainsInv("MC860") ||
                        strModelName.ContainsInv("MC861") ||
                        strModelName.ContainsInv("MC851") ||
                        strModelName.ContainsInv("MC561") ||
                        strModelName.ContainsInv("MC361") ||
                        strModelName.ContainsInv("MC351");
        }

    }
}
