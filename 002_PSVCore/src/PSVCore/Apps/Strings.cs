/*
 * Looks up per-app display strings stored as p elements in XML files under the application's
 * ModelX\Apps folder. Each app and language pair is read once into a case-insensitive id-to-text
 * dictionary and kept in a static cache until ClearCache empties it. String falls back from the
 * requested language to language 11 and finally to the id itself.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace PSVCore.Apps
{
	public class Strings
	{
		private static string RootFolder
		{
			// Reads EditionOption.Current, so it throws until an edition has been assigned.
			get { return EditionOption.Current.ApplicationPath + @"\ModelX\Apps\"; }
		}
		public static string String(string app, string id, int lang)	// app: "init", etc.
		{
			// For example, String("init", "title", 7) tries strings_7.xml, then strings_11.xml,
			// and returns "title" itself if neither file defines it.
			return GetString(app, lang, id) ?? GetString(app, 11, id) ?? id;
		}

		static XmlDocument LoadXml(string filename)
		{
			// A missing file gives null, which callers turn into "no strings".
			if (!File.Exists(filename)) return null;

			XmlDocument doc = new XmlDocument();
			// With no resolver, the load does not fetch any external DTD or entity that the file
			// references.
			doc.XmlResolver = null;
			doc.Load(filename);
			return doc;
		}

		static string GetFromXml(string filename, string id)
		{
			XmlDocument doc = LoadXml(filename); if (doc == null) return null;
			// Reads the file again on every call, bypassing the cache, and returns the text of the
			// first matching p.
			XmlNode n = doc.SelectSingleNode("//p[@id='" + id + "']");  if (n == null) return null;
			return n.InnerText;
		}

		// The Strings

		private static string XmlFileName(string app, int lang)
		{
			return RootFolder + app + @"\strings_" + lang + ".xml";   // strings_11 == English
		}

		static SortedDictionary<string, string> LoadStringsFromXml(string app, int lang)
		{
			// Ids match without regard to case, so "Title" and "title" are the same key.
			SortedDictionary<string, string> id2String = new SortedDictionary<string, string>(System.StringComparer.InvariantCultureIgnoreCase);
			string filename = XmlFileName(app, lang);
			XmlDocument doc = LoadXml(filename); if (doc != null)
			{
				foreach (XmlElement p in doc.SelectNodes("//p"))
				{
					if (p.HasAttribute("id"))
					{
						// When an id appears twice, the later element's text replaces the earlier
						// one.
						id2String[p.GetAttribute("id")] = p.InnerText;
					}
				}
			}
			return id2String;
		}

		private static SortedDictionary<string, SortedDictionary<string, string>> _dAppLang2Id2String;
		static SortedDictionary<string, SortedDictionary<string, string>> dAppLang2Id2String
		{
			get { if (_dAppLang2Id2String == null) _dAppLang2Id2String = new SortedDictionary<string, SortedDictionary<string, string>>(); return _dAppLang2Id2String; }
		}

		public static void ClearCache()
		{
			_dAppLang2Id2String = null;
		}

		static SortedDictionary<string, string> GetId2String(string app, int lang)
		{
			string appLang = app + "_" + lang;
			if (!dAppLang2Id2String.ContainsKey(appLang))
			{
				// A missing file is cached as an empty dictionary, so it is not checked again
				// until ClearCache runs.
				dAppLang2Id2String[appLang] = LoadStringsFromXml(app, lang);
			}
			return dAppLang2Id2String[appLang];
		}
		public static string GetString(string app, int lang, string id)
		{
			SortedDictionary<string, string> d = GetId2String(app, lang);
			if (!d.ContainsKey(id)) return null;
			return d[id];
		}

	}
}
