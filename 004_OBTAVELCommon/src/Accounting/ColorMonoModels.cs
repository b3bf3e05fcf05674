/*
 * Classifies a printer as color, mono or other by matching its driver name against comma-separated
 * lists read from configuration, and maps that class to a display font color; the port list
 * matters only when no IP address is given.
 */
using System;

using PSVCore;

namespace OBTAVEL.Common.Accounting
{
    public class ColorMonoModels
    {

        public enum ColorType { Color, Mono, OtherDrivers, OtherPorts, Invalid = OtherPorts }

       
        /// <summary>
        /// Each list is read once per instance, and empty items left by stray commas are skipped in
        /// every match loop.
        /// </summary>
        String[] aColor = ObtavelConfig.Read(4179).Split(',');
        String[] aMono = ObtavelConfig.Read(4180).Split(',');
        String[] aPort = ObtavelConfig.Read(4181).Split(',');

        public ColorType GetType(string sDriver)
        {
            if (string.IsNullOrEmpty(sDriver))
                return ColorType.OtherDrivers;

            // Color names are tried before mono names, so a driver containing items from both
            // lists is classed as Color.
            foreach (string s in aColor)
                if (s != "" && sDriver.IndexOf(s, StringComparison.InvariantCultureIgnoreCase) >= 0)
                    return ColorType.Color;

            foreach (string s in aMono)
                if (s != "" && sDriver.IndexOf(s, StringComparison.InvariantCultureIgnoreCase) >= 0)
                    return ColorType.Mono;

            return ColorType.OtherDrivers;
        }

        public ColorType GetType(string sIPAddress, String sPort, string sDriver)
        {
            if (string.IsNullOrEmpty(sIPAddress) && !IsPortValid(sPort))
                return ColorType.OtherPorts;

            return GetType(sDriver);

        }

        public bool IsPortValid(string sPort)
        {
            if (!string.IsNullOrEmpty(sPort))
                foreach (string s in aPort)
                    if (s != "" && sPort.IndexOf(s, StringComparison.InvariantCultureIgnoreCase) == 0)
                        return true;

            return false;
        }

        public string FontColor(ColorType ct)
        {
            switch (ct)
            {
                case ColorType.Mono:
                    return "black";
                case ColorType.Color:
                    return "red";
                default:
                    return "gray";
            }
        }
    }
}
