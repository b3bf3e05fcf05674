/* Stand-in for the Windows host call that PkgMgr makes to read the Windows edition (kernel32's
   GetProductInfo), so that the form's own edition check runs under Mono on Linux. Built by
   007_PkgMgr/PkgMgr.csproj into libkernel32.so beside PkgMgr.exe; the dllmap in PkgMgr.exe.config
   points Kernel32.dll at it. Linux is no Windows edition: the answer is PRODUCT_UNDEFINED (0, an
   unknown product) unless the environment variable WINDOWS_PRODUCT_EDITION gives the edition's
   number (e.g. 0x0B, PRODUCT_STARTER), as the host's setting. */
#include <stdlib.h>

int GetProductInfo(int osMajorVersion, int osMinorVersion, int spMajorVersion, int spMinorVersion,
                   unsigned int *edition)
{
    const char *s = getenv("WINDOWS_PRODUCT_EDITION");
    *edition = s ? (unsigned int) strtoul(s, NULL, 0) : 0;
    return 1;
}
