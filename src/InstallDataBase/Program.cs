/*
 * Installs a SQL Server database for an application that must already be installed, working from
 * the console. Main finds the application's folder in the registry's Windows Installer folder
 * list. It creates the Databases, Server and BIN subfolders, copies database and settings files
 * from a local Files folder, and grants rights on each copy through AddFileSecurity. It then
 * attaches the database and creates a login and db_owner user, each over its own open and close of
 * one connection, and treats "already exist" errors as a harmless rerun. The static
 * errorEncountered flag, shared by Main and AddFileSecurity, picks the closing message.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Security.AccessControl;
using Microsoft.Win32;
using System.Linq;

namespace InstallDatabase
{
    class Program
    {
        /// <summary>
        /// Reset at the start of Main and set by either SQL catch block or by AddFileSecurity; it
        /// never clears once set, so any single failure switches the final message.
        /// </summary>
        static bool errorEncountered;

        /// <summary>
        /// An optional first argument containing "del" in any case, such as "-del" or "/Delete",
        /// removes the Files source folder at the end.
        /// </summary>
        static void Main(string[] args)
        {
            Console.BackgroundColor = ConsoleColor.DarkBlue;
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.Clear();

            errorEncountered = false;
            string installDir = "";
            if (string.IsNullOrEmpty(installDir))
            {
                // Installer\Folders stores each folder path as a value name, so the matching name
                // is itself the path; the 64-bit view is tried before the 32-bit one.
                var localMachineOpKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                        .OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\Folders");
                if (localMachineOpKey == null) localMachineOpKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\Folders");
                // FirstOrDefault yields null when no value name contains the text, which the empty
                // check below then reports.
                installDir = localMachineOpKey.GetValueNames().FirstOrDefault(kv => kv.Contains("TeldeLio"));
            }
            if (string.IsNullOrEmpty(installDir))
            {
                Console.Write("Kunde inte hitta installationskatalogen för TeldeLio. TeldeLio måste installeras innan databasen kan installeras.");
                // Waiting for a key keeps the console window open so the message can be read
                // before exit.
                Console.ReadKey();
                return;
            }

            Console.Write("Installerar databasen:\r\n\r\n");

            // Plain concatenation adds a separator but does not trim one, so the path depends on
            // how the registry value ends.
            string dataDir = installDir + @"\Databases";
            string serverDir = installDir + @"\Server";
            string binDir = installDir + @"\BIN";

            //Skapa katalogerna i TeldeLio om de inte existerar...
            if (!Directory.Exists(installDir))  Directory.CreateDirectory(installDir);

            if (!Directory.Exists(dataDir))
            {
                Directory.CreateDirectory(dataDir);
                Console.Write("Skapar katalogen " + dataDir);
            }
            if (!Directory.Exists(serverDir)) Directory.CreateDirectory(serverDir);
            if (!Directory.Exists(binDir)) Directory.CreateDirectory(binDir);

            // Databasfilerna får SQL Server-instansens tjänst, som fäster dem nedan. Inställningsfilerna
            // får programmets användare ändra, men inte deras behörigheter.
            string sqlServiceAccount = @"NT SERVICE\MSSQL$ECONEXACT";
            Console.Write("Kopierar filen Bolagslistan.mdf (kan ta flera minuter)...\r\n");
            // Overwrite is true, so a rerun replaces existing copies instead of throwing for an
            // existing target.
            File.Copy(@"Files\Bolagslistan.mdf", dataDir + @"\Bolagslistan.mdf", true);
            // The instance's service account needs access before the attach below, because the
            // server opens the files itself.
            AddFileSecurity(dataDir + @"\Bolagslistan.mdf", sqlServiceAccount, FileSystemRights.FullControl, AccessControlType.Allow);

            Console.Write("Kopierar filen Bolagslistan_log.ldf...\r\n");
            File.Copy(@"Files\Bolagslistan_log.ldf", dataDir + @"\Bolagslistan_log.ldf", true);
            AddFileSecurity(dataDir + @"\Bolagslistan_log.ldf", sqlServiceAccount, FileSystemRights.FullControl, AccessControlType.Allow);

            Console.Write("Kopierar filen EEsrvset.bin...\r\n");
            File.Copy(@"Files\EEsrvset.bin", serverDir + @"\EEsrvset.bin", true);
            AddFileSecurity(serverDir + @"\EEsrvset.bin", @"BUILTIN\Users", FileSystemRights.Modify, AccessControlType.Allow);

            Console.Write("Kopierar filen LB_UI.frm...\r\n");
            File.Copy(@"Files\LB_UI.frm", binDir + @"\LB_UI.frm", true);
            AddFileSecurity(binDir + @"\LB_UI.frm", @"BUILTIN\Users", FileSystemRights.Modify, AccessControlType.Allow);

            Console.Write("Kopierar filen EEsettings.txt...\r\n");
            File.Copy(@"Files\EEsettings.txt", installDir + @"\EEsettings.txt", true);
            AddFileSecurity(installDir + @"\EEsettings.txt", @"BUILTIN\Users", FileSystemRights.Modify, AccessControlType.Allow);

            // Anslut till servern
            SqlConnection conn = new SqlConnection();
            // Logs in as SA with SQL authentication to the named instance on the local machine,
            // which "." denotes.
            conn.ConnectionString = @"User ID=SA; Password=<password>; Data Source=.\ECONEXACT;";

            Console.Write("\r\nFäster databasen...\r\n");
            // Fäst databasen i TeldeLio
            try
            {
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = conn;
                cmd.CommandType = System.Data.CommandType.Text;
                // Doubling single quotes keeps the path valid inside the T-SQL literal, so
                // C:\O'Brien becomes C:\O''Brien.
                string cmdString = "CREATE DATABASE Bolagslistan1" +
                                   " ON PRIMARY (FILENAME = '" + dataDir.Replace("'", "''") + "\\Bolagslistan.mdf')" +
                                    " LOG ON (FILENAME = '" + dataDir.Replace("'", "''") + "\\Bolagslistan_log.ldf')" + //loggfilen
                                    " FOR ATTACH";

                cmd.CommandText = cmdString;

                // Open is called inside the try so that a connection failure is caught and
                // reported like any other SqlException.
                conn.Open();
                cmd.ExecuteNonQuery();
            }
            catch (SqlException e)
            {
                // A case-insensitive match on "already exist" treats an existing database as
                // success on reruns; any other error is shown and flagged.
                if (!e.Message.ToLower().Contains("already exist"))
                {
                    Console.Write("Felmeddelande: " + e.Message + "\r\n");
                    errorEncountered = true;
                }
                else Console.Write("Databasen är redan fäst\r\n");
            }
            finally
            {
                // Closing in finally returns the connection to a closed state even after a
                // failure, which the second block needs before it can Open again.
                conn.Close();
            }

            Console.Write("Skapar användaren...\r\n");
            try
            {
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = conn;
                cmd.CommandType = System.Data.CommandType.Text;
                // The login's default database is the one attached above, so the attach must run
                // first; the batch then switches to it, creates the user and adds it to db_owner.
                string cmdString = @"CREATE LOGIN [BolagUser1] WITH PASSWORD=N'<password>', DEFAULT_DATABASE=[Bolagslistan1], DEFAULT_LANGUAGE=[Svenska], CHECK_EXPIRATION=OFF, CHECK_POLICY=OFF" +
                                    " ; " +
                                    "USE [Bolagslistan1]" +
                                    " ; " +
                                    "CREATE USER [BolagUser1] FOR LOGIN [BolagUser1]" +
                                    " ; " +
                                    "EXEC sp_addrolemember N'db_owner', N'BolagUser1'";
                cmd.CommandText = cmdString;

                conn.Open();
                cmd.ExecuteNonQuery();
            }
            catch (SqlException e)
            {
                // The same "already exist" rule applies, so an existing login or user counts as a
                // rerun rather than a failure.
                if (!e.Message.ToLower().Contains("already exist"))
                {
                    Console.Write("Felmeddelande: " + e.Message + "\r\n");
                    errorEncountered = true;
                }
                else Console.Write("Användaren finns redan\r\n");
            }
            finally
            {
                conn.Close();
            }

            //Radera temporära filer
            if (args.Length > 0)
                if (args[0].ToLower().Contains("del"))
                {
                    try
                    {
                        // "Files" is relative to the current directory, as the copy sources are;
                        // the message prints only after the delete succeeds.
                        Directory.Delete("Files", true);
                        Console.Write("\r\nRaderar temporära filer...\r\n");
                    }
                    catch (Exception)
                    {
                        //filen ligger i en delad katalog, ingen fara om körningen av installationen fallerar här
                    }
                }

            // The flag covers both SQL steps and every permission grant, so one failed grant is
            // enough to show the problem message.
            if (!errorEncountered) Console.Write("\r\n\r\nInstallationen är färdig. Starta programmet TeldeLio för att komma igång och använda databasen...\r\n");
            else Console.Write("\r\n\r\nInstallationen är färdig men problem uppstod vid installationen. " +
                                "Om du kört installationen tidigare utan problem är det normalt att felmeddelanden visas när installationen körs igen. " +
                                "Prova först att starta programmet TeldeLio för att se om du får tillgång till databasen. " +
                                "Kontakta support vid problem...\r\n");
            Console.ReadKey();
        }

        /// <summary>
        /// Reads the file's ACL, appends an allow or deny rule for the account and writes it back;
        /// any exception is printed and flagged rather than thrown, so the install continues.
        /// </summary>
        public static void AddFileSecurity(string fileName, string account,
        FileSystemRights rights, AccessControlType controlType)
        {
            try
            {
                FileSecurity fSecurity = File.GetAccessControl(fileName);
                fSecurity.AddAccessRule(
                    new FileSystemAccessRule(account, rights, controlType));
                File.SetAccessControl(fileName, fSecurity);
            }
            catch (Exception ex)
            {
                Console.Write("Felmeddelande: " + ex.Message);
                errorEncountered = true;
            }
        }

        /// <summary>
        /// Removes a rule matching the account, rights and type through the same read, modify and
        /// write round trip, but without a catch, so exceptions reach the caller.
        /// </summary>
        public static void RemoveFileSecurity(string fileName, string account,
            FileSystemRights rights, AccessControlType controlType)
        {
            FileSecurity fSecurity = File.GetAccessControl(fileName);
            fSecurity.RemoveAccessRule(
                new FileSystemAccessRule(account, rights, controlType));
            File.SetAccessControl(fileName, fSecurity);
        }
    }
}
