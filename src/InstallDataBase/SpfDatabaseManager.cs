/*
 * Builds database-setup scripts from template files by replacing #NAME# tokens with values from
 * GlobalSettings.Current, runs the resulting batch files as hidden or plain child processes, and
 * appends their log files to one creation log. DatabaseSetup, LicSrvDatabaseSetup and
 * UpdateVaultSettings each set the shared creation-log path first, and the setup methods they call
 * read it. The query helpers reuse the static connection opened by TestConnectDatabase, so a
 * connection test must succeed before any tablespace, user or path lookup. The Oracle setup
 * methods query tablespace existence into static flags before generating scripts, and the
 * generator reads those flags. Errors go to a message box, and the method then returns false, an
 * empty string or an empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Windows;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Security.Principal;
using System.Xml;
using System.Configuration;
using System.Data.OracleClient;
using System.IO;

namespace InstallDatabase
{
    /// <summary>
    /// Every member is static, so the connections, tablespace flags and creation-log path are
    /// process-wide. Each call that sets one of them replaces the value seen by all later calls.
    /// </summary>
    class SpfDatabaseManager
    {
        #region Data Members

        /// <summary>
        /// The string is rebuilt from the current settings on every read, so it always reflects the
        /// latest alias, user and password. For example, alias ORCL, user SITE and password pw give
        /// "Data Source=ORCL;User ID=SITE;Password=pw", which CreateOracleScriptFile_imp takes
        /// apart again with GetPropertyValue.
        /// </summary>
        public static string ActiveConnectionString
        {
            get
            {
                return String.Format("Data Source={0};User ID={1};Password={2}",
                                        GlobalSettings.Current.OracleAlias,
                                        GlobalSettings.Current.DatabaseUserName,
                                        GlobalSettings.Current.DatabasePw);
            }
        }

        /// <summary>
        /// Read by CreateSQLScriptFile_imp for the #MDF_PATH# token. While it stays empty, that
        /// token is replaced by nothing.
        /// </summary>
        public static string MDFPath = "";

        /// <summary>
        /// Read by CreateSQLScriptFile_imp for the #LDF_PATH# token. While it stays empty, that
        /// token is replaced by nothing.
        /// </summary>
        public static string LDFPath = "";

        /// <summary>
        /// Holds the connection opened by the last TestConnectSqlServer call. ExecuteSQLReader runs
        /// every SQL Server query on it and reopens it if it was closed.
        /// </summary>
        private static SqlConnection connSql = null;


        /// <summary>
        /// Holds the connection opened by the last TestConnectOracle call. ExecuteSQLReader runs
        /// every Oracle query on it and reopens it if it was closed.
        /// </summary>
        private static OracleConnection connOracle = null;


        public static string SystemConnectionString = "";

        /// <summary>
        /// The Oracle setup methods set these flags from DoesTableSpaceExist just before generating
        /// scripts. CreateOracleScriptFile reads them to blank the tablespace lines of
        /// CreateTableSpaces.sql when that tablespace already exists.
        /// </summary>
        private static bool mblnDataTSExist = false;
        private static bool mblnDataTempTSExist = false;

        #endregion

        #region Lower Level Functions
        /// <summary>
        /// Get connection string part from MMS database connection string
        /// </summary>
        /// <param name="pstrConnectionString"></param>
        /// <param name="pstrPropertyName"></param>
        public static string GetPropertyValue(string pstrConnectionString, string pstrPropertyName)
        {
            // Each METHOD_NAME is a format string. ShowErrorMessage puts the exception message in
            // place of {0}, so the box reads "<message> in GetPropertyValue in
            // SpfDatabaseManager".
            const string METHOD_NAME = "{0} in GetPropertyValue in SpfDatabaseManager";

            string strPropertyValue = "";
            string[] arstrConnection = new string[] { };
            string[] arstrPart = new string[] { };
            try
            {
                // The string is split on ';' into key=value segments, and the first segment whose
                // lower-cased text contains the lower-cased property name wins. For example, "Data
                // Source=ORCL;User ID=SITE;Password=pw" with "user id" yields "SITE".
                arstrConnection = pstrConnectionString.Split(';');
                for (int i = 0; i < arstrConnection.Length; i++)
                {
                    // This is a substring test, not a key comparison, so a short name such as "ID"
                    // also matches the "User ID=..." segment. Earlier segments take precedence.
                    if (arstrConnection[i].ToLower().Contains(pstrPropertyName.ToLower()))
                    {
                        // Index 1 is the text between the first and second '='. A matching segment
                        // with no '=' throws IndexOutOfRangeException, which the catch turns into
                        // a message box and an empty result.
                        strPropertyValue = arstrConnection[i].Split('=')[1];
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                // On any failure, including a null connection string, the result stays the empty
                // string it started as.
                ShowErrorMessage(METHOD_NAME, ex);
            }
            finally
            {
                arstrConnection = null;
            }

            return strPropertyValue;
        }

        /// <summary>
        /// Get from user name when creating user for oracle db
        /// </summary>
        /// <param name="pstrDumpPath"></param>
        /// <returns></returns>
        private static string GetFromUser(string pstrDumpPath)
        {
            const string METHOD_NAME = "{0} in GetFromUser in SpfDatabaseManager";

            string strUserName = "";
            try
            {
                // The user name is the dump file's base name, so "C:\dumps\SITE1.dmp" gives
                // "SITE1". A path with characters the platform rejects makes the call throw, and
                // the catch then returns the empty string.
                strUserName = System.IO.Path.GetFileNameWithoutExtension(pstrDumpPath);
            }
            catch (Exception ex)
            {
                ShowErrorMessage(METHOD_NAME, ex);
                strUserName = "";
            }
            return strUserName;
        }

        /// <summary>
        /// Create Script for new oracle db
        /// </summary>
        /// <param name="pstrTemplateFile"></param>
        /// <param name="pstrNewFile"></param>
        /// <returns></returns>
        private static bool CreateOracleScriptFile_imp(string pstrTemplateFile, string pstrNewFile)
        {
            const string METHOD_NAME = "{0} in CreateOracleScriptFile in SpfDatabaseManager";

            StreamReader objReader;
            StreamWriter objWriter;
            // Template lines are held in a fixed 10000-slot array. A template with more lines
            // throws IndexOutOfRangeException while reading, which lands in the general catch, so
            // the method shows a message and returns false.
            string[] strArrayLines = new string[10000];
            int intIndex = 0;
            int intLastIndex = 0;

            bool blnOk = true;
            try
            {
                // The exception is created without a file name, so the message box shows only the
                // default FileNotFoundException text and the method name.
                if (!File.Exists(pstrTemplateFile))
                {
                    throw new FileNotFoundException();
                }

                objReader = File.OpenText(pstrTemplateFile);
                // Peek returns -1 only at the end of the stream, so every line is read, empty
                // lines included. ReadLine strips the line ending, and WriteLine adds the platform
                // newline back on output.
                while (objReader.Peek() != -1)
                {
                    strArrayLines[intIndex] = objReader.ReadLine();
                    intIndex++;
                }

                objReader.Close();

                // CreateText truncates any earlier output of the same name, so each run
                // regenerates the script from the template.
                objWriter = File.CreateText(pstrNewFile);

                intLastIndex = intIndex;
                intIndex = 0;
                while (intIndex < intLastIndex)
                {
                    // Tokens are matched with case-sensitive Contains and Replace, and each check
                    // sees the line as already changed by the checks before it. #USER_ID# and
                    // #TO_USER# both receive the User ID part of ActiveConnectionString.
                    if (strArrayLines[intIndex].Contains("#USER_ID#"))
                    {
                        strArrayLines[intIndex] = strArrayLines[intIndex].Replace("#USER_ID#",
                                GetPropertyValue(ActiveConnectionString, "User ID"));
                    }
                    if (strArrayLines[intIndex].Contains("#USER_PWD#"))
                    {
                        strArrayLines[intIndex] = strArrayLines[intIndex].Replace("#USER_PWD#",
                                GetPropertyValue(ActiveConnectionString, "Password"));
                    }
                    if (strArrayLines[intIndex].Contains("#DATASOURCE#"))
                    {
                        strArrayLines[intIndex] = strArrayLines[intIndex].Replace("#DATASOURCE#",
                                GetPropertyValue(ActiveConnectionString, "Data Source"));
                    }
                    // #FROM_USER# comes from the dump file name through GetFromUser, so SITE1.dmp
                    // makes the script refer to user SITE1.
                    if (strArrayLines[intIndex].Contains("#FROM_USER#"))
                    {
                        strArrayLines[intIndex] = strArrayLines[intIndex].Replace("#FROM_USER#",
                                GetFromUser(GlobalSettings.Current.DataDumpFile));
                    }
                    if (strArrayLines[intIndex].Contains("#TO_USER#"))
                    {
                        strArrayLines[intIndex] = strArrayLines[intIndex].Replace("#TO_USER#",
                                GetPropertyValue(ActiveConnectionString, "User ID"));
                    }
                    if (strArrayLines[intIndex].Contains("#DUMP_FILE#"))
                    {
                        strArrayLines[intIndex] = strArrayLines[intIndex].Replace("#DUMP_FILE#",
                                GlobalSettings.Current.DataDumpFile);
                    }
                    // Example: DataDumpFile "D:\Dumps\Site1.DMP" is lower-cased to
                    // "d:\dumps\site1.dmp", then ".dmp" becomes ".log", giving
                    // "d:\dumps\site1.log". The whole path is lower-cased, not only the extension.
                    if (strArrayLines[intIndex].Contains("#DUMP_LOG#"))
                    {
                        strArrayLines[intIndex] = strArrayLines[intIndex].Replace("#DUMP_LOG#",
                                GlobalSettings.Current.DataDumpFile.ToLower().Replace(".dmp", ".log"));
                    }
                    objWriter.WriteLine(strArrayLines[intIndex]);
                    intIndex++;
                }

                objWriter.Close();
            }
            catch (FileNotFoundException ex)
            {
                ShowErrorMessage(METHOD_NAME, ex);
                blnOk = false;
            }
            catch (Exception ex)
            {
                ShowErrorMessage(METHOD_NAME, ex);
                blnOk = false;
            }
            finally
            {
                objReader = null;
                objWriter = null;
                strArrayLines = null;
            }

            return blnOk;
        }

        /// <summary>
        /// Create oracle script for new site
        /// </summary>
        /// <param name="pstrTemplateFile"></param>
        /// <param name="pstrNewFile"></param>
        /// <returns></returns>
        private static bool CreateOracleScriptFile(string pstrTemplateFile, string pstrNewFile)
        {
            const string METHOD_NAME = "{0} in CreateOracleScriptFile in SpfDatabaseManager";

            StreamReader objReader;
            StreamWriter objWriter;
            // This generator uses the same read-all, replace, write-all pass and the same
            // 10000-line limit as CreateOracleScriptFile_imp; only the token table differs. It
            // produces every Oracle setup, import and vault script.
            string[] strArrayLines = new string[10000];
            int intIndex = 0;
            int intLastIndex = 0;

            bool blnOk = true;
            try
            {
                if (!File.Exists(pstrTemplateFile))
                {
                    throw new FileNotFoundException();
                }

                objReader = File.OpenText(pstrTemplateFile);
                while (objReader.Peek() != -1)
                {
                    strArrayLines[intIndex] = objReader.ReadLine();
                    intIndex++;
                }

                objReader.Close();

                // Once CreateText has run, the output file exists, so the File.Exists tests below
                // are true. Whether a tablespace line is blanked therefore depends only on the
                // output name and the flags.
                objWriter = File.CreateText(pstrNewFile);

                intLastIndex = intIndex;
                intIndex = 0;
                while (intIndex < intLastIndex)
                {
                    // If the tablespace is missing, the token is replaced so the script creates
                    // it. If it exists, the line is dropped only for CreateTableSpaces. For any
                    // other output name both branches do the same replacement, so the flags change
                    // only that one file.
                    if (strArrayLines[intIndex].Contains("#DATA_TS#") && !mblnDataTSExist)
                    {
                        strArrayLines[intIndex] = strArrayLines[intIndex].Replace("#DATA_TS#",
                                GlobalSettings.Current.DataTableSpace);
                    }
                    else if ((strArrayLines[intIndex].Contains("#DATA_TS#")) && mblnDataTSExist)
                    {
                        // Example: when generating CreateTableSpaces.sql with mblnDataTSExist
                        // true, a line such as "CREATE TABLESPACE #DATA_TS# ..." becomes an empty
                        // line. The empty line is still written, so the output keeps the
                        // template's line count.
                        if ((File.Exists(pstrNewFile)) &&
                            (String.Equals(Path.GetFileNameWithoutExtension(pstrNewFile).ToUpper(), "CREATETABLESPACES")))
                        {
                            strArrayLines[intIndex] = "";
                        }
                        else
                        {
                            strArrayLines[intIndex] = strArrayLines[intIndex].Replace("#DATA_TS#",
                                GlobalSettings.Current.DataTableSpace);
                        }

                    }

                    // Works the same way for the temporary tablespace, using mblnDataTempTSExist
                    // and DataTempTableSpace. Lines carrying both tokens can be blanked by either
                    // check.
                    if (strArrayLines[intIndex].Contains("#DATA_TEMP_TS#") && !mblnDataTempTSExist)
                    {
                        strArrayLines[intIndex] = strArrayLines[intIndex].Replace("#DATA_TEMP_TS#",
                                GlobalSettings.Current.DataTempTableSpace);
                    }
                    else if ((strArrayLines[intIndex].Contains("#DATA_TEMP_TS#")) && mblnDataTempTSExist)
                    {
                        if ((File.Exists(pstrNewFile)) &&
                            (String.Equals(Path.GetFileNameWithoutExtension(pstrNewFile).ToUpper(), "CREATETABLESPACES")))
                        {
                            strArrayLines[intIndex] = "";
                        }
                        else
                        {
                            strArrayLines[intIndex] = strArrayLines[intIndex].Replace("#DATA_TEMP_TS#",
                                GlobalSettings.Current.DataTempTableSpace);
                        }
                    }

                    // On Oracle the default path is DefaultTableSpacePath, which
                    // SetDefaultTableSpacePath can derive from v$datafile.
                    if (strArrayLines[intIndex].Contains("#DEFAULT_PATH#"))
                    {
                        strArrayLines[intIndex] = strArrayLines[intIndex].Replace("#DEFAULT_PATH#",
                                GlobalSettings.Current.DefaultTableSpacePath);
                    }
                    if (strArrayLines[intIndex].Contains("#DATA_USER#"))
                    {
                        strArrayLines[intIndex] = strArrayLines[intIndex].Replace("#DATA_USER#",
                                GlobalSettings.Current.DatabaseUserName);
                    }
                    if (strArrayLines[intIndex].Contains("#DATA_PWD#"))
                    {
                        strArrayLines[intIndex] = strArrayLines[intIndex].Replace("#DATA_PWD#",
                                GlobalSettings.Current.DatabasePw);
                    }
                    if (strArrayLines[intIndex].Contains("#SYS_USER#"))
                    {
                        strArrayLines[intIndex] = strArrayLines[intIndex].Replace("#SYS_USER#",
                                GlobalSettings.Current.SysUserName);
                    }
                    if (strArrayLines[intIndex].Contains("#SYS_PWD#"))
                    {
                        strArrayLines[intIndex] = strArrayLines[intIndex].Replace("#SYS_PWD#",
                                GlobalSettings.Current.SysPw);
                    }
                    // Here the data source is taken straight from OracleAlias, the same value
                    // ActiveConnectionString carries.
                    if (strArrayLines[intIndex].Contains("#DATASOURCE#"))
                    {
                        strArrayLines[intIndex] = strArrayLines[intIndex].Replace("#DATASOURCE#",
                                GlobalSettings.Current.OracleAlias);
                    }
                    // "#DATA#" needs a '#' right after DATA, so it never matches inside longer
                    // tokens such as #DATA_USER# or #DATA_DUMP#. Those are handled before or after
                    // it without interference.
                    if (strArrayLines[intIndex].Contains("#DATA#"))
                    {
                        strArrayLines[intIndex] = strArrayLines[intIndex].Replace("#DATA#",
                                GlobalSettings.Current.DatabaseUserName);
                    }
                    if (strArrayLines[intIndex].Contains("#DATA_DUMP#"))
                    {
                        strArrayLines[intIndex] = strArrayLines[intIndex].Replace("#DATA_DUMP#",
                                GlobalSettings.Current.DataDumpFile);
                    }
                    if (strArrayLines[intIndex].Contains("#DATA_LOG#"))
                    {
                        // The log path is derived like #DUMP_LOG#, so it is the dump path
                        // lower-cased with ".dmp" turned into ".log". SetupOracleDB later looks
                        // for the same path to merge it.
                        strArrayLines[intIndex] = strArrayLines[intIndex].Replace("#DATA_LOG#",
                                GlobalSettings.Current.DataDumpFile.ToLower().Replace(".dmp", ".log"));
                    }
                    if (strArrayLines[intIndex].Contains("#FROM_USER_DATA#"))
                    {
                        strArrayLines[intIndex] = strArrayLines[intIndex].Replace("#FROM_USER_DATA#",
                                GetFromUser(GlobalSettings.Current.DataDumpFile));
                    }

                    #region Update MMSRegistration
                    // Environment.MachineName is the local computer's NetBIOS name, so the
                    // generated script records the machine the installer runs on.
                    if (strArrayLines[intIndex].Contains("#HOSTNAME#"))
                    {
                        strArrayLines[intIndex] = strArrayLines[intIndex].Replace("#HOSTNAME#",
                                Environment.MachineName);
                    }
                    if (strArrayLines[intIndex].Contains("#FTRVIRDIR#"))
                    {
                        strArrayLines[intIndex] = strArrayLines[intIndex].Replace("#FTRVIRDIR#",
                                GlobalSettings.Current.FTRName);
                    }
                    if (strArrayLines[intIndex].Contains("#VAULTDIR#"))
                    {
                        strArrayLines[intIndex] = strArrayLines[intIndex].Replace("#VAULTDIR#",
                                GlobalSettings.Current.MmsVaultPath);
                    }
                    #endregion

                    // This runs unconditionally. Replace returns the line unchanged when the token
                    // is absent, so the result matches the Contains-guarded checks.
                    strArrayLines[intIndex] = strArrayLines[intIndex].Replace("#DUMP_FILE#",
                                GlobalSettings.Current.DataDumpFile);

                    #region File Server Host
                    // The token is mixed case, and matching is case-sensitive, so the template
                    // must spell it exactly "#NewHostName#".
                    if (strArrayLines[intIndex].Contains("#NewHostName#"))
                    {
                        strArrayLines[intIndex] = strArrayLines[intIndex].Replace("#NewHostName#",
                                GlobalSettings.Current.MmsFileServerName);
                    }
                    #endregion

                    // Blanked lines are written too, and the output keeps the template's line
                    // order.
                    objWriter.WriteLine(strArrayLines[intIndex]);
                    intIndex++;
                }

                objWriter.Close();
            }
            catch (FileNotFoundException ex)
            {
                ShowErrorMessage(METHOD_NAME, ex);
                blnOk = false;
            }
            catch (Exception ex)
            {
                ShowErrorMessage(METHOD_NAME, ex);
                blnOk = false;
            }
            finally
            {
                objReader = null;
                objWriter = null;
                strArrayLines = null;
            }

            return blnOk;
        }


        /// <summary>
        /// Use import for new oracle db
        /// </summary>
        /// <returns></returns>
        private static bool ImportOracleDB()
        {
            const string METHOD_NAME = "{0} in ImportOracleDB in SpfDatabaseManager";

            bool blnOk = true;
            try
            {
                // Templates and their generated scripts live side by side in this directory, and
                // the batch runs with it as its working directory.
                string strScriptDir = Commons.DatabaseScripts;

                // If generation fails, CreateOracleScriptFile has already shown its own box. The
                // exception thrown here then shows a second one, for example
                // "<dir>\ImportOracle.bat in ImportOracleDB in SpfDatabaseManager".
                if (!CreateOracleScriptFile(strScriptDir + "\\Template_ImportOracle.bat", 
                                            strScriptDir + "\\ImportOracle.bat"))
                {
                    throw new Exception(strScriptDir + "\\ImportOracle.bat");
                }

                // No window style is set, so the batch window is visible, unlike the setup methods
                // that hide it. The exit code is not read, so true means only that the script was
                // written and the process ended.
                Process pro = new Process();
                pro.StartInfo.WorkingDirectory = strScriptDir;
                pro.StartInfo.FileName = strScriptDir + "\\ImportOracle.bat";
                pro.Start();
                pro.WaitForExit();
            }
            catch (Exception ex)
            {
                ShowErrorMessage(METHOD_NAME, ex);
                blnOk = false;
            }
            finally
            {
            }
            
            return blnOk;
        }


        /// <summary>
        /// Create script for new sql server db
        /// </summary>
        /// <param name="pstrTemplateFile"></param>
        /// <param name="pstrNewFile"></param>
        /// <returns></returns>
        private static bool CreateSQLScriptFile_imp(string pstrTemplateFile, string pstrNewFile)
        {
            // This generator fills the #SYS_PWD#, #USER_ID#, #DATA_DB#, #MDF_PATH# and #LDF_PATH#
            // tokens. The SQL Server server name is taken from OracleAlias, because that one
            // setting holds the data source for both database kinds.
            const string METHOD_NAME = "{0} in CreateSQLScriptFile in SpfDatabaseManager";

            StreamReader objReader;
            StreamWriter objWriter;
            string[] strArrayLines = new string[10000];
            int intIndex = 0;
            int intLastIndex = 0;

            bool blnOk = true;
            try
            {
                if (!File.Exists(pstrTemplateFile))
                {
                    throw new FileNotFoundException();
                }

                objReader = File.OpenText(pstrTemplateFile);
                while (objReader.Peek() != -1)
                {
                    strArrayLines[intIndex] = objReader.ReadLine();
                    intIndex++;
                }

                objReader.Close();

                objWriter = File.CreateText(pstrNewFile);

                intLastIndex = intIndex;
                intIndex = 0;
                while (intIndex < intLastIndex)
                {
                    if (strArrayLines[intIndex].Contains("#SYS_USER#"))
                    {
                        strArrayLines[intIndex] = strArrayLines[intIndex].Replace("#SYS_USER#",
                                GlobalSettings.Current.SysUserName);
                    }
                    if (strArrayLines[intIndex].Contains("#SYS_PWD#"))
                    {
                        strArrayLines[intIndex] = strArrayLines[intIndex].Replace("#SYS_PWD#",
                                GlobalSettings.Current.SysPw);
                    }
                    if (strArrayLines[intIndex].Contains("#DATASOURCE#"))
                    {
                        strArrayLines[intIndex] = strArrayLines[intIndex].Replace("#DATASOURCE#",
                                GlobalSettings.Current.OracleAlias);
                    }
                    if (strArrayLines[intIndex].Contains("#USER_ID#"))
                    {
                        strArrayLines[intIndex] = strArrayLines[intIndex].Replace("#USER_ID#",
                                GlobalSettings.Current.DatabaseUserName);
                    }
                    if (strArrayLines[intIndex].Contains("#DATA_DB#"))
                    {
                        strArrayLines[intIndex] = strArrayLines[intIndex].Replace("#DATA_DB#",
                                GlobalSettings.Current.DatabaseName);
                    }
                    if (strArrayLines[intIndex].Contains("#DUMP_FILE#"))
                    {
                        strArrayLines[intIndex] = strArrayLines[intIndex].Replace("#DUMP_FILE#",
                                GlobalSettings.Current.DataDumpFile);
                    }
                    if (strArrayLines[intIndex].Contains("#FROM_USER#"))
                    {
                        strArrayLines[intIndex] = strArrayLines[intIndex].Replace("#FROM_USER#",
                                GetFromUser(GlobalSettings.Current.DataDumpFile));
                    }
                    // MDFPath and LDFPath are empty unless a caller has assigned them before
                    // generation.
                    if (strArrayLines[intIndex].Contains("#MDF_PATH#"))
                    {
                        strArrayLines[intIndex] = strArrayLines[intIndex].Replace("#MDF_PATH#", 
                            MDFPath);
                    }
                    if (strArrayLines[intIndex].Contains("#LDF_PATH#"))
                    {
                        strArrayLines[intIndex] = strArrayLines[intIndex].Replace("#LDF_PATH#",
                            LDFPath);
                    }
                    objWriter.WriteLine(strArrayLines[intIndex]);
                    intIndex++;
                }

                objWriter.Close();
            }
            catch (FileNotFoundException ex)
            {
                ShowErrorMessage(METHOD_NAME, ex);
                blnOk = false;
            }
            catch (Exception ex)
            {
                ShowErrorMessage(METHOD_NAME, ex);
                blnOk = false;
            }
            finally
            {
                objReader = null;
                objWriter = null;
                strArrayLines = null;
            }

            return blnOk;
        }

        /// <summary>
        /// Create Script for new sql server db
        /// </summary>
        /// <param name="pstrTemplateFile"></param>
        /// <param name="pstrNewFile"></param>
        /// <returns></returns>
        private static bool CreateSQLScriptFile(string pstrTemplateFile, string pstrNewFile)
        {
            // This is the generator every SQL Server setup, import and vault script goes through.
            // It uses the same read-all, replace, write-all pass and the same 10000-line limit as
            // the other generators.
            const string METHOD_NAME = "{0} in CreateSQLScriptFile in SpfDatabaseManager";

            StreamReader objReader;
            StreamWriter objWriter;
            string[] strArrayLines = new string[10000];
            int intIndex = 0;
            int intLastIndex = 0;

            bool blnOk = true;
            try
            {
                if (!File.Exists(pstrTemplateFile))
                {
                    throw new FileNotFoundException();
                }

                objReader = File.OpenText(pstrTemplateFile);
                while (objReader.Peek() != -1)
                {
                    strArrayLines[intIndex] = objReader.ReadLine();
                    intIndex++;
                }

                objReader.Close();

                objWriter = File.CreateText(pstrNewFile);

                intLastIndex = intIndex;
                intIndex = 0;
                while (intIndex < intLastIndex)
                {
                    // The Windows-authentication rewrite must run before the general #SYS_USER#
                    // and #SYS_PASS# replacements. Otherwise those tokens would already hold names
                    // and the "-U#SYS_USER#" pattern would no longer match. Example:
                    // "-S#DATASOURCE# -U#SYS_USER# -P#SYS_PASS#" becomes "-S<server>  -E" with
                    // Windows authentication, and "-S<server> -U<SysUserName> -P<SysPw>" without
                    // it.
                    if (GlobalSettings.Current.IsUseWindowsAuth)
                    {
                        //windows authentication = true, this is for localhost only
                        if (strArrayLines[intIndex].Contains("-U#SYS_USER#"))
                        {
                            // The flag and its token are removed together, leaving no user
                            // argument on the command line.
                            strArrayLines[intIndex] = strArrayLines[intIndex].Replace("-U#SYS_USER#", "");
                        }
                        if (strArrayLines[intIndex].Contains("-P#SYS_PASS#"))
                        {
                            // The password flag and its token are swapped for "-E" as a single
                            // unit, so no password reaches the generated line.
                            strArrayLines[intIndex] = strArrayLines[intIndex].Replace("-P#SYS_PASS#", "-E");
                        }
                    }
                    if (strArrayLines[intIndex].Contains("#DATA_DB#"))
                    {
                        strArrayLines[intIndex] = strArrayLines[intIndex].Replace("#DATA_DB#",
                                GlobalSettings.Current.DatabaseName);
                    }
                    if (strArrayLines[intIndex].Contains("#DATA_USER#"))
                    {
                        strArrayLines[intIndex] = strArrayLines[intIndex].Replace("#DATA_USER#",
                                GlobalSettings.Current.DatabaseUserName);
                    }
                    if (strArrayLines[intIndex].Contains("#DATA_PWD#"))
                    {
                        strArrayLines[intIndex] = strArrayLines[intIndex].Replace("#DATA_PWD#",
                                GlobalSettings.Current.DatabasePw);
                    }
                    if (strArrayLines[intIndex].Contains("#DATA_DUMP#"))
                    {
                        strArrayLines[intIndex] = strArrayLines[intIndex].Replace("#DATA_DUMP#",
                                GlobalSettings.Current.DataDumpFile);
                    }
                    // With Windows authentication these replacements only affect tokens not
                    // written as "-U#SYS_USER#" or "-P#SYS_PASS#", such as ones used elsewhere in
                    // a script.
                    if (strArrayLines[intIndex].Contains("#SYS_USER#"))
                    {
                        strArrayLines[intIndex] = strArrayLines[intIndex].Replace("#SYS_USER#",
                                GlobalSettings.Current.SysUserName);
                    }
                    if (strArrayLines[intIndex].Contains("#SYS_PASS#"))
                    {
                        strArrayLines[intIndex] = strArrayLines[intIndex].Replace("#SYS_PASS#",
                                GlobalSettings.Current.SysPw);
                    }
                    // OracleAlias serves as the SQL Server instance name here, as it does in
                    // WriteConfigFile.
                    if (strArrayLines[intIndex].Contains("#DATASOURCE#"))
                    {
                        strArrayLines[intIndex] = strArrayLines[intIndex].Replace("#DATASOURCE#",
                                GlobalSettings.Current.OracleAlias);
                    }
                    // On SQL Server the default path is DefaultDataFilePath, which
                    // SetDefaultSQLDataFilePath derives from the master database file location.
                    if (strArrayLines[intIndex].Contains("#DEFAULT_PATH#"))
                    {
                        strArrayLines[intIndex] = strArrayLines[intIndex].Replace("#DEFAULT_PATH#",
                                GlobalSettings.Current.DefaultDataFilePath);
                    }
                    if (strArrayLines[intIndex].Contains("#FROM_USER#"))
                    {
                        strArrayLines[intIndex] = strArrayLines[intIndex].Replace("#FROM_USER#",
                                GetFromUser(GlobalSettings.Current.DataDumpFile));
                    }

                    #region Update MMSRegistration
                    if (strArrayLines[intIndex].Contains("#HOSTNAME#"))
                    {
                        strArrayLines[intIndex] = strArrayLines[intIndex].Replace("#HOSTNAME#",
                                Environment.MachineName);
                    }
                    if (strArrayLines[intIndex].Contains("#FTRVIRDIR#"))
                    {
                        strArrayLines[intIndex] = strArrayLines[intIndex].Replace("#FTRVIRDIR#",
                                GlobalSettings.Current.FTRName);
                    }
                    if (strArrayLines[intIndex].Contains("#VAULTDIR#"))
                    {
                        strArrayLines[intIndex] = strArrayLines[intIndex].Replace("#VAULTDIR#",
                                GlobalSettings.Current.MmsVaultPath);
                    }
                    #endregion

                    #region File Server Host
                    if (strArrayLines[intIndex].Contains("#NewHostName#"))
                    {
                        strArrayLines[intIndex] = strArrayLines[intIndex].Replace("#NewHostName#",
                                GlobalSettings.Current.MmsFileServerName);
                    }
                    #endregion
                    
                    objWriter.WriteLine(strArrayLines[intIndex]);
                    intIndex++;
                }

                objWriter.Close();
            }
            catch (FileNotFoundException ex)
            {
                ShowErrorMessage(METHOD_NAME, ex);
                blnOk = false;
            }
            catch (Exception ex)
            {
                ShowErrorMessage(METHOD_NAME, ex);
                blnOk = false;
            }
            finally
            {
                objReader = null;
                objWriter = null;
                strArrayLines = null;
            }

            return blnOk;
        }


        /// <summary>
        /// Use import for new sql server db
        /// </summary>
        /// <returns></returns>
        private static bool ImportSQLDB()
        {
            const string METHOD_NAME = "{0} in ImportSQLDB in SpfDatabaseManager";

            bool blnOk = true;
            try
            {
                // Both the batch and the SQL file are generated before anything runs. A failure on
                // the batch skips the SQL file and the run, and the method returns false.
                string strScriptDir = Commons.DatabaseScripts;

                if (!CreateSQLScriptFile(strScriptDir + "\\Template_ImportSQL.bat", 
                                            strScriptDir + "\\ImportSQL.bat"))
                {
                    throw new Exception(strScriptDir + "\\ImportSQL.bat");
                }

                if (!CreateSQLScriptFile(strScriptDir + "\\Template_ImportSQL.sql", 
                                            strScriptDir +"\\ImportSQL.sql"))
                {
                    throw new Exception(strScriptDir + "\\ImportSQL.sql");
                }

                // As in ImportOracleDB, the window is not hidden and the exit code is not read, so
                // success means only that the batch ran to its end.
                Process pro = new Process();
                pro.StartInfo.WorkingDirectory = strScriptDir;
                pro.StartInfo.FileName = strScriptDir + "\\ImportSQL.bat";
                pro.Start();
                pro.WaitForExit();
            }
            catch (Exception ex)
            {
                ShowErrorMessage(METHOD_NAME, ex);
                blnOk = false;
            }
            finally
            {
            }

            return blnOk;
        }


        /// <summary>
        /// Import DB based on dbase dump file
        /// The dump file should be in local or unc directory format
        /// </summary>
        public static bool ImportDumpFile()
        {
            const string METHOD_NAME = "{0} in CreateSQLScriptFile in SpfDatabaseManager";

            string strConnectionString = "";

            bool blnOk = true;
            try
            {
                // The shared SPFAppServer.config must exist before any import starts. If it is
                // missing, FileNotFoundException skips both imports and the method returns false.
                string strWebConfig = Path.Combine(Commons.SPFSharedSettingsPath, "SPFAppServer.config");
                if (!File.Exists(strWebConfig))
                {
                    throw new FileNotFoundException();
                }

                // The connection string is read from the first <add> entry of that file. The
                // branch that follows depends only on IsOracle.
                GetConnectionString(strWebConfig, out strConnectionString); 
                if (GlobalSettings.Current.IsOracle)
                {                    
                    // The import's own result is returned.
                    blnOk = ImportOracleDB();
                }
                else
                {
                    blnOk = ImportSQLDB();
                }
            }
            catch (Exception ex)
            {
                ShowErrorMessage(METHOD_NAME, ex);
                blnOk = false;
            }

            return blnOk;
        }

        /// <summary>
        /// Check for valid tablespace in db before creating new site
        /// </summary>
        /// <param name="pstrTableSpaceName"></param>
        /// <param name="pstrTableSpaceType"></param>
        /// <returns></returns>
        public static bool DoesTableSpaceExist(string pstrTableSpaceName, string pstrTableSpaceType = "")
        {
            const string METHOD_NAME = "{0} in DoesTableSpaceExist in SpfDatabaseManager";

            List<string> arResult = new List<string>();
            bool blnExist = false;

            try
            {
                // The type is matched ignoring case, so "temp" or "Temp" selects the temporary
                // list. The default empty string selects the permanent list.
                if (String.Equals(pstrTableSpaceType.ToUpper(), "TEMP", StringComparison.InvariantCultureIgnoreCase))
                {
                    arResult = GetTempTableSpaces();
                }
                else
                {
                    arResult = GetTableSpaces();
                }

                // An empty list, which is also what a failed query yields, leaves the result
                // false.
                if (arResult.Count > 0)
                {
                    foreach (string strItem in arResult)
                    {
                        // Both sides are upper-cased and then compared ignoring case, so USERS,
                        // Users and users all match one another.
                        if (String.Equals(strItem.ToUpperInvariant(), 
                                            pstrTableSpaceName.ToUpperInvariant(), 
                                            StringComparison.InvariantCultureIgnoreCase))
                        {
                            blnExist = true;
                            break;
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // Query failures are reported and absorbed in the helpers below, which return an
                // empty list. The rethrow covers errors raised in this method itself, such as a
                // null name or type, and callers catch it in their own handlers.
                ShowErrorMessage(METHOD_NAME, ex);
                blnExist = false;

                throw;
            }

            return blnExist;
        }

        /// <summary>
        /// Combine import and site creation logs together, for reference
        /// </summary>
        /// <param name="pstrDBCreationLog"></param>
        /// <param name="pstrImportLog"></param>
        /// <returns></returns>
        private static bool CombineLogFiles(string pstrDBCreationLog, string pstrImportLog)
        {
            const string METHOD_NAME = "{0} in CombineLogFiles in SpfDatabaseManager";

            StreamReader objReader; //Import Log
            StreamWriter objWriter; //DB Creation Log

            bool blnOk = true;
            try
            {
                // AppendText creates the creation log if it is missing and otherwise adds to its
                // end. The import log is copied line by line and left unchanged. A missing import
                // log throws, shows a message and returns false, so callers check that both files
                // exist first.
                objReader = File.OpenText(pstrImportLog);
                objWriter = File.AppendText(pstrDBCreationLog);
                while (objReader.Peek() != -1)
                {
                    objWriter.WriteLine(objReader.ReadLine());
                }

                objReader.Close();
                objWriter.Close();
            }
            catch (Exception ex)
            {
                ShowErrorMessage(METHOD_NAME, ex);
                blnOk = false;
            }
            finally
            {
                objReader = null;
                objWriter = null;
            }

            return blnOk;
        }

        /// <summary>
        /// Run scripts to create new site for Oracle database
        /// </summary>
        /// <returns></returns>
        public static bool SetupOracleDB()
        {
            const string METHOD_NAME = "{0} in SetupOracleDB in SpfDatabaseManager";

            bool blnOk = true;
            try
            {
                string strScriptDir = Commons.DatabaseScripts;

                // The flags are refreshed on each run so CreateTableSpaces.sql matches the
                // database's current state. The queries need connOracle from a successful
                // TestConnectOracle. Without it the lists come back empty, both flags are false,
                // and every tablespace line is kept.
                mblnDataTSExist = SpfDatabaseManager.DoesTableSpaceExist(GlobalSettings.Current.DataTableSpace);
                mblnDataTempTSExist = SpfDatabaseManager.DoesTableSpaceExist(GlobalSettings.Current.DataTempTableSpace, "TEMP");

                // Scripts are generated in order: tablespaces, users, then the batch. The first
                // failure throws, so the batch never runs with stale or missing scripts.
                if (!CreateOracleScriptFile(strScriptDir + "\\Template_CreateTableSpaces.sql", 
                                            strScriptDir + "\\CreateTableSpaces.sql"))
                {
                    throw new Exception(strScriptDir + "\\CreateTableSpaces.sql");
                }

                if (!CreateOracleScriptFile(strScriptDir + "\\Template_CreateUsers.sql", 
                                            strScriptDir + "\\CreateUsers.sql"))
                {
                    throw new Exception(strScriptDir + "\\CreateUsers.sql");
                }

                if (!CreateOracleScriptFile(strScriptDir + "\\Template_NewSiteOracle.bat", 
                                            strScriptDir + "\\NewSiteOracle.bat"))
                {
                    throw new Exception(strScriptDir + "\\NewSiteOracle.bat");
                }

                Process pro = new Process();
                // The window is hidden. The argument text passes a redirection to the creation
                // log, and that path must have been set earlier by DatabaseSetup.
                pro.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                pro.StartInfo.WorkingDirectory = strScriptDir;
                pro.StartInfo.FileName = strScriptDir + "\\NewSiteOracle.bat";
                // Example: with mstrDBCreationLog "C:\Inst\MMS_DATA_dmp\DBCreation<stamp>.log",
                // Arguments becomes ` > "C:\Inst\MMS_DATA_dmp\DBCreation<stamp>.log"`. If the path
                // is still empty, File.Exists("") below is false and nothing is merged.
                pro.StartInfo.Arguments = " > \"" + mstrDBCreationLog + "\"";
                pro.Start();
                pro.WaitForExit();


                // The import log is the dump path lower-cased with ".dmp" turned into ".log", the
                // same value the #DATA_LOG# token gives the scripts. It is appended only when both
                // it and the creation log exist.
                if (System.IO.File.Exists(mstrDBCreationLog) && System.IO.File.Exists(GlobalSettings.Current.DataDumpFile.ToLower().Replace(".dmp", ".log")))
                {
                    SpfDatabaseManager.CombineLogFiles(mstrDBCreationLog, GlobalSettings.Current.DataDumpFile.ToLower().Replace(".dmp", ".log"));
                }
            }
            catch (Exception ex)
            {
                ShowErrorMessage(METHOD_NAME, ex);
                blnOk = false;
            }
            finally
            {
            }

            return blnOk;
        }

        /// <summary>
        /// Run scripts to create new site for Oracle database
        /// </summary>
        /// <returns></returns>
        public static bool SetupOracleQdasDB()
        {
            bool blnOk = true;
            try
            {
                string strScriptDir = Commons.DatabaseScripts;

                // The flags are queried again because this run generates its own scripts, which
                // may reference the same tablespaces.
                mblnDataTSExist = SpfDatabaseManager.DoesTableSpaceExist(GlobalSettings.Current.DataTableSpace);
                mblnDataTempTSExist = SpfDatabaseManager.DoesTableSpaceExist(GlobalSettings.Current.DataTempTableSpace, "TEMP");

                // The database script, the tables script and the batch are generated in that
                // order. A failure throws before the batch starts.
                if (!CreateOracleScriptFile(strScriptDir + "\\Template_CreateQdasDB.sql", strScriptDir + "\\CreateQdasDB.sql"))
                {
                    throw new Exception(strScriptDir + "\\CreateQdasDB.sql");
                }

                if (!CreateOracleScriptFile(strScriptDir + "\\Template_CreateQdasTables.sql", strScriptDir + "\\CreateQdasTables.sql"))
                {
                    throw new Exception(strScriptDir + "\\CreateQdasTables.sql");
                }

                if (!CreateOracleScriptFile(strScriptDir + "\\Template_NewSiteQdasOracle.bat", strScriptDir + "\\NewSiteQdasOracle.bat"))
                {
                    throw new Exception(strScriptDir + "\\NewSiteQdasOracle.bat");
                }

                Process pro = new Process();
                pro.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                pro.StartInfo.WorkingDirectory = strScriptDir;
                pro.StartInfo.FileName = strScriptDir + "\\NewSiteQdasOracle.bat";
                pro.StartInfo.Arguments = " > \"" + mstrDBCreationLog + "\"";
                pro.Start();
                pro.WaitForExit();


                // This is the same dump-log merge as in SetupOracleDB. When DatabaseSetup runs
                // both Oracle steps, the dump log is appended to the creation log once by each.
                if (System.IO.File.Exists(mstrDBCreationLog) && System.IO.File.Exists(GlobalSettings.Current.DataDumpFile.ToLower().Replace(".dmp", ".log")))
                {
                    SpfDatabaseManager.CombineLogFiles(mstrDBCreationLog, GlobalSettings.Current.DataDumpFile.ToLower().Replace(".dmp", ".log"));
                }
            }
            catch (Exception ex)
            {
                // This text has no {0}, so ShowErrorMessage's formatting leaves it unchanged and
                // the box does not include the exception message.
                ShowErrorMessage("Error in SetupOracleQdasDB in SpfDatabaseManager", ex);
                blnOk = false;
            }
            finally
            {
            }

            return blnOk;
        }

        /// <summary>
        /// Run scripts to create new site for SQL Server db
        /// </summary>
        /// <returns></returns>
        public static bool SetupSQLServerDB()
        {
            const string METHOD_NAME = "{0} in SetupSQLServerDB in SpfDatabaseManager";

            bool blnOk = true;
            try
            {
                string strScriptDir = Commons.DatabaseScripts;

                // Four files are generated in order: database, login, dump import, then the batch.
                // The first failure throws before the batch runs.
                if (!CreateSQLScriptFile(strScriptDir + "\\Template_CreateDBSQL.sql", 
                                            strScriptDir + "\\CreateDBSQL.sql"))
                {
                    throw new Exception(strScriptDir + "\\CreateDBSQL.sql");
                }

                if (!CreateSQLScriptFile(strScriptDir + "\\Template_CreateLoginSQL.sql", 
                                            strScriptDir + "\\CreateLoginSQL.sql"))
                {
                    throw new Exception(strScriptDir + "\\CreateLoginSQL.sql");
                }

                if (!CreateSQLScriptFile(strScriptDir + "\\Template_ImportDumpSQL.sql", 
                                            strScriptDir + "\\ImportDumpSQL.sql"))
                {
                    throw new Exception(strScriptDir + "\\ImportDumpSQL.sql");
                }
                
                if (!CreateSQLScriptFile(strScriptDir + "\\Template_NewSiteSQL.bat", 
                                            strScriptDir + "\\NewSiteSQL.bat"))
                {
                    throw new Exception(strScriptDir + "\\NewSiteSQL.bat");
                }

                // The batch runs hidden with its output redirected to the creation log, like the
                // Oracle path. Its exit code is not read.
                Process pro = new Process();
                pro.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                pro.StartInfo.WorkingDirectory = strScriptDir;
                pro.StartInfo.FileName = strScriptDir + "\\NewSiteSQL.bat";
                pro.StartInfo.Arguments = " > \"" + mstrDBCreationLog + "\"";
                pro.Start();
                pro.WaitForExit();

                // The per-script logs are written in the script directory. Each one that exists is
                // appended to the creation log, in the order create database, create login, import
                // dump.
                if (System.IO.File.Exists(mstrDBCreationLog) && System.IO.File.Exists(strScriptDir + "\\CreateDBSQL.log"))
                {
                    SpfDatabaseManager.CombineLogFiles(mstrDBCreationLog, strScriptDir + "\\CreateDBSQL.log");
                }
                if (System.IO.File.Exists(mstrDBCreationLog) && System.IO.File.Exists(strScriptDir + "\\CreateLoginSQL.log"))
                {
                    SpfDatabaseManager.CombineLogFiles(mstrDBCreationLog, strScriptDir + "\\CreateLoginSQL.log");
                }
                if (System.IO.File.Exists(mstrDBCreationLog) && System.IO.File.Exists(strScriptDir + "\\ImportDumpSQL.log"))
                {
                    SpfDatabaseManager.CombineLogFiles(mstrDBCreationLog, strScriptDir + "\\ImportDumpSQL.log");
                }
            }
            catch (Exception ex)
            {
                ShowErrorMessage(METHOD_NAME, ex);
                blnOk = false;
            }
            finally
            {
            }

            return blnOk;
        }

        /// <summary>
        /// Run scripts to create new site for SQL Server db
        /// </summary>
        /// <returns></returns>
        public static bool SetupSQLServerQdasDB()
        {
            bool blnOk = true;
            try
            {
                string strScriptDir = Commons.DatabaseScripts;

                // Only the database script and the batch are generated for this step.
                if (!CreateSQLScriptFile(strScriptDir + "\\Template_CreateQdasDBSQL.sql", 
                                            strScriptDir + "\\CreateQdasDBSQL.sql"))
                {
                    throw new Exception(strScriptDir + "\\Template_CreateQdasDBSQL.sql");
                }

                if (!CreateSQLScriptFile(strScriptDir + "\\Template_NewSiteQdasSQL.bat", strScriptDir + "\\NewSiteQdasSQL.bat"))
                {
                    throw new Exception(strScriptDir + "\\NewSiteQdasSQL.bat");
                }

                Process pro = new Process();
                pro.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                pro.StartInfo.WorkingDirectory = strScriptDir;
                pro.StartInfo.FileName = strScriptDir + "\\NewSiteQdasSQL.bat";
                pro.StartInfo.Arguments = " > \"" + mstrDBCreationLog + "\"";
                pro.Start();
                pro.WaitForExit();

                // Only the database-creation log of this step is merged. When DatabaseSetup runs
                // both SQL Server steps, it lands after the main step's logs.
                if (System.IO.File.Exists(mstrDBCreationLog) && System.IO.File.Exists(strScriptDir + "\\CreateQdasDBSQL.log"))
                {
                    SpfDatabaseManager.CombineLogFiles(mstrDBCreationLog, strScriptDir + "\\CreateQdasDBSQL.log");
                }
            }
            catch (Exception ex)
            {
                ShowErrorMessage("Error in SetupSQLServerQdasDB in SpfDatabaseManager", ex);
                blnOk = false;
            }
            finally
            {
            }

            return blnOk;
        }

        /// <summary>
        /// Wrapper for creating db based on selected database type
        /// </summary>
        /// <returns></returns>
        public static bool DatabaseSetup()
        {
            const string METHOD_NAME = "{0} in DatabaseSetup in SpfDatabaseManager";

            bool blnOk = true;
            try
            {
                // Derived name example: the time is hours and minutes on the 24-hour clock, so
                // 10:45 PM gives "22.45". Slashes in the short date become dots. The result looks
                // like "DBCreation<date>_22.45.log".
                string strLogNow = System.DateTime.Now.ToString("HH:mm");
                // ToShortDateString depends on the current culture, and only '/' is replaced. A
                // date written with '.' or '-' keeps those characters in the file name.
                string strNowDT = System.DateTime.Now.ToShortDateString().Replace("/", ".") + "_" 
                                 + strLogNow.Replace(":", "."); 
                // Example: with SPFInstallDir "C:\Inst" on Oracle, DefaultLogPath is
                // "C:\Inst\MMS_DATA_dmp", so the log becomes
                // "C:\Inst\MMS_DATA_dmp\DBCreation<date>_22.45.log". Two runs in the same minute
                // share one name.
                mstrDBCreationLog = DefaultLogPath + "\\DBCreation" + strNowDT + ".log";
                // The folder is created before any batch runs, so the redirect target's directory
                // exists when the batch starts.
                if (!System.IO.Directory.Exists(DefaultLogPath))
                {
                    System.IO.Directory.CreateDirectory(DefaultLogPath);
                }
                
                // The Qdas database is set up only after the main database succeeds. A failed
                // first step skips the second.
                if (GlobalSettings.Current.IsOracle)
                {
                    if (!SetupOracleDB())
                    {
                        // The inner method has already shown its own message. This parameterless
                        // exception adds a second box carrying only the default exception text.
                        throw new Exception();
                    }
                    if (!SetupOracleQdasDB())
                    {
                        throw new Exception();
                    }
                }
                else
                {
                    if (!SetupSQLServerDB())
                    {
                        throw new Exception();
                    }
                    if(!SetupSQLServerQdasDB())
                    {
                        throw new Exception();
                    }
                }
            }
            catch (Exception ex)
            {
                ShowErrorMessage(METHOD_NAME, ex);
                blnOk = false;
            }

            return blnOk;
        }

        /// <summary>
        /// Regenerates the vault-update scripts for the selected database kind and runs the
        /// matching batch with its output redirected to a separate UpdateVaults log. Nothing is
        /// merged into that log afterwards.
        /// </summary>
        public static bool UpdateVaultSettings()
        {
            const string METHOD_NAME = "{0} in UpdateVaultSettings in SpfDatabaseManager";

            Process pro;
            bool blnOk = true;
            try
            {
                string strLogNow = System.DateTime.Now.ToString("HH:mm");
                string strNowDT = System.DateTime.Now.ToShortDateString().Replace("/", ".") + "_"
                                 + strLogNow.Replace(":", ".");
                // This overwrites the shared creation-log path. Any setup method called later
                // without DatabaseSetup would redirect into this UpdateVaults log.
                mstrDBCreationLog = DefaultLogPath + "\\UpdateVaults" + strNowDT + ".log";
                if (!System.IO.Directory.Exists(DefaultLogPath))
                {
                    System.IO.Directory.CreateDirectory(DefaultLogPath);
                }

                string strScriptDir = Commons.DatabaseScripts;
                // The process is set up before the branch, and each branch only sets FileName. A
                // failure in either branch throws before Start, so no batch runs.
                pro = new Process();
                pro.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                pro.StartInfo.WorkingDirectory = strScriptDir;
                pro.StartInfo.Arguments = " > \"" + mstrDBCreationLog + "\"";

                if (GlobalSettings.Current.IsOracle)
                {
                    // The tablespace flags are not refreshed here. They only change
                    // CreateTableSpaces output, so the vault scripts get plain token replacement.
                    if (!CreateOracleScriptFile(strScriptDir + "\\Template_UpdateVaults.sql",
                                                    strScriptDir + "\\UpdateVaults.sql"))
                    {
                        throw new Exception(strScriptDir + "\\UpdateVaults.sql");
                    }
                    if (!CreateOracleScriptFile(strScriptDir + "\\Template_UpdateVaultsOracle.bat",
                                                    strScriptDir + "\\UpdateVaultsOracle.bat"))
                    {
                        throw new Exception(strScriptDir + "\\UpdateVaultsOracle.bat");
                    }
                    pro.StartInfo.FileName = strScriptDir + "\\UpdateVaultsOracle.bat";
                }
                else
                {
                    // On SQL Server the scripts go through CreateSQLScriptFile, so the
                    // Windows-authentication rewrite applies to this batch as well.
                    if (!CreateSQLScriptFile(strScriptDir + "\\Template_UpdateVaults_SQL.sql",
                                                    strScriptDir + "\\UpdateVaults_SQL.sql"))
                    {
                        throw new Exception(strScriptDir + "\\UpdateVaults_SQL.sql");
                    }
                    if (!CreateSQLScriptFile(strScriptDir + "\\Template_UpdateVaultsSQL.bat",
                                                    strScriptDir + "\\UpdateVaultsSQL.bat"))
                    {
                        throw new Exception(strScriptDir + "\\UpdateVaultsSQL.bat");
                    }
                    pro.StartInfo.FileName = strScriptDir + "\\UpdateVaultsSQL.bat";
                }
                
                pro.Start();
                pro.WaitForExit();
            }
            catch (Exception ex)
            {
                ShowErrorMessage(METHOD_NAME, ex);
                blnOk = false;
            }
            finally
            {
                pro = null;
            }

            return blnOk;
        }

        /// <summary>
        /// License-server setup for Oracle. The tablespace flags are refreshed first for the same
        /// reason as in SetupOracleDB. As in the site setup, the batch writes to the creation log,
        /// and its per-script logs are merged into it afterwards.
        /// </summary>
        private static bool SetupLicSrvOracleDB()
        {
            const string METHOD_NAME = "{0} in SetupOracleDB_SPFSites in SpfDatabaseManager";

            bool blnOk = true;
            try
            {
                string strScriptDir = Commons.DatabaseScripts;
                // The queries use connOracle, which must come from an earlier successful
                // TestConnectOracle.
                mblnDataTSExist = SpfDatabaseManager.DoesTableSpaceExist(GlobalSettings.Current.DataTableSpace);
                mblnDataTempTSExist = SpfDatabaseManager.DoesTableSpaceExist(GlobalSettings.Current.DataTempTableSpace, "TEMP");

                if (!CreateOracleScriptFile(strScriptDir + "\\Template_CreateTableSpaces.sql",
                                            strScriptDir + "\\CreateTableSpaces.sql"))
                {
                    throw new Exception(strScriptDir + "\\CreateTableSpaces.sql");
                }

                if (!CreateOracleScriptFile(strScriptDir + "\\Template_CreateUsers.sql",
                                            strScriptDir + "\\CreateUsers.sql"))
                {
                    throw new Exception(strScriptDir + "\\CreateUsers.sql");
                }

                // Besides the tablespace and user scripts shared with the site setup, this path
                // generates the license tables script, then the batch that runs them.
                if (!CreateOracleScriptFile(strScriptDir + "\\Template_SPLMDbaseTablesOracle.sql",
                                            strScriptDir + "\\SPLMDbaseTablesOracle.sql"))
                {
                    throw new Exception(strScriptDir + "\\SPLMDbaseTablesOracle.sql");
                }

                if (!CreateOracleScriptFile(strScriptDir + "\\Template_NewLicenseServerOracle.bat",
                                            strScriptDir + "\\NewLicenseServerOracle.bat"))
                {
                    throw new Exception(strScriptDir + "\\NewLicenseServerOracle.bat");
                }

                Process pro = new Process();
                pro.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                pro.StartInfo.WorkingDirectory = strScriptDir;
                pro.StartInfo.FileName = strScriptDir + "\\NewLicenseServerOracle.bat";
                pro.StartInfo.Arguments = " > \"" + mstrDBCreationLog + "\"";
                pro.Start();
                pro.WaitForExit();

                // Unlike SetupOracleDB, the merged logs here are the per-script logs in the script
                // directory, not the dump log. Each is appended only when it exists.
                if (System.IO.File.Exists(mstrDBCreationLog) && 
                    System.IO.File.Exists(strScriptDir + "\\CreateTableSpaces.log"))
                {
                    SpfDatabaseManager.CombineLogFiles(mstrDBCreationLog, 
                                            strScriptDir + "\\CreateTableSpaces.log");
                }

                if (System.IO.File.Exists(mstrDBCreationLog) && 
                    System.IO.File.Exists(strScriptDir + "\\CreateUsers.log"))
                {
                    SpfDatabaseManager.CombineLogFiles(mstrDBCreationLog, 
                                            strScriptDir + "\\CreateUsers.log");
                }

                if (System.IO.File.Exists(mstrDBCreationLog) && 
                    System.IO.File.Exists(strScriptDir + "\\SPLMDbaseTablesOracle.log"))
                {
                    SpfDatabaseManager.CombineLogFiles(mstrDBCreationLog, 
                                            strScriptDir + "\\SPLMDbaseTablesOracle.log");
                }
            }
            catch (Exception ex)
            {
                ShowErrorMessage(METHOD_NAME, ex);
                blnOk = false;
            }
            finally
            {
            }
            return blnOk;
        }

        /// <summary>
        /// License-server setup for SQL Server. It generates the database, login and license tables
        /// scripts and the batch, runs the batch hidden with output redirected to the creation log,
        /// then appends each per-script log that exists.
        /// </summary>
        private static bool SetupLicSrvSQLServerDB()
        {
            const string METHOD_NAME = "{0} in SetupSQLServerDB_SPFSites in SpfDatabaseManager";

            bool blnOk = true;
            try
            {
                string strScriptDir = Commons.DatabaseScripts;

                if (!CreateSQLScriptFile(strScriptDir + "\\Template_CreateDBSQL.sql",
                                            strScriptDir + "\\CreateDBSQL.sql"))
                {
                    throw new Exception(strScriptDir + "\\CreateDBSQL.sql");
                }

                if (!CreateSQLScriptFile(strScriptDir + "\\Template_CreateLoginSQL.sql",
                                            strScriptDir + "\\CreateLoginSQL.sql"))
                {
                    throw new Exception(strScriptDir + "\\CreateLoginSQL.sql");
                }

                // The license tables script takes the place of the dump import used by
                // SetupSQLServerDB. The first two scripts come from the same templates as there.
                if (!CreateSQLScriptFile(strScriptDir + "\\Template_SPLMDbaseTablesSQL.sql",
                                            strScriptDir + "\\SPLMDbaseTablesSQL.sql"))
                {
                    throw new Exception(strScriptDir + "\\SPLMDbaseTablesSQL.sql");
                }

                if (!CreateSQLScriptFile(strScriptDir + "\\Template_NewLicenseServerSQL.bat",
                                            strScriptDir + "\\NewLicenseServerSQL.bat"))
                {
                    throw new Exception(strScriptDir + "\\NewLicenseServerSQL.bat");
                }

                Process pro = new Process();
                pro.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                pro.StartInfo.WorkingDirectory = strScriptDir;
                pro.StartInfo.FileName = strScriptDir + "\\NewLicenseServerSQL.bat";
                pro.StartInfo.Arguments = " > \"" + mstrDBCreationLog + "\"";
                pro.Start();
                pro.WaitForExit();

                // Logs are appended in the order the scripts were generated.
                if (System.IO.File.Exists(mstrDBCreationLog) && 
                    System.IO.File.Exists(strScriptDir + "\\CreateDBSQL.log"))
                {
                    SpfDatabaseManager.CombineLogFiles(mstrDBCreationLog, 
                                            strScriptDir + "\\CreateDBSQL.log");
                }
                if (System.IO.File.Exists(mstrDBCreationLog) && 
                    System.IO.File.Exists(strScriptDir + "\\CreateLoginSQL.log"))
                {
                    SpfDatabaseManager.CombineLogFiles(mstrDBCreationLog, 
                                            strScriptDir + "\\CreateLoginSQL.log");
                }
                if (System.IO.File.Exists(mstrDBCreationLog) && 
                    System.IO.File.Exists(strScriptDir + "\\SPLMDbaseTablesSQL.log"))
                {
                    SpfDatabaseManager.CombineLogFiles(mstrDBCreationLog, 
                                            strScriptDir + "\\SPLMDbaseTablesSQL.log");
                }
            }
            catch (Exception ex)
            {
                ShowErrorMessage(METHOD_NAME, ex);
                blnOk = false;
            }
            finally
            {
            }
            return blnOk;
        }

        /// <summary>
        /// Entry point for the license server. It builds its log name like DatabaseSetup.
        /// </summary>
        public static bool LicSrvDatabaseSetup()
        {
            const string METHOD_NAME = "{0} in DatabaseSetup in SpfDatabaseManager";

            bool blnOk = true;
            try
            {
                string strLogNow = System.DateTime.Now.ToString("HH:mm");
                string strNowDT = System.DateTime.Now.ToShortDateString().Replace("/", ".") + "_"
                                 + strLogNow.Replace(":", ".");
                mstrDBCreationLog = DefaultLogPath + "\\DBCreation" + strNowDT + ".log";
                if (!System.IO.Directory.Exists(DefaultLogPath))
                {
                    System.IO.Directory.CreateDirectory(DefaultLogPath);
                }
                // There is a single step per database kind, with no Qdas follow-up as in
                // DatabaseSetup.
                if (GlobalSettings.Current.IsOracle)
                {
                    if (!SetupLicSrvOracleDB())
                    {
                        throw new Exception();
                    }
                }
                else
                {
                    if (!SetupLicSrvSQLServerDB())
                    {
                        throw new Exception();
                    }
                }
            }
            catch (Exception ex)
            {
                ShowErrorMessage(METHOD_NAME, ex);
                blnOk = false;
            }

            return blnOk;
        }

        #endregion
        #region Test Connection to DB
        /// <summary>
        /// Test connection to oracle database using given connection string
        /// </summary>
        /// <param name="connString"></param>
        /// <returns></returns>
        public static bool TestConnectOracle(string connString)
        {
            const string METHOD_NAME = "{0} in TestConnectOracle in SpfDatabaseManager";

            bool blnConnect = false;
            try
            {
                // The connection of an earlier test is closed before it is replaced.
                if (connOracle != null)
                {
                    connOracle.Close();
                }
                // The opened connection stays in the static field after the test. ExecuteSQLReader
                // runs every later Oracle query on it, so the string passed here decides which
                // database those queries see.
                connOracle = new OracleConnection(connString);
                connOracle.Open();
                // A failed Open throws instead of returning, so this test mostly confirms success.
                // The catch reports the failure and returns false.
                if (connOracle.State == ConnectionState.Open)
                {
                    blnConnect = true;
                }
            }
            catch (Exception ex)
            {
                ShowErrorMessage(METHOD_NAME, ex);
                blnConnect = false;
            }

            return blnConnect;
        }

        /// <summary>
        /// Test connection to sql server database using given connection string
        /// </summary>
        /// <param name="connString"></param>
        /// <returns></returns>
        public static bool TestConnectSqlServer(string connString)
        {
            const string METHOD_NAME = "{0} in TestConnectSqlServer in SpfDatabaseManager";

            bool blnConnect = false;
            try
            {
                // The connection of an earlier test is closed before it is replaced.
                if (connSql != null)
                {
                    connSql.Close();
                }
                // As with Oracle, the open connection is kept for the query helpers and replaces
                // the one from any earlier test.
                connSql = new SqlConnection(connString);
                connSql.Open();
                if (connSql.State == ConnectionState.Open)
                {
                    blnConnect = true;
                }
            }
            catch (Exception ex)
            {
                ShowErrorMessage(METHOD_NAME, ex);
                blnConnect = false;
            }
            return blnConnect;
        }

        /// <summary>
        /// Only the field matching IsOracle is set. ExecuteSQLReader chooses its connection by
        /// IsOracle at query time, so the setting must not change between the test and the queries.
        /// </summary>
        public static bool TestConnectDatabase(string connString)
        {
            bool blnConnect = false;
            if (GlobalSettings.Current.IsOracle)
            {
                blnConnect = TestConnectOracle(connString);
            }
            else
            {
                blnConnect = TestConnectSqlServer(connString);
            }
            return blnConnect;
        }

        #endregion

        #region Database specific query
        /// <summary>
        /// Execute query and return the result set
        /// </summary>
        /// <param name="pstrSQL"></param>
        /// <returns></returns>
        private static IDataReader ExecuteSQLReader(string pstrSQL)
        {
            const string METHOD_NAME = "{0} in ExecuteSQLReader in SpfDatabaseManager";

            IDbCommand objCommand = null;
            IDataReader objDataReader = null;
            try
            {
                // If the selected connection was never opened by a test, the field is null. The
                // resulting exception is caught and the method returns null.
                if (GlobalSettings.Current.IsOracle)
                {
                    // Only a Closed connection is reopened. Any other state is used as it is.
                    if (connOracle.State == ConnectionState.Closed)
                    {
                        connOracle.Open();
                    }
                    objCommand = new OracleCommand(pstrSQL, connOracle);
                    objDataReader = objCommand.ExecuteReader();
                }
                else
                {
                    if (connSql.State == ConnectionState.Closed)
                    {
                        connSql.Open();
                    }
                    objCommand = new SqlCommand(pstrSQL, connSql);
                    objDataReader = objCommand.ExecuteReader();
                }
            }
            catch (Exception ex)
            {
                // On failure the reader stays null. ExecuteSQLAndAppendResultToList then throws on
                // Read and reports that failure too, so a failed query shows two message boxes.
                ShowErrorMessage(METHOD_NAME, ex);
            }
            finally
            {
                if (objCommand != null)
                {
                    objCommand.Dispose();
                    objCommand = null;
                }
            }

            return objDataReader;
        }

        /// <summary>
        /// Execute query and append results to list
        /// </summary>
        /// <param name="pstrSQL"></param>
        /// <returns></returns>
        private static List<string> ExecuteSQLAndAppendResultToList(string pstrSQL)
        {
            const string METHOD_NAME = "{0} in ExecuteSQLAndAppendResultToList in SpfDatabaseManager";

            IDataReader objDataReader = null;
            List<string> arResults = new List<string>();
            try
            {
                // The reader owns the connection until it is closed. Closing and disposing it here
                // frees the shared connection for the next query.
                objDataReader = ExecuteSQLReader(pstrSQL);
                while (objDataReader.Read())
                {
                    // Only the first column is taken and it must be a string. A NULL or non-string
                    // value throws.
                    arResults.Add(objDataReader.GetString(0));
                }

                objDataReader.Close();
            }
            catch (Exception ex)
            {
                // After a failure the rows added so far are still returned, so a query that fails
                // midway yields a partial list rather than an empty one.
                ShowErrorMessage(METHOD_NAME, ex);
            }
            finally
            {
                if (objDataReader != null)
                {
                    objDataReader.Dispose();
                    objDataReader = null;
                }
            }
            return arResults;
        }

        /// <summary>
        /// Set default table space path for oracle database
        /// </summary>
        /// <returns></returns>
        public static string SetDefaultTableSpacePath()
        {
            const string METHOD_NAME = "{0} in SetDefaultTableSpacePath in SpfDatabaseManager";

            List<string> arResult = new List<string>();
            string strPath = "";
            try
            {
                // The query has no ORDER BY, so "first" is whichever data file the server returns
                // first. Example: "D:\ORADATA\ORCL\SYSTEM01.DBF" gives "D:\ORADATA\ORCL". With no
                // rows the path stays empty.
                arResult = ExecuteSQLAndAppendResultToList("select name from v$datafile");
                if (arResult.Count > 0)
                {
                    strPath = System.IO.Path.GetDirectoryName(arResult[0]);
                }
            }
            catch (Exception ex)
            {
                ShowErrorMessage(METHOD_NAME, ex);
            }

            return strPath;
        }

        /// <summary>
        /// Get table spaces from oracle db
        /// </summary>
        /// <returns></returns>
        public static List<string> GetTableSpaces()
        {
            const string METHOD_NAME = "{0} in GetTableSpaces in SpfDatabaseManager";

            List<string> arResult = new List<string>();
            try
            {
                // Only permanent tablespaces are listed, since rows whose contents is TEMPORARY
                // are filtered out. The connecting user must be able to read dba_tablespaces,
                // otherwise the list is empty.
                arResult = ExecuteSQLAndAppendResultToList("select tablespace_name from dba_tablespaces where contents != 'TEMPORARY'");
            }
            catch (Exception ex)
            {
                ShowErrorMessage(METHOD_NAME, ex);
            }

            return arResult;
        }

        /// <summary>
        /// Get temp table spaces from oracle db
        /// </summary>
        /// <returns></returns>
        public static List<string> GetTempTableSpaces()
        {
            const string METHOD_NAME = "{0} in GetTempTableSpaces in SpfDatabaseManager";

            List<string> arResult = new List<string>();
            try
            {
                // This is the complement of GetTableSpaces: only tablespaces whose contents is
                // TEMPORARY.
                arResult = ExecuteSQLAndAppendResultToList("select tablespace_name from dba_tablespaces where contents = 'TEMPORARY'");
            }
            catch (Exception ex)
            {
                ShowErrorMessage(METHOD_NAME, ex);
            }

            return arResult;
        }

        /// <summary>
        /// Set default table space path for sql server database
        /// </summary>
        /// <returns></returns>
        public static string SetDefaultSQLDataFilePath()
        {
            const string METHOD_NAME = "{0} in SetDefaultSQLDataFilePath in SpfDatabaseManager";

            List<string> arResult = new List<string>();
            string strPath = "";
            try
            {
                // The query keeps the part of the first file name before "master.mdf", matched in
                // lower case. Example: "C:\Data\master.mdf" gives "C:\Data\", and TrimEnd then
                // yields "C:\Data".
                arResult = ExecuteSQLAndAppendResultToList("SELECT TOP 1 SUBSTRING(filename, 1, CHARINDEX(N'master.mdf', LOWER(filename)) - 1) FROM sysfiles");
                // An empty result makes arResult[0] throw. The catch shows a message and the path
                // stays empty.
                strPath = arResult[0].TrimEnd('\\');
            }
            catch (Exception ex)
            {
                ShowErrorMessage(METHOD_NAME, ex);
            }

            return strPath;
        }

        /// <summary>
        /// Check if user specified already exist in oracle db
        /// </summary>
        /// <param name="pstrUser"></param>
        /// <returns></returns>
        public static bool DoesUserExist(string pstrUser)
        {
            const string METHOD_NAME = "{0} in DoesUserExist in SpfDatabaseManager";

            List<string> arResult = new List<string>();
            bool blnOk = false;
            try
            {
                // All user names are fetched and compared in memory, with both sides upper-cased
                // so the match ignores case.
                arResult = ExecuteSQLAndAppendResultToList("select username from sys.dba_users");
                foreach (string strData in arResult)
                {
                    if (String.Equals(strData.ToUpperInvariant(), pstrUser.ToUpperInvariant()))
                    {
                        blnOk = true;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                ShowErrorMessage(METHOD_NAME, ex);
                blnOk = false;
            }
            return blnOk;
        }

        #endregion
        /// <summary>
        /// Save default data path
        /// </summary>
        /// <param name="pstrFullPath"></param>
        /// <returns></returns>
        public static bool SaveDefaultDataPath(string pstrFullPath)
        {
            const string METHOD_NAME = "{0} in SaveDefaultDataPath in SpfDatabaseManager";

            bool blnOk = true;
            try
            {
                XmlDocument xmlFS = new XmlDocument();
                xmlFS.Load(Commons.ServerManagerXML);
                // A missing DefaultDump node makes SelectSingleNode return null, and the
                // assignment then throws; the catch reports it and returns false. Save rewrites
                // the whole file, not only that node.
                xmlFS.SelectSingleNode("/configuration/application/settings/DefaultDump").InnerText = pstrFullPath;
                xmlFS.Save(Commons.ServerManagerXML);
            }
            catch (Exception ex)
            {
                ShowErrorMessage(METHOD_NAME, ex);
                blnOk = false;
            }
            finally
            {
            }

            return blnOk;
        }
        /// <summary>
        /// Check case insensitive to see if item is in items returned from command
        /// </summary>
        /// <param name="pstrItemName"></param>
        /// <param name="pstrQueryCommand"></param>
        /// <returns></returns>
        public static bool DoesSQLItemExistIgnoreCase(string pstrItemName, string pstrQueryCommand)
        {
            const string METHOD_NAME = "{0} in DoesSQLItemExistIgnoreCase in SpfDatabaseManager";

            bool blnExist = false;
            List<string> arlstResult = new List<string>();
            try
            {
                // The caller supplies the full query text. Only its first column is compared,
                // case-insensitively, against the item name.
                arlstResult = ExecuteSQLAndAppendResultToList(pstrQueryCommand);
                foreach (string strData in arlstResult)
                {
                    if (String.Equals(strData.ToUpperInvariant(), pstrItemName.ToUpperInvariant(), 
                                                StringComparison.InvariantCultureIgnoreCase))
                    {
                        blnExist = true;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                ShowErrorMessage(METHOD_NAME, ex);
                blnExist = false;
            }
            return blnExist;
        }

        /// <summary>
        /// Writes the .Config Files for File services, Canned services, Server Manager and WebConfig
        /// </summary>
        public static void WriteConfigFile()
        {
            const string METHOD_NAME = "{0} in WriteConfigFile in SpfDatabaseManager";

            try
            {
                // The file-service config and the server-manager XML are updated before the
                // connection string is built, so a failure in either skips the app-server update.
                ConfigurationSettings objSettings = new ConfigurationSettings(Commons.MmsInstallDir);
                objSettings.UpdateFileServiceConfig("MMS");
                objSettings.UpdateServerManagerXML("MMS");
                string strConnectionString = string.Empty;
                string strDatabase = "";
                if (GlobalSettings.Current.IsOracle)
                {
                    strDatabase = "Oracle";
                    strConnectionString = String.Format("Data Source={0};User ID={1};Password={2}",
                                                          GlobalSettings.Current.OracleAlias,
                                                          GlobalSettings.Current.DatabaseUserName,
                                                          GlobalSettings.Current.DatabasePw);
                }
                else
                {
                    strDatabase = "SqlServer";
                    // The SQL Server string adds Initial Catalog from DatabaseName and enables
                    // MultipleActiveResultSets. The Oracle string matches the format of
                    // ActiveConnectionString.
                    strConnectionString = String.Format("Data Source={0};Initial Catalog={1};MultipleActiveResultSets=True;User ID={2};Password={3}",
                                                          GlobalSettings.Current.OracleAlias,
                                                          GlobalSettings.Current.DatabaseName,
                                                          GlobalSettings.Current.DatabaseUserName,
                                                          GlobalSettings.Current.DatabasePw);
                }

                // A license-server install gets an empty URL. Otherwise the configured CallavikUrl is
                // written.
                if (GlobalSettings.Current.IsCreateLicenseServer)
                {
                    objSettings.UpdateSPFAppServerConfig(strDatabase, strConnectionString, "MMS", "");
                }
                else
                {
                    objSettings.UpdateSPFAppServerConfig(strDatabase, strConnectionString, 
                                                     "MMS", GlobalSettings.Current.CallavikUrl);
                }
            }
            catch (Exception ex)
            {
                ShowErrorMessage(METHOD_NAME, ex);
            }
        }

        /// <summary>
        /// Writes the license-server config. Unlike WriteConfigFile, the same three-part connection
        /// string is used for both database kinds, with no Initial Catalog for SQL Server.
        /// </summary>
        public static void WriteConfigFileLic()
        {
            const string METHOD_NAME = "{0} in WriteConfigFile in SpfDatabaseManager";

            try
            {
                ConfigurationSettings objSettings = new ConfigurationSettings(Commons.MmsInstallDir);
                
                string strDatabase = "";
                if (GlobalSettings.Current.IsOracle)
                {
                    strDatabase = "Oracle";
                }
                else
                {
                    strDatabase = "SqlServer";
                }
                string strConnectionString = String.Format("Data Source={0};User ID={1};Password={2}",
                                                        GlobalSettings.Current.OracleAlias,
                                                        GlobalSettings.Current.DatabaseUserName,
                                                        GlobalSettings.Current.DatabasePw);

                objSettings.UpdateLicenseServerConfig(strDatabase, strConnectionString);
            }
            catch (Exception ex)
            {
                ShowErrorMessage(METHOD_NAME, ex);
            }
        }

        /// <summary>
        /// Returns the default dump or backup file for the selected kind: MMS_DATA.dmp for Oracle,
        /// MMS_DATA.bak for SQL Server, both in SPFInstallDir.
        /// </summary>
        public static string GetDefaultDataPath()
        {
            string strDataFile = "";
            if (GlobalSettings.Current.IsOracle)
            {
                strDataFile = System.IO.Path.Combine(Commons.SPFInstallDir, "MMS_DATA.dmp");
            }
            else
            {
                strDataFile = System.IO.Path.Combine(Commons.SPFInstallDir, "MMS_DATA.bak");
            }

            return strDataFile;
        }


        /// <summary>
        /// Get default folder path in ServerManger config file
        /// </summary>
        /// <returns></returns>
        public static string GetDefaultFolderPath()
        {
            const string METHOD_NAME = "{0} in GetDefaultFolderPath in SpfDatabaseManager";

            string strXMLPath = "";
            try
            {
                if (!File.Exists(Commons.ServerManagerXML))
                {
                    throw new Exception(Commons.ServerManagerXML + " file not found.");
                }
                XmlDocument xmlFS = new XmlDocument();
                xmlFS.Load(Commons.ServerManagerXML);
                // InnerXml returns the node's markup, not decoded text, so an escaped character
                // such as "&amp;" stays escaped in the result. A missing node or file yields an
                // empty string after a message.
                strXMLPath = xmlFS.SelectSingleNode("/configuration/application/settings/DefaultFolder").InnerXml;

            }
            catch (Exception ex)
            {
                ShowErrorMessage(METHOD_NAME, ex);
                strXMLPath = "";
            }
            finally
            {
            }

            return strXMLPath;
        }

        #region Data Properties

        /// <summary>
        /// This returns the default data file path from GetDefaultDataPath, not the DefaultFolder
        /// value that GetDefaultFolderPath reads.
        /// </summary>
        public static string DefaultFolderPath
        {
            get
            {
                return GetDefaultDataPath();
            }
        }


        public static string DefaultLogPath
        {
            get
            {
                // The data file path becomes a folder path by replacing its extension dot.
                // Example: "C:\Inst\MMS_DATA.bak" becomes "C:\Inst\MMS_DATA_bak". Replace acts on
                // every occurrence, so ".bak" or ".dmp" elsewhere in the path changes as well.
                return DefaultFolderPath.Replace(".bak", "_bak").Replace(".dmp", "_dmp");
            }
        }

        #endregion

        /// <summary>
        /// Get connection string from application configuration file
        /// </summary>
        /// <param name="mstrWebConfigPath"></param>
        /// <param name="rstrConnectionString"></param>
        public static bool GetConnectionString(string mstrWebConfigPath, out string rstrConnectionString)
        {
            const string METHOD_NAME = "{0} in GetConnectionString in SpfDatabaseManager";

            XmlNode xn;
            bool blnOk = true;
            rstrConnectionString = "";
            try
            {
                // The file is opened as a mapped configuration. The raw XML of connectionStrings
                // is parsed by hand, so only the first <add> element is used.
                Configuration appConfig = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap() { ExeConfigFilename = mstrWebConfigPath }, ConfigurationUserLevel.None);
                var connections = appConfig.GetSection("connectionStrings");
                string result = connections.SectionInformation.GetRawXml();
                if (!string.IsNullOrEmpty(result))
                {
                    XmlDocument xmlConnection = new XmlDocument();
                    xmlConnection.LoadXml(result);
                    // With no <add> element, xn is null and reading its attributes throws. The
                    // catch then returns false with the out value still empty. Example: <add
                    // name="x" connectionString="Data Source=a;User ID=b"/> yields "Data
                    // Source=a;User ID=b".
                    xn = xmlConnection.SelectSingleNode("/connectionStrings/add");
                    rstrConnectionString = xn.Attributes.GetNamedItem("connectionString").Value; 
                }

            }
            catch (Exception ex)
            {
                ShowErrorMessage(METHOD_NAME, ex);
                blnOk = false;
            }
            finally
            {
                xn = null;
            }
            return blnOk;
        }

        #region Error Message

        /// <summary>
        /// Bring up a message box and display error message
        /// </summary>
        /// <param name="mn"></param>
        /// <param name="ex"></param>
        private static void ShowErrorMessage(string mn, Exception ex)
        {
            // The exception message replaces {0} in the caller's format string. The box is modal,
            // so the calling method does not go on until the user confirms it.
            System.Windows.MessageBox.Show(String.Format(mn, ex.Message),
                                    "Configurations of SMART Quality",
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Exclamation);
        }

        /// <summary>
        /// Shared path of the current run's log. DatabaseSetup, LicSrvDatabaseSetup and
        /// UpdateVaultSettings set it, and the setup methods use it as the batch redirect target
        /// and merge destination. It stays empty until one of them runs.
        /// </summary>
        private static string mstrDBCreationLog = "";

        #endregion

    }
}
