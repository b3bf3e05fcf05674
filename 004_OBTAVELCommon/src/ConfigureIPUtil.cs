/*
 * Forwards text to an optional write callback and, through wf, also to an optional flush callback.
 */
using OBTAVEL;
using PSVCore;
using OBTAVEL.DataDict;

namespace OBTAVEL.Common {
    public class ConfigureIPUtil {
        public ObtavelCoreBase.wDelegate wEvent;
        public flush fEvent;
        public delegate void flush();
        public void w(string s) {
            if (wEvent != null) wEvent(s);
        }
        /// <summary>
        /// Writes first, then flushes; a callback that is not set is skipped.
        /// </summary>
        public void wf(string s) {
            w(s);
            if (fEvent != null) fEvent();
        }
    }
}
