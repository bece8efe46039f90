using System;
using System.Threading;
using Microsoft.Win32;

namespace TelroLia
{
    /// <summary>
    //    Summary description for CRegistry.
    // 
    //		IMPORTANT!!!!!
    //		Wherever keys exist, be sure to add the normalizing "\" on the end of the key string.
    //		here are some definitions that might be useful...
    //
    //		**** System Definitions...
    //    LocalMachine = (DEFAULT!!) This is the one that is read by device driver code for system installation code.
    //							   This is the path to the System registry; use as the default HKEY parameter in functions...
    //           CurrentUser = this will write it to the CurrentUser registry - but apparently the system can't/won't yet read this (because
    //							   we can't use this in checking Active status).
    /// </summary>
    /// 
	internal class CRegistry
    {
        /// <summary>
        /// Any HKEY value other than these two LocalMachine views selects the current user.
        /// </summary>
        const int REG_HKEY_LOCAL_MACHINE_64 = 0;
        const int REG_HKEY_LOCAL_MACHINE_32 = 1;
        const int REG_HKEY_CURRENT_USER = 2;

        /// <summary>
        /// This cache is filled by GetAllUserSIDs and reused while it is non-null. It stays null,
        /// and is looked up again, only when the SessionData key could not be opened.
        /// </summary>
        static string[] UserSIDs = null;

        // ----------------------------------------------------------------------------//
        // Read a serial value from the registry or return default...
        public static string ReadRegistry(string strKey, string strName, object oDefault, int HKEY, bool doRetries)
        {
            // An empty string stands for "not found". A value stored as empty therefore reads back
            // as oDefault.
            string strValue = "";

            try
            {
                RegistryKey rkey;
                // The first pass runs without a pause. With retries on, a missing value is read up
                // to 11 times with 10 pauses of 50 ms, about 500 ms at most.
                int nRetries = 10;

                while (true)
                {                   
                    if (nRetries < 10) Thread.Sleep(50);

                    // Registry64 and Registry32 choose between the native and the 32-bit
                    // redirected LocalMachine view on 64-bit Windows.
                    if (HKEY == REG_HKEY_LOCAL_MACHINE_64)
                        rkey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
                    else
                    if (HKEY == REG_HKEY_LOCAL_MACHINE_32)
                        rkey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32);
                    else
                        rkey = Microsoft.Win32.Registry.CurrentUser;

                    // A read-only open; null when the key does not exist, which leaves strValue
                    // empty.
                    RegistryKey rk = rkey.OpenSubKey(strKey);

                    if (rk != null)
                    {
                        object oValue = rk.GetValue(strName);

                        if (oValue != null)
                        {
                            strValue = oValue.ToString();
                        }

                        rk.Close();
                    }

                    rkey.Close();

                    if (!doRetries || (strValue != "") || nRetries <= 0)
                    {
                        break;
                    }

                    nRetries--;
                }
            }
            catch (Exception e)
            {
                throw e;
            }

            // oDefault must be non-null whenever the value may be missing or empty, since ToString
            // is called on it.
            if (strValue == "") strValue = oDefault.ToString();

            return strValue;
        }

        // ----------------------------------------------------------------------------//
        // Delete a serial value from the registry...
        public static void DeleteValue(string strKey, string strName)
        {
            // Errors are swallowed. A missing key leaves rk null and the call below throws into
            // the empty catch, so nothing happens.
            try
            {
                RegistryKey rkey = Microsoft.Win32.Registry.LocalMachine;

                RegistryKey rk = rkey.OpenSubKey(strKey, true);

                // With false, a value that does not exist raises no error.
                rk.DeleteValue(strName, false);

                rkey.Close();
            }
            catch
            {
            }
        }

        // ----------------------------------------------------------------------------//
        // Delete a key from the local machine key...
        public static void DeleteKey_LocalMachine(string strKey)
        {
            try
            {
                RegistryKey rkey = Microsoft.Win32.Registry.LocalMachine;

                // This overload throws when the key is missing. The empty catch turns that into a
                // silent no-op.
                rkey.DeleteSubKeyTree(strKey);

                rkey.Close();
            }
            catch
            {
            }
        }

        // ----------------------------------------------------------------------------//
        // Delete a key from the current user - note: this has to scan all users on the system,
        // since this application is running as system user...
        public static void DeleteKey_CurrentUser(string strKey)
        {
            try
            {
                RegistryKey rkey = Microsoft.Win32.Registry.CurrentUser;

                // With false, a missing key in the process's own hive is not an error.
                rkey.DeleteSubKeyTree(strKey, false);

                rkey.Close();

                // Need to delete from all background user(s)
                //
                // Get a list of the user sid's...

                GetAllUserSIDs();

                // If a user is active, delete from this registry...

                if (UserSIDs != null)
                {
                    for (int i = 0; i < UserSIDs.Length; i++)
                    {
                        // Returns null for a SID whose hive is not loaded under HKEY_USERS. Those
                        // users are skipped.
                        rkey = Microsoft.Win32.Registry.Users.OpenSubKey(UserSIDs[i], true);

                        if (rkey != null)                    // If this user is logged in...
                        {
                            // The existence check comes first because DeleteSubKeyTree without the
                            // flag throws on a missing key. That would end the loop for the
                            // remaining users through the outer catch.
                            RegistryKey subkey = rkey.OpenSubKey(strKey);

                            if (subkey != null)
                            {
                                subkey.Close();

                                rkey.DeleteSubKeyTree(strKey);
                            }

                            rkey.Close();
                        }
                    }
                }

            }
            catch
            {
            }

        }

        // ----------------------------------------------------------------------------//
        // Create a key in the registry and store a value - if strValue is "", it will 
        // place a null in the registry.
        public static bool WriteRegistry(string strKey, string strName, object strValue, int HKEY)
        {
            RegistryKey rkey, rk;
            int nRetries = 10;

            if (strValue == null)
                strValue = "";

            try
            {
                while (true)
                {
                    if (nRetries < 10) Thread.Sleep(50);

                    // Create the key and set the values...

                    if (HKEY == REG_HKEY_LOCAL_MACHINE_64 || HKEY == REG_HKEY_LOCAL_MACHINE_32)
                        rkey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, HKEY == REG_HKEY_LOCAL_MACHINE_64 ? Microsoft.Win32.RegistryView.Registry64 : Microsoft.Win32.RegistryView.Registry32);
                    else
                    {
                        // Need to write to all background user(s)

                        // Get a list of the user sid's...

                        GetAllUserSIDs();

                        // If a user is active, write this registry...

                        if (UserSIDs != null)
                        {
                            for (int i = 0; i < UserSIDs.Length; i++)
                            {
                                rkey = Microsoft.Win32.Registry.Users.OpenSubKey(UserSIDs[i], true);

                                if (rkey != null)                    // If this user is logged in...
                                {
                                    rk = rkey.CreateSubKey(strKey);

                                    rk.SetValue(strName, strValue);

                                    rkey.Close();
                                }
                            }
                        }
                      

                        rkey = Microsoft.Win32.Registry.CurrentUser;
                    }

                    rk = rkey.CreateSubKey(strKey);

                    rk.SetValue(strName, strValue);

                    rkey.Close();


                    // Read the value back to see if its been written...

                    string s = ReadRegistry(strKey, strName, "", HKEY, false);

                    // Both sides are compared as strings, so an int 5, stored as a DWORD, reads
                    // back "5" and matches. Writing "" matches at once because the read falls back
                    // to the "" default.
                    if (string.Compare(s, Convert.ToString(strValue)) == 0)
                        break;

                    // After 11 failed checks, with 10 pauses of 50 ms between them, the call
                    // reports false instead of throwing.
                    if (nRetries <= 0)
                        return false;

                    nRetries--;
                }
            }
            catch (Exception e)
            {
                throw e;
            }

            return true;
        }

        // ----------------------------------------------------------------------------//
        // Delete a key from the local machine key...
        public static void DeleteRegSubKey(string strKey, string strSubKey)
        {
            // Errors are swallowed, so a missing key or subkey is a silent no-op.
            try
            {
                RegistryKey rkey = Microsoft.Win32.Registry.LocalMachine;

                RegistryKey rk = rkey.OpenSubKey(strKey, true);

                rk.DeleteSubKeyTree(strSubKey);

                rkey.Close();
            }
            catch
            {
            }
        }

        // ----------------------------------------------------------------------------//
        // Read all sub keys from the registry...
        public static string[] ReadSubKeys(string strKey)
        {
            RegistryKey rkey;
            RegistryKey rk;
            string[] strValue = null;

            try
            {
                // Read from the System key (win NT and 2000 use this path)...

                rkey = Microsoft.Win32.Registry.LocalMachine;

                rk = rkey.OpenSubKey(strKey);

                // A missing key makes rk null and throws into the empty catch. The caller gets
                // null both for a missing key and for one with no subkeys, never an empty array.
                if (rk.SubKeyCount > 0)
                    strValue = rk.GetSubKeyNames();

                rkey.Close();
            }
            catch
            {
            }

            return strValue;
        }

        // ----------------------------------------------------------------------------//
        // Read all values from the registry...
        public static string[] ReadValues(string strKey)
        {
            RegistryKey rkey;
            RegistryKey rk;
            string[] strValue = null;

            try
            {
                // Read from the System key (win NT and 2000 use this path)...

                rkey = Microsoft.Win32.Registry.LocalMachine;

                rk = rkey.OpenSubKey(strKey);

                // As in ReadSubKeys, the result is null for a missing key or one with no values,
                // never an empty array.
                if (rk.ValueCount > 0)
                    strValue = rk.GetValueNames();

                rkey.Close();
            }
            catch
            {
            }

            return strValue;

        }

        // ----------------------------------------------------------------------------//
        // Get a list of the user sids for logged in users...
        public static string[] GetAllUserSIDs()
        {
            string[] RetVal = null;
            string[] TempList = null;
            int index = 0;

            // If the global list is already populated, just return it...

            if (UserSIDs != null)
                return UserSIDs;

            RegistryKey rkey = Microsoft.Win32.Registry.LocalMachine;

            using (RegistryKey rk = rkey.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Authentication\\LogonUI\\SessionData", true))
            {
                if (rk != null)
                {
                    string[] SubKeys = rk.GetSubKeyNames();

                    // The array is sized to the number of sessions as an upper bound. index counts
                    // the unique SIDs placed so far.
                    TempList = new string[SubKeys.Length];

                    for (int i = 0; i < SubKeys.Length; i++)
                    {
                        using (RegistryKey hold_rkey = rk.OpenSubKey(SubKeys[i], true))
                        {
                            // The null-conditionals skip a session key that cannot be opened or
                            // has no LoggedOnUserSID value.
                            string UserSID = hold_rkey?.GetValue("LoggedOnUserSID")?.ToString();

                            if (UserSID != null)
                            {
                                // Ensure unique...

                                bool dup = false;

                                // Several sessions can carry the same SID. Each SID is kept once
                                // so the callers write or delete in each hive only once.
                                for (int p = 0; p < index; p++)
                                {
                                    if (TempList[p] == UserSID)
                                    {
                                        dup = true;
                                        break;
                                    }
                                }

                                if (!dup)
                                    TempList[index++] = UserSID;
                            }
                        }
                    }
                }
            }

            if (TempList != null)
            {
                // The list is trimmed to the unique count: 3 sessions with 2 distinct SIDs give a
                // length of 2. An existing key with no SIDs yields an empty, non-null array, which
                // is then cached.
                RetVal = new string[index];

                for (int i = 0; i < index; i++)
                    RetVal[i] = TempList[i];
            }

            // Store the list globally...

            UserSIDs = RetVal;

            return UserSIDs;
        }


    }
}
