/*
 * Builds PJL command text that sets or reads a printer's power-save default and its timeout, sends
 * it through TCP9100.PJLWriteRead to the given address and returns the printer's reply. The PJL
 * variable names are chosen per call from whether PrintFileParser.IsXipModel accepts the device
 * model. EnablePowerSave and DisablePowerSave are fixed-argument wrappers over SetPowerSave, and
 * GetPowerSave only sends the inquiry part.
 */
using System;

namespace PSVCore.Printing
{
    public class PowerSave
    {
        public static string SetPowerSave(String address, Boolean enabled, String timeoutMinutes, String deviceModel)
        {
            bool bIsXip = Printing.PrintFileParser.IsXipModel(deviceModel);
            // Xip models use POWERSAVER0 for on/off and POWERSAVER for the time; other models use
            // POWERSAVE and POWERSAVETIME.
            var pj_settingname = bIsXip ? "POWERSAVER0" : "POWERSAVE";
            var pj_timename = bIsXip ? "POWERSAVER" : "POWERSAVETIME";
            // String.Concat treats the null element as empty, so a null or empty timeout sends no
            // time line; the closing DINQUIRE lines make the reply report the values after the
            // DEFAULT writes.
            var cmd = String.Concat(
                "@PJL INFO ID\r\n",
                "@PJL DEFAULT ",
                pj_settingname,
                "=",
                enabled ? "ON" : "OFF",
                "\r\n",
                String.IsNullOrEmpty(timeoutMinutes) ? null :
                    "@PJL DEFAULT " + pj_timename + "=" + timeoutMinutes + "\r\n",
                "@PJL DINQUIRE ",
                pj_settingname,
                "\r\n@PJL DINQUIRE ",
                pj_timename
            );
            var resp = PSVCore.Network.TCP9100.PJLWriteRead(address, cmd);
            TraceUtil.LogMessage("PowerSave @ " + address + "\r\n" + resp);
            return resp;
        }

        public static String EnablePowerSave(String address, String deviceModel)
        {
            // Turns power save on with the timeout string "5".
            return SetPowerSave(address, true, "5", deviceModel);
        }

        public static String DisablePowerSave(String address, String deviceModel)
        {
            // A null timeout means only the on/off DEFAULT line is written.
            return SetPowerSave(address, false, null, deviceModel);
        }

        /// <summary>
        /// Queries the variable names that match the model.
        /// </summary>
        public static String GetPowerSave(String address, String deviceModel)
        {
            bool bIsXip = Printing.PrintFileParser.IsXipModel(deviceModel);
            var pj_settingname = bIsXip ? "POWERSAVER0" : "POWERSAVE";
            var pj_timename = bIsXip ? "POWERSAVER" : "POWERSAVETIME";
            // Uses the same model-dependent names as SetPowerSave but writes nothing, only
            // inquires.
            var cmd = "@PJL INFO ID\r\n@PJL DINQUIRE " + pj_settingname + "\r\n@PJL DINQUIRE " + pj_timename;
            return PSVCore.Network.TCP9100.PJLWriteRead(address, cmd);
        }
    }
}
