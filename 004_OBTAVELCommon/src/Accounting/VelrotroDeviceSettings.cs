using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using System.Web;
using PSVCore;

namespace OBTAVEL.Common
{
    /// <summary> Which SNMP versions a device answers (setting 4320, SNMP_Mode). </summary>
    public enum SnmpMode
    {
        None,
        ReadOnly,
        SNMPv1,
        SNMPv3,
        SNMPv1v3,
        Disable,
        SNMPv1andSNMPv3 = SNMPv1v3,
        DISABLE = Disable
    }

    public enum SnmpAuthAlgorithm { MD5, SHA }

    public enum SnmpPrivacyAlgorithm { DES, AES }

    /// <summary> A device's SNMP settings as its SNMP web page shows them (settings 4319-4338). </summary>
    public class SnmpSettings
    {
        public SnmpMode Mode;
        public string ReadCommunity;
        public string WriteCommunity;
        public string UserName;
        public string ContextName;
        public string AuthPassphrase;
        public SnmpAuthAlgorithm AuthAlgorithm;
        public string PrivacyPassphrase;
        public SnmpPrivacyAlgorithm PrivacyAlgorithm;
    }
}

namespace OBTAVEL.Common.Accounting
{
    public abstract partial class VelrotroDevice
    {
        /// <summary> The models of the XIP (B6500 kind) web interface. </summary>
        public static readonly string[] XIP_Models = Models.XIPJobAcountingModels;

        /// <summary> Form fields of the SNMP pages, in the order of SnmpSettings. </summary>
        private static readonly string[] SnmpFieldNames =
            { "SNMPMODE", "READCOMMUNITY", "WRITECOMMUNITY", "USERNAME", "CONTEXTNAME", "AUTHPASS", "AUTHALGO", "PRIVPASS", "PRIVALGO" };

        public SnmpSettings GetSnmpSettings()
        {
            bool bSupportsSnmpV3;
            return GetSnmpSettings(out bSupportsSnmpV3);
        }

        /// <summary>
        /// Reads the SNMP page of the device's web pages: the v1/v3 page of newer firmware, else the
        /// older v1 page (then bSupportsSnmpV3 is false). A refused admin password throws
        /// AccessViolationException.
        /// </summary>
        public SnmpSettings GetSnmpSettings(out bool bSupportsSnmpV3)
        {
            bSupportsSnmpV3 = true;
            string page;
            try
            {
                page = GetSnmpPage(OkiWebPage.SnmpV1V3);
            }
            catch (WebException ex)
            {
                HttpWebResponse response = ex.Response as HttpWebResponse;
                if (response == null || response.StatusCode != HttpStatusCode.NotFound)
                    throw;
                bSupportsSnmpV3 = false;
                page = GetSnmpPage(OkiWebPage.Snmp);
            }

            Dictionary<string, string> values = new Dictionary<string, string>();
            foreach (string name in SnmpFieldNames)
            {
                Match m = Regex.Match(page, "<input[^>]*\\sname=\"" + name + "\"[^>]*\\svalue=\"(?<value>[^\"]*)\"", RegexOptions.IgnoreCase);
                if (!m.Success)
                    m = Regex.Match(page, "<select[^>]*\\sname=\"" + name + "\"(?:(?!</select>).)*?<option[^>]*\\svalue=\"(?<value>[^\"]*)\"[^>]*\\sselected", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                if (m.Success)
                    values[name] = HttpUtility.HtmlDecode(m.Groups["value"].Value);
            }

            SnmpSettings s = new SnmpSettings();
            string v;
            s.Mode = values.TryGetValue("SNMPMODE", out v) ? (SnmpMode)Enum.Parse(typeof(SnmpMode), v, true) : SnmpMode.SNMPv1;
            values.TryGetValue("READCOMMUNITY", out s.ReadCommunity);
            values.TryGetValue("WRITECOMMUNITY", out s.WriteCommunity);
            values.TryGetValue("USERNAME", out s.UserName);
            values.TryGetValue("CONTEXTNAME", out s.ContextName);
            values.TryGetValue("AUTHPASS", out s.AuthPassphrase);
            if (values.TryGetValue("AUTHALGO", out v))
                s.AuthAlgorithm = (SnmpAuthAlgorithm)Enum.Parse(typeof(SnmpAuthAlgorithm), v, true);
            values.TryGetValue("PRIVPASS", out s.PrivacyPassphrase);
            if (values.TryGetValue("PRIVALGO", out v))
                s.PrivacyAlgorithm = (SnmpPrivacyAlgorithm)Enum.Parse(typeof(SnmpPrivacyAlgorithm), v, true);
            return s;
        }

        /// <summary> Posts the settings to the device's settings CGI (fields left null are not sent). </summary>
        public void SetSnmpSettings(SnmpSettings s)
        {
            string[] aValues = { s.Mode.ToString(), s.ReadCommunity, s.WriteCommunity, s.UserName, s.ContextName,
                s.AuthPassphrase, s.AuthAlgorithm.ToString(), s.PrivacyPassphrase, s.PrivacyAlgorithm.ToString() };
            System.Text.StringBuilder postData = new System.Text.StringBuilder();
            for (int i = 0; i < SnmpFieldNames.Length; i++)
            {
                if (aValues[i] == null)
                    continue;
                if (postData.Length > 0) postData.Append("&");
                postData.Append(SnmpFieldNames[i] + "=" + HttpUtility.UrlEncode(aValues[i]));
            }
            try
            {
                OkiWeb.Post(Address, OkiWebPage.PrinterDefault, postData.ToString(), AdminPassword);
            }
            catch (WebException ex)
            {
                throw PasswordRefused(ex);
            }
        }

        private string AdminPassword
        {
            get { return string.IsNullOrEmpty(Password) ? DefaultPassword : Password; }
        }

        private string GetSnmpPage(string page)
        {
            try
            {
                return OkiWeb.Get(Address, page, AdminPassword);
            }
            catch (WebException ex)
            {
                throw PasswordRefused(ex);
            }
        }

        private static Exception PasswordRefused(WebException ex)
        {
            HttpWebResponse response = ex.Response as HttpWebResponse;
            if (response != null && response.StatusCode == HttpStatusCode.Unauthorized)
                return new AccessViolationException("The device refused the web password.", ex);
            return ex;
        }

        /// <summary>
        /// Sets the device's admin password (through its IPasswordChangeableDevice) and saves it as
        /// the printer's valid password; returns the error, or null.
        /// </summary>
        public static Exception ApplyNewPasswordAndSave(PSVPrinter p, string newPassword, ObtavelDatabase pdb)
        {
            try
            {
                IPasswordChangeableDevice device = PrinterDevice.Load(p) as IPasswordChangeableDevice;
                if (device == null)
                    throw new NotSupportedException("Device not supported.");
                device.ChangePassword(newPassword);
                p.SavePasswordStatus(pdb, PSVPrinter.PasswordStatuses.Valid, newPassword);
                return null;
            }
            catch (Exception ex)
            {
                return ex;
            }
        }

        /// <summary>
        /// Tries the password on the device and saves the outcome as the printer's password status;
        /// returns the error, or null when the password works.
        /// </summary>
        public static Exception VerifyPasswordLog(PSVPrinter p, string password, ObtavelDatabase pdb)
        {
            try
            {
                if (!PrinterDevice.Load(p).VerifyPassword(password))
                {
                    p.SavePasswordStatus(pdb, PSVPrinter.PasswordStatuses.Invalid, null);
                    return new UnauthorizedAccessException("The device refused the password.");
                }
                p.SavePasswordStatus(pdb, PSVPrinter.PasswordStatuses.Verified, password);
                return null;
            }
            catch (Exception ex)
            {
                return ex;
            }
        }
    }
}
