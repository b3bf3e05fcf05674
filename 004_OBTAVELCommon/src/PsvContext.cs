using System;
using PSVCore;
using PSVCore.Apps;

namespace OBTAVEL.Common
{
    /// <summary>
    /// Each property read of d calls PSVDataCache.Get() again and does not store the result in this
    /// object.
    /// </summary>
    public class PsvContext
    {
        /// <summary> Database and related access. </summary>
        public PSVData d { get { return PSVDataCache.Get(); } }
        /// <summary> Returns a string for a given key with the default language. </summary>
        public string SN (int key) { return PsvConfig.StringName(key, lang); }
        /// <summary> The language code associated with this object. </summary>
        public int lang = 11;
        /// <summary> The resource database to use for this context.  Defaults to PSV assuming Resources/PSV.resx is the correct resx. </summary>
        public string App = "PSV";

        /// <summary> Strings DLL String general function tied to this context. </summary>
        /// <param name="id">A string id (template, not key) of the string to retrive.</param>
        public string s(string id) { return Strings.String(App, id, lang); }
        /// <summary> Strings DLL String general function tied to this context. </summary>
        /// <param name="app">The app associated with the string resource.</param>
        /// <param name="id">A string id (template, not key) of the string to retrive.</param>
        public string s(string app, string id) { return Strings.String(app, id, lang); }
    }
}
