using Microsoft.Win32;

namespace PSVCore.Windows
{
    public partial class WinRegUtil
    {
        /// <summary>
        /// All values of the key HKEY_LOCAL_MACHINE\path, or null when the key is missing.
        /// </summary>
        public static WinRegKey ReadKey(string path)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path))
            {
                if (key == null)
                    return null;
                WinRegKey wrk = new WinRegKey();
                foreach (string name in key.GetValueNames())
                    wrk.AddVal(name, (RegistryDataType)(int)key.GetValueKind(name), key.GetValue(name));
                return wrk;
            }
        }
    }
}
