/*
 * Internal class with no state and only an empty public constructor.
 */
using OBTAVEL;

namespace OBTAVEL.Common {
    class ColorMFP {
        public ColorMFP() {}
    }
}
