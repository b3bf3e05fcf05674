/*
 * Keeps a cookie header string such as "a=1; b=2;" and reads or replaces single values by
 * splitting it on ';' and then on '='.
 */
using System;

namespace PSVCore.Web
{
    public class CookieList
    {
        #region Constructors

        public CookieList() { }

        public CookieList(string cookieList)
        {
            this.Cookies = cookieList;
        }

        #endregion

        #region Properties and Methods

        protected string Cookies { get; set; }

        public override string ToString()
        {
            return this.Cookies;
        }

        public void SetCookieValue(string cookieName, string cookieValue)
        {
            cookieName = cookieName.Trim();
            cookieValue = cookieValue.Trim();

            if (!String.IsNullOrEmpty(this.Cookies))
            {
                // Tracing an update of b to 3 on "a=1; b=2;": the split gives "a=1" and " b=2".
                // The trimmed name of the second part matches, so it becomes "b=3" and the join
                // yields "a=1; b=3;".
                string[] parts = this.Cookies.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                bool found = false;

                for (int i = 0; i < parts.Length; i++)
                {
                    if (parts[i].Split(new char[] { '=' })[0].Trim() == cookieName)
                    {
                        parts[i] = cookieName + "=" + cookieValue;
                        found = true;
                        break;
                    }
                }
    
                if (found)
                    this.Cookies = string.Join("; ", parts) + ";";
                else
                    this.Cookies = this.Cookies + " " + cookieName + "=" + cookieValue + ";";
            }
            else
            {
                this.Cookies = cookieName + "=" + cookieValue + ";";
            }
        }

        public string GetCookieValue(string cookieName)
        {
            if (string.IsNullOrEmpty(this.Cookies)) return null;

            foreach (string cookie in this.Cookies.Split(new char[] { ';' }))
            {
                string[] cp = cookie.Split(new char[] { '=' });
                // Names are compared exactly after trimming, and the first matching segment wins.
                if (cp[0].Trim() == cookieName)
                    return cp[1].Trim();
            }
            return null;
        }

        #endregion
    }
}
