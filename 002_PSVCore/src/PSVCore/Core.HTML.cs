/*
 * Keeps WinForms ComboBox and ListBox items as KeyValuePair<string, string> objects whose Key is
 * the lookup identifier, and offers static helpers that find, add, insert, remove and select items
 * by that key, plus a fluent ComboBox wrapper built on them. Each helper first calls the matching
 * FindItem, which scans linearly and returns -1 when no key matches. Adds throw on a duplicate
 * key, and removes or selections throw on a missing one. NetUtil separately sends one mail through
 * SmtpClient, checks an address against a default regex, and reports the first address the local
 * host name resolves to.
 */
using System;
using System.Windows.Forms;
using System.Text;
using System.DirectoryServices;
using System.Net.Mail;
using System.Text.RegularExpressions;
using System.Net;
using System.Collections.Generic;
using System.Drawing.Text;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace PSVCore
{
    /// <summary>
    /// Fluent wrapper around one ComboBox: each builder member returns this so calls can be
    /// chained, and all item work goes through the static helpers below, so their duplicate and
    /// missing-key exceptions apply here too.
    /// </summary>
    [Obsolete("Use the extension methods of the List / ComboBox controls instead.")]
    public class ListHelper
    {
        ComboBox _cb;
        public ListHelper(ComboBox cb)
        {
            _cb = cb;
            // ValueMember names the pair's Value property, while the helpers below look items up
            // by Key.
            cb.ValueMember = "Value";
        }
        public static ListHelper Control(ComboBox cb)
        {
            return new ListHelper(cb);
        }
        /// <summary>
        /// A property with a side effect: reading Clear empties the items and returns this, so it
        /// can start a chain such as Control(cb).Clear.Add("A").
        /// </summary>
        public ListHelper Clear
        {
            get { _cb.Items.Clear(); return this; }
        }
        /// <summary>
        /// The name becomes the pair's Key, used for lookup and selection, and value becomes its
        /// Value; the one-argument overload uses the name for both.
        /// </summary>
        public ListHelper Add(string name, string value)
        {
            AddItem(_cb, name, value);
            return this;
        }
        public ListHelper Add(string name)
        {
            AddItem(_cb, name, name);
            return this;
        }
        /// <summary>
        /// Adds an item and then selects it by the same name; if that name is already present,
        /// AddItem throws before the selection changes.
        /// </summary>
        public ListHelper AddSelected(string name, string value)
        {
            ListHelper.AddItem(_cb, name, value);
            ListHelper.SetSelectedItem(_cb, name);
            return this;
        }
        public ListHelper AddSelected(string name)
        {
            ListHelper.AddItem(_cb, name, name);
            ListHelper.SetSelectedItem(_cb, name);
            return this;
        }
        public ListHelper SetSelected(string value)
        {
            ListHelper.SetSelectedItem(_cb, value);
            return this;
        }
        /// <summary>
        /// Asking for a key that is absent throws ArgumentOutOfRangeException; the current
        /// selection is not cleared.
        /// </summary>
        public static void SetSelectedItem(ComboBox list, string value)
        {
            int index = ListHelper.FindItem(list, value);
            if (index >= 0) list.SelectedIndex = index;
            else throw new ArgumentOutOfRangeException("value", "There are no items in the list with the specified value.");
        }
        /// <summary>
        /// Returns the Key of the selected pair, or null when nothing is selected; the cast
        /// requires every item to be a KeyValuePair&lt;string, string&gt;.
        /// </summary>
        public static string GetSelectedItem(ComboBox list)
        {
            if (list.SelectedItem == null) return null;
            return ((KeyValuePair<string, string>)list.SelectedItem).Key;
        }
        /// <summary>
        /// The parameter named value is stored as the Key and text as the Value; a key already
        /// present throws ArgumentException and leaves the list unchanged.
        /// </summary>
        public static void AddItem(ComboBox list, string value, string text)
        {
            int index = ListHelper.FindItem(list, value);
            if (index == -1) list.Items.Add(new KeyValuePair<string, string>(value, text));
            else throw new ArgumentException("value", "There is already another item in the list with the specified value.");
        }
        public static void RemoveItem(ComboBox list, string value)
        {
            int index = ListHelper.FindItem(list, value);
            if (index >= 0) list.Items.RemoveAt(index);
            else throw new ArgumentOutOfRangeException("value", "There are no items in the list with the specified value.");
        }
        /// <summary>
        /// Compares with string ==, so matching is ordinal and case-sensitive, and the index of the
        /// first match is returned.
        /// </summary>
        public static int FindItem(ComboBox list, string value)
        {
            for (int i = 0; i < list.Items.Count; i++)
                if (((KeyValuePair<string, string>)list.Items[i]).Key == value) return i;
            return -1; // -1 = not found
        }
        /// <summary>
        /// Selects each item whose Key is in values and deselects the rest, in item order; with
        /// SelectionMode.None nothing changes.
        /// </summary>
        public static void SetSelectedItems(ListBox list, List<string> values)
        {
            for (int i = 0; i < list.Items.Count; i++)
            {
                bool select = values.Contains(((KeyValuePair<string, string>)list.Items[i]).Key);
                switch (list.SelectionMode)
                {
                    case SelectionMode.None: break;
                    // In single-selection mode only the first matching item is selected, and then
                    // the method returns; if no item matches, the previous selection stays.
                    case SelectionMode.One:
                        if (select)
                        {
                            list.SetSelected(i, true);
                            return;
                        }
                        break;
                    default: list.SetSelected(i, select); break;
                }
            }
        }
        /// <summary>
        /// Collects the keys of selected items in list order; when nothing is selected, the result
        /// is an empty list rather than null.
        /// </summary>
        public static List<string> GetSelectedItems(ListBox list)
        {
            List<string> values = new List<string>();
            for (int i = 0; i < list.Items.Count; i++)
                if (list.GetSelected(i)) values.Add(((KeyValuePair<string, string>)list.Items[i]).Key);
            return values;
        }
        public static void AddItem(ListBox list, string value, string text)
        {
            int index = ListHelper.FindItem(list, value);
            if (index == -1) list.Items.Add(new KeyValuePair<string, string>(value, text));
            else throw new ArgumentException("value", "There is already another item in the list with the specified value.");
        }
        /// <summary>
        /// Runs the same duplicate-key check and then passes index straight to Items.Insert, which
        /// rejects positions outside 0..Count.
        /// </summary>
        public static void InsertItem(ListBox list, int index, string value, string text)
        {
            int i = ListHelper.FindItem(list, value);
            if (i == -1) list.Items.Insert(index, new KeyValuePair<string, string>(value, text));
            else throw new ArgumentException("value", "There is already another item in the list with the specified value.");
        }
        public static void RemoveItem(ListBox list, string value)
        {
            int index = ListHelper.FindItem(list, value);
            if (index >= 0) list.Items.RemoveAt(index);
            else throw new ArgumentOutOfRangeException("value", "There are no items in the list with the specified value.");
        }
        public static int FindItem(ListBox list, string value)
        {
            for (int i = 0; i < list.Items.Count; i++)
                if (((KeyValuePair<string, string>)list.Items[i]).Key == value) return i;
            return -1; // -1 = not found
        }
    }
    public class NetUtil
    {
        /// <summary>
        /// Accepts a server certificate only when the SSL policy check reported no errors of any
        /// kind.
        /// </summary>
        public static bool RemoteCertificateValidationCB(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }
        /// <summary>
        /// Sends one message synchronously; it returns true on success, and any exception from
        /// SmtpClient.Send propagates to the caller.
        /// </summary>
        public static bool SmtpSend(
            string sSmtpServer,
            int iSmtpPort,
            string sUserName,
            string sPassword,
            bool bUseSSL,
            string sFromEmail,
            string sToEmail,
            string sSubject,
            string sBody,
            bool bIsHtml
            )
        {
            using (MailMessage mail = new MailMessage(sFromEmail, sToEmail))
            {
                SmtpClient client = new SmtpClient(sSmtpServer, iSmtpPort);
                // This sets the process-wide ServicePointManager callback, so the same certificate
                // rule also applies to other SSL connections made later in the application domain.
                ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback(RemoteCertificateValidationCB);
                // If either the user name or the password is null or empty, the credentials of the
                // current security context are used instead of the given pair.
                if (string.IsNullOrEmpty(sUserName) || string.IsNullOrEmpty(sPassword))
                    client.Credentials = System.Net.CredentialCache.DefaultNetworkCredentials;
                else
                    client.Credentials = new NetworkCredential(sUserName, sPassword);
                mail.Subject = sSubject;
                mail.Body = sBody;
                mail.IsBodyHtml = bIsHtml;
                mail.BodyEncoding = System.Text.Encoding.UTF8;
                client.EnableSsl = bUseSSL;
                client.Send(mail);
                return true;
            }
        }
        public static string sEmailRegexDefault = @"^([0-9a-zA-Z]([-.\w]*[0-9a-zA-Z])?@([0-9a-zA-Z][-\w]*[0-9a-zA-Z]\.)+[a-zA-Z]{2,9})$";
        public static bool ValidateEmail(string sEmail)
        {
            if (string.IsNullOrEmpty(sEmail)) return false;
            string sEmailRegex = string.Empty;
            // sEmailRegex is empty at this point, so the pattern always comes from
            // sEmailRegexDefault, and changing that public static field changes every later
            // validation.
            if ((sEmailRegex == null || sEmailRegex.Trim() == "")) sEmailRegex = sEmailRegexDefault;
            Regex reEmailRegex = new Regex(sEmailRegex);
            return reEmailRegex.IsMatch(sEmail);
        }

        public static string sDnsRegex = @"(^([0-9a-zA-Z][-\w]*[0-9a-zA-Z])+([\.][a-zA-Z]{2,9})*$)|((^[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}$))";
        /// <summary>
        /// Resolves the local host name and returns the first address of the resulting list as
        /// text, or null when the list is empty.
        /// </summary>
        public static string GetComputerAddress()
        {
            string sHostName = System.Net.Dns.GetHostName(); //'Get the current hostname
            System.Net.IPHostEntry hostEntry = System.Net.Dns.GetHostByName(sHostName);
            System.Net.IPAddress[] IPs = hostEntry.AddressList;

            if (IPs != null && IPs.Length > 0)
                return IPs[0].ToString();
            else
                return null;
        }
    }
}
