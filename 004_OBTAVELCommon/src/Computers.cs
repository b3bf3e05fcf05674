/*
 * Lists network computers and domains through Windows APIs. ComputerList calls NetServerEnum at
 * level 101 for a domain and walks the returned buffer as Computer_info_101 records. It maps each
 * platform and version to an OS name, then frees the buffer with NetApiBufferFree. DomainsList
 * enumerates the children of the WinNT: directory provider and returns their names.
 */
using System;
using System.DirectoryServices;

namespace OBTAVEL.Common
{
  public class Computers
  {
    /// <summary>
    /// Field order and types must match the level-101 server record so Marshal.PtrToStructure reads
    /// each record correctly; Name and Comment are pointers to Unicode strings.
    /// </summary>
    public struct Computer_info_101
    {
        public int Platform_ID;
        [System.Runtime.InteropServices.MarshalAs (System.Runtime.InteropServices.UnmanagedType.LPWStr)] 
        public string Name;
        public int Version_Major;
        public int Version_Minor;
        public int Type;
        [System.Runtime.InteropServices.MarshalAs (System.Runtime.InteropServices.UnmanagedType.LPWStr)]
        public string Comment;
    }
     
    
    
    [System.Runtime.InteropServices.DllImport ("Netapi32.dll" , CharSet=System.Runtime.InteropServices.CharSet.Unicode, SetLastError=true, ExactSpelling=true, EntryPoint="NetServerEnum")]
    public static extern int NetServerEnum(int Servername, int level, ref int buffer, 
                                    int PrefMaxLen, ref int EntriesRead, 
                                    ref int TotalEntries, int ServerType, 
                                    string DomainName, ref int ResumeHandle);

    [System.Runtime.InteropServices.DllImport("Netapi32.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi, SetLastError = true, ExactSpelling = true, EntryPoint = "NetApiBufferFree")]
    public static extern int NetApiBufferFree(int lpBuffer);

    /// <summary>
    /// Returns a table from computer name to OS label. An empty domain means the current user's
    /// domain, and an API error returns an empty table. Example: platform 500 with version 5.1
    /// matches '500.5.1' and gives 'Windows XP'. Platform 500 with version 6.1 has no exact key and
    /// no '500' key, so Convert.ToString of null gives an empty string and the label is ' 6.1'. A
    /// repeated name keeps the last label.
    /// </summary>
    public static System.Collections.Hashtable ComputerList(string Domain)
    {
        if (Domain == "") { Domain = System.Environment.UserDomainName; }
        System.Collections.Hashtable OSVersion = new System.Collections.Hashtable();

        OSVersion["300"] = "DOS";
        OSVersion["400"] = "Windows";
        OSVersion["400.4.0"] = "Windows 95";
        OSVersion["500.4.0"] = "Windows NT";
        OSVersion["500.5.0"] = "Windows 2000";
        OSVersion["500.5.1"] = "Windows XP";
        OSVersion["500.5.2"] = "Windows 2003";
        OSVersion["600"] = "OSF";
        OSVersion["700"] = "VMS";

        System.Collections.Hashtable ret_val = new System.Collections.Hashtable();

        Computer_info_101 Info;
        int i = 0;
        int Count = 0;
        int Level = 0;
        int Result = 0;
        int EntriesRead = 0;
        int TotalEntries = 0;
        int Resume = 0;
        int Buffer = 0;

        Count = -1;
        Level = 101;
        Result = NetServerEnum(0, Level, ref Buffer, Count, ref EntriesRead, ref TotalEntries, 2, Domain, ref Resume);

        if (Result != 0)
        {
            return ret_val;
        }
        // The start address is kept because Buffer is advanced through the records, while
        // NetApiBufferFree needs the original address.
        int BufferStart = Buffer;
        IntPtr ptr;
        for (i = 0; i < EntriesRead; i++)
        {
            ptr = new IntPtr(Buffer);
            Info = (Computer_info_101)System.Runtime.InteropServices.Marshal.PtrToStructure(ptr, typeof(Computer_info_101));
            // Each step moves by the size of one record, as Len reports it for the structure.
            Buffer = Buffer + Microsoft.VisualBasic.Strings.Len(Info);
            string Key = null;
            string PV = Info.Platform_ID.ToString() + "." + Info.Version_Major.ToString() + "." + Info.Version_Minor.ToString();
            if (OSVersion.Contains(PV))
            {
                Key = Convert.ToString(OSVersion[PV]);
            }
            else
            {
                Key = Convert.ToString(OSVersion[Info.Platform_ID.ToString()]) + " " + Info.Version_Major.ToString() + "." + Info.Version_Minor.ToString();
            }
            ret_val[Info.Name] = Key;

        }
        NetApiBufferFree(BufferStart);
        return ret_val;
    }

    /// <summary>
    /// Grows the array by one for each child, copying the earlier names, so the result holds every
    /// name in enumeration order. Returns null if the provider cannot be opened, if enumeration
    /// throws, or if there are no children.
    /// </summary>
    public static string[] DomainsList()
    {
        DirectoryEntry entry = null;
        int iEntriesCount = 0;
        string[] aNames = null;
        string[] bNames;
        string sName = null;

        try
        {
            entry = new DirectoryEntry("WinNT:");
        }
        catch (Exception)
        {
            entry = null;
            return null;
        }

        iEntriesCount = 0;
        try
        {
        foreach (DirectoryEntry sEntry in entry.Children)
        {
            sName = sEntry.Name;
            bNames = new string[(iEntriesCount + 1)];
            if (aNames != null)
            {
                Array.Copy(aNames, bNames, Math.Min(aNames.Length, bNames.Length));
            }
            aNames = bNames;
            aNames[iEntriesCount] = sName;

            iEntriesCount++;
        }
        }
        catch (Exception)
        {
            return null;
        }

        return aNames;
    }
  }
}
