/*
 * Holds the single process-wide edition object, which edition-specific subclasses supply through
 * Current. Callers then reach edition behaviour, such as database creation and the application
 * path, through it. Every virtual member here throws NotSupportedException unless a subclass
 * overrides it. The file also adds a dictionary lookup that returns null for a missing key instead
 * of throwing.
 */
using System;
using System.Collections.Generic;
using PSVCore.Apps;

namespace PSVCore
{
    public static class DictionaryExtension
    {
		public static string GetN(this Dictionary<string, string> dName2Value, string name) {
			// A key that is present but holds null also yields null, so the two cases cannot be
			// told apart.
			if (!dName2Value.ContainsKey(name)) return null;
			return dName2Value[name];
		}
    }
	public abstract class EditionOption
	{
        private static EditionOption m_Opt;
        public virtual string GroupManagerLabel
        {
            get
            {
                throw new NotSupportedException();
            }
        }
		public virtual PsvDatabase GetPsvDatabase() {
			throw new NotSupportedException();
		}
		/// <summary>
		/// Throws if Current has not been set, as well as when the subclass does not override
		/// GetPsvDatabase.
		/// </summary>
		public static PsvDatabase NewPsvDatabase() {
			return Current.GetPsvDatabase();
		}
        public virtual List<int> GetGroupManagerIDs(int? iPrinterID, string strPrinterSerialNo, int? iUserID)
        {
            throw new NotSupportedException();
        }
        public virtual bool IsEncryptionEnabled()
        {
            throw new NotSupportedException();
        }
        public virtual void ProcessFlatrateReport()
        {
            throw new NotSupportedException();
        }
        public virtual string GetConfigValue(PsvDatabase pdb, MailConfig eMailConfig)
        {
            throw new NotSupportedException();
        }
        public virtual string ApplicationPath
        {
            get
            {
                throw new NotSupportedException();
            }
        }
        public static EditionOption Current
        {
            // Assigning null clears the edition again, which makes IsSet false.
            set { m_Opt = value; }
            get
            {
                // Callers that may run before setup should test IsSet first.
                if (m_Opt == null)
                    throw new Exception("EditionOptions not set");
                return m_Opt;
            }
        }
        public static bool IsSet
        {
            get
            {
                return (m_Opt == null) ? false : true;
            }
        }
	}
}
