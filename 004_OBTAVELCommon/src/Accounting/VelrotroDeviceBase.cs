using System.Net;

namespace OBTAVEL.Common.Accounting
{
    /// <summary>
    /// A Velrotro device (the web pages call it OkiDevice): its admin web pages take the admin
    /// password, whose factory default is the last six characters of the MAC address.
    /// </summary>
    public abstract partial class VelrotroDevice : PrinterDevice
    {
        protected VelrotroDevice(int p_id, string model, string address, string macAddress)
            : base(p_id, model, address, macAddress)
        {
        }

        public override string DefaultPassword
        {
            get
            {
                string mac = (MacAddress ?? string.Empty).Replace(":", "").Replace("-", "");
                return mac.Length < 6 ? null : mac.Substring(mac.Length - 6);
            }
        }

        public override bool VerifyPassword(string password)
        {
            try
            {
                // An empty password is tried as the default one; only a 401 means a wrong one.
                OkiWeb.Get(Address, OkiWebPage.GeneralPrn, string.IsNullOrEmpty(password) ? DefaultPassword : password);
                return true;
            }
            catch (WebException ex)
            {
                HttpWebResponse response = ex.Response as HttpWebResponse;
                if (response != null && response.StatusCode == HttpStatusCode.Unauthorized)
                    return false;
                throw;
            }
        }

        /// <summary>
        /// No way to set these devices' admin password is known to this code (B6300 models have
        /// their own in B6300Util), so this fails rather than pretend.
        /// </summary>
        public void ChangePassword(string password)
        {
            throw new System.NotSupportedException("Changing the admin password of " + Description + " is not supported.");
        }

        /// <summary>
        /// These devices report their usage per user in their job logs (PjlJobLog), so there are
        /// no separate counters to read: no message.
        /// </summary>
        public string CollectCounters(object deviceParams)
        {
            return null;
        }
    }
}
