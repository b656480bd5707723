/*
 * Holds the fixed install paths, registry key paths and helpers that read registry values, SQL
 * Server instance names and the OS version. Paths are static fields built by chaining Path.Combine
 * from MmsInstallDir. Static initializers run in textual order, so each path must stay below the
 * fields it combines. Registry reads go through RegGetKeyValue, which uses GetRegHive to choose
 * the root key and returns an empty string when a key or value is absent. RegGetKeyValue,
 * GetRegHive and IsWindows8 show errors in a WPF warning box, while both SQL lookups silently
 * return empty results.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;

namespace InstallDatabase
{
    class Commons
    {
        //server
        public static string MmsInstallDir = @"C:\inetpub\wwwroot\MMS\";
        private static string SPLMCLIENT_KEY_32 = @"SOFTWARE\Intergraph\PD_LICE\CurrentVersion";
        /// <summary>
        /// The 64 variants insert Wow6432Node, the registry view where 32-bit software keeps its
        /// keys on 64-bit Windows.
        /// </summary>
        private static string SPLMCLIENT_KEY_64 = @"SOFTWARE\Wow6432Node\Intergraph\PD_LICE\CurrentVersion";
        private static string MSSQLSERVER_KEY_32 = @"SOFTWARE\Microsoft\Microsoft SQL Server";
        private static string MSSQLSERVER_KEY_64 = @"SOFTWARE\Wow6432Node\Microsoft\Microsoft SQL Server";

        /// <summary>
        /// Every path below derives from MmsInstallDir, so changing that root moves the whole tree,
        /// e.g. SPFTraceLogsDir becomes MmsInstallDir\SpfFiles\Server Files\TraceLogs.
        /// </summary>
        public static string SPFInstallDir = Path.Combine(MmsInstallDir, "SpfFiles");
        public static string SPFSrvMgrInstallDir = Path.Combine(SPFInstallDir, "ServerManager");
        public static string SPFSrvFileInstallDir = Path.Combine(SPFInstallDir, "Server Files");
        public static string SPFTraceLogsDir = Path.Combine(SPFSrvFileInstallDir, "TraceLogs");
        public static string SPFWebSitesInstallDir = Path.Combine(SPFSrvFileInstallDir, "Web_Sites");
        public static string SPFFileServiceInstallDir = Path.Combine(SPFSrvFileInstallDir, "FileService");

        public static List<string> lstUsers = new List<string>() { "MMSServer", "MMSCacheSvc", "MMSConfigSvc", "MMSFileServer" };
        public static string MMSServerPath = Path.Combine(SPFWebSitesInstallDir, "MMSServer");
        public static string MMSCacheSvcPath = Path.Combine(MMSServerPath, "SPFCacheService");
        public static string SPFConfigServicePath = Path.Combine(MMSServerPath, "SPFConfigService");
        public static string SPFFileServicePath = Path.Combine(MMSServerPath, "SPFFileService");
        public static string SPFAuthenticationPath = Path.Combine(SPFConfigServicePath, "SPFAuthentication");
        public static string SPFViewDirPath = Path.Combine(SPFFileServiceInstallDir, "View");
        public static string MMSViewDirPath = Path.Combine(SPFFileServiceInstallDir, "MMSViewDir");

        /// <summary>
        /// Lists the four service directories under MMSServerPath, in the same order as the four
        /// names in lstUsers.
        /// </summary>
        public static List<string> lstPath = new List<string>() { MMSServerPath, MMSCacheSvcPath, SPFConfigServicePath, SPFFileServicePath };

        public static string SPFLSPath = Path.Combine(SPFSrvFileInstallDir, "LicenseServers", "SPFLS");
        public static string UsersAndPermissionsScripts = Path.Combine(SPFSrvMgrInstallDir, "UsersAndPermissionsScripts");
        public static string DatabaseScripts = SPFInstallDir;
        public static string PermissionsLog = Path.Combine(SPFInstallDir, "SpfServerManager", "Logs", "Permissions.log");
        /// <summary>
        /// Unlike MmsInstallDir, this root comes from the SystemDrive environment variable rather
        /// than a fixed drive letter.
        /// </summary>
        public static string DefaultSitePath = Path.Combine(System.Environment.GetEnvironmentVariable("SystemDrive"), "inetpub", "wwwroot");
        public static string SPFSharedSettingsPath = Path.Combine(SPFConfigServicePath, "SPFSharedSettings");
        public static string SVRMGR_XML = "SPFServerManager.xml";
        public static string ServerManagerXML = Path.Combine(SPFSrvMgrInstallDir, SVRMGR_XML);

        public static string MmsConfigureFileName = Path.Combine(MmsInstallDir, "Web.config");
        public static string XMLFileFullName = Path.Combine(MmsInstallDir, "Settings", "ServerSettings.xml");
        
        public static string SPLMCLIENTInstallDir
        {
            get
            {
                // Reads the LocalPathName value from HKLM under the key chosen by process bitness;
                // yields an empty string when the key or value is absent.
                return RegGetKeyValue(RegistryHive.LocalMachine, SPLMCLIENT_KEY, "LocalPathName");
            }
        }

        /// <summary>
        /// Picks the same key as SPLMCLIENT_KEY, since both test for an 8-byte pointer.
        /// </summary>
        public static string SPF_KEY()
        {
            if (IntPtr.Size == 8)
                return SPLMCLIENT_KEY_64;
            else
                return SPLMCLIENT_KEY_32;
        }

        public static string SPLMCLIENT_KEY
        {
            get
            {
                //do some checks whether it is 32 or 64 

                if (Is64BitOperatingSystem())
                    return SPLMCLIENT_KEY_64;
                else
                    return SPLMCLIENT_KEY_32;
            }
        }

        /// <summary>
        /// Maps the RegistryHive enum to the matching static root key; any other value, and any
        /// caught error, falls back to LocalMachine.
        /// </summary>
        public static RegistryKey GetRegHive(RegistryHive pHive)
        {
            string mstrErr = "{0} in GetRegHive in Commons";

            try
            {
                switch (pHive)
                {
                    case RegistryHive.ClassesRoot:
                        return Registry.ClassesRoot;
                    case RegistryHive.CurrentConfig:
                        return Registry.CurrentConfig;
                    case RegistryHive.CurrentUser:
                        return Registry.CurrentUser;
                    case RegistryHive.LocalMachine:
                        return Registry.LocalMachine;
                    case RegistryHive.PerformanceData:
                        return Registry.PerformanceData;
                    case RegistryHive.Users:
                        return Registry.Users;
                    default:
                        return Registry.LocalMachine;
                }

            }
            catch (Exception ex)
            {
                ShowErrorMessage(mstrErr, ex);
            }

            return Registry.LocalMachine;
        }

        /// <summary>
        /// Opens the subkey read-only and returns the named value as text, or an empty string when
        /// the subkey is missing or an error occurs.
        /// </summary>
        public static string RegGetKeyValue(RegistryHive pHive, string pstrRegPath, string pstrKeyName)
        {
            RegistryKey loKey = null;
            string mstrErr = "{0} in RegGetKeyValue in Commons";

            string lsValue = string.Empty;

            try
            {
                loKey = GetRegHive(pHive).OpenSubKey(pstrRegPath);

                if (loKey != null)
                {
                    if (loKey.GetValueKind(pstrKeyName) == RegistryValueKind.DWord)
                    {
                        // For a DWORD, -100 serves as the missing-value default, so a stored value
                        // of exactly -100 also comes back empty; a stored 5 comes back as "5".
                        lsValue = loKey.GetValue(pstrKeyName, -100).ToString();
                        if ("-100".Equals(lsValue))
                            lsValue = string.Empty;
                    }
                    else
                    {
                        // Other value kinds use "Not Exist" as the default, so a string value
                        // holding exactly that text is also reported as empty.
                        lsValue = loKey.GetValue(pstrKeyName, "Not Exist").ToString();
                        if ("Not Exist".Equals(lsValue))
                            lsValue = string.Empty;
                    }

                }

            }
            catch (Exception ex)
            {
                lsValue = string.Empty;
                ShowErrorMessage(mstrErr, ex);
            }
            finally
            {
                // Runs after both success and a caught exception, so the opened key is always
                // released.
                if (loKey != null)
                {
                    loKey.Close();
                }
            }

            return lsValue;
        }

        public static List<string> GetSqlInstanceNames()
        {
            List<string> lstInstanceNames = new List<string>();

            try
            {
                // The native key lists the instances of the process's own bitness; a 64-bit
                // process also reads the Wow6432Node key, where the 32-bit instances are listed.
                List<string> lstRegPaths = new List<string> { MSSQLSERVER_KEY_32 };
                if (IntPtr.Size == 8)
                    lstRegPaths.Add(MSSQLSERVER_KEY_64);

                foreach (string lsRegPath in lstRegPaths)
                {
                    // An absent key or InstalledInstances value adds no names.
                    RegistryKey loKey = Registry.LocalMachine.OpenSubKey(lsRegPath);
                    if (loKey == null)
                        continue;
                    string[] sqlInstanceNames = (string[])loKey.GetValue("InstalledInstances");
                    loKey.Close();

                    if (sqlInstanceNames != null)
                    {
                        foreach (string lsInstance in sqlInstanceNames)
                        {
                            // Entries take the form MACHINE\INSTANCE; a default instance named
                            // MSSQLSERVER on host SRV1 gives "SRV1\MSSQLSERVER". A name listed
                            // under both keys is added twice.
                            lstInstanceNames.Add(Environment.MachineName + "\\" + lsInstance);
                        }
                    }
                }
            }
            catch (Exception)
            {

            }
            // An exception partway through leaves the names gathered so far in the list.
            return lstInstanceNames;
        }

        /// <summary>
        /// Returns only the first instance, preferring the native key; a 64-bit process falls back
        /// to the Wow6432Node key when the first list is empty. Any exception yields an empty
        /// string.
        /// </summary>
        public static string GetSqlInstanceName()
        {
            string lsRegPath = string.Empty;
            string lsInstanceName = string.Empty;

            try
            {

                lsRegPath = MSSQLSERVER_KEY_32;
                RegistryKey loKey = Registry.LocalMachine.OpenSubKey(lsRegPath);
                string[] loSqlInstanceNames = (string[])loKey.GetValue("InstalledInstances");
                loKey.Close();

                if (loSqlInstanceNames != null && loSqlInstanceNames.Length != 0)
                {
                    lsInstanceName = Environment.MachineName + "\\" + loSqlInstanceNames[0];
                }
                else
                {
                    if (IntPtr.Size == 8)
                    {
                        lsRegPath = MSSQLSERVER_KEY_64;
                        loKey = Registry.LocalMachine.OpenSubKey(lsRegPath);
                        loSqlInstanceNames = (string[])loKey.GetValue("InstalledInstances");
                        loKey.Close();

                        if (loSqlInstanceNames.Length != 0)
                        {
                            lsInstanceName = Environment.MachineName + "\\" + loSqlInstanceNames[0];
                        }
                    }

                }
            }
            catch (Exception)
            {

            }

            return lsInstanceName;
        }

        /// <summary>
        /// Tests the running process, not Windows itself: IntPtr.Size is 8 in a 64-bit process and
        /// 4 in a 32-bit one, so a 32-bit process on 64-bit Windows gets false.
        /// </summary>
        public static bool Is64BitOperatingSystem()
        {
            if (IntPtr.Size == 8)
                return true;
            else
                return false;
        }

        public static bool IsWindows8()
        {
            string mstrErr = "{0} in IsWindows8 in Commons";

            try
            {
                Version loVer = Environment.OSVersion.Version;
                // Version 6.2 is the Windows 8 kernel version, so 6.1 compares lower and returns
                // false while 6.2 and above return true.
                Version loWin8Ver = new Version("6.2");

                if (loVer.CompareTo(loWin8Ver) >= 0)
                    return true;
                else
                    return false;
            }
            catch (Exception ex)
            {
                ShowErrorMessage(mstrErr, ex);
                return false;
            }
        }

        public static string UsersGroupName = "Users";
        /// <summary>
        /// The well-known SID of the built-in Users group, which stays the same regardless of the
        /// group's display name.
        /// </summary>
        public static string UsersGroupSID = "S-1-5-32-545";

        private static void ShowErrorMessage(string mstrErrorMessage, Exception ex)
        {
            // The message template's {0} placeholder receives the exception message, e.g. "Access
            // denied in RegGetKeyValue in Commons".
            MessageBox.Show(string.Format(mstrErrorMessage, ex.Message), "Configurations of SMART Quality", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
