/*
 * Runs the console installer end to end and checks only its text output and the files it leaves.
 * Each test gets a private temp tree: a Mono registry folder, a run folder holding a Files folder
 * of five small files, and an application folder. RegisterFolder writes the Installer Folders
 * value the installer searches. StartServer launches SqlServerStandIn.exe on a free loopback port.
 * RunInstaller runs InstallDataBaseConsole.exe in the run folder and collects its output.
 * StartServer must be called before RunInstaller whenever the run reaches the database steps, and
 * Dispose stops the server and deletes the tree.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using Xunit;

namespace InstallDataBase.Tests
{
    // The console installer (src/InstallDataBase/Program.cs), run as a process under Mono with a
    // registry, an application folder and a Files folder of its own, against the SQL Server
    // stand-in on loopback. The assertions read only the installer's output and files.
    public class ConsoleInstallerTests : IDisposable
    {
        /// <summary>
        /// Each file holds "content of " plus its own name, so the copy assertions can tell which
        /// file landed in which folder.
        /// </summary>
        static readonly string[] FileNames = { "Bolagslistan.mdf", "Bolagslistan_log.ldf", "EEsrvset.bin", "LB_UI.frm", "EEsettings.txt" };

        /// <summary>
        /// A new GUID per test instance keeps runs apart, and Dispose removes the whole tree
        /// recursively.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "InstallDataBase.Tests." + Guid.NewGuid().ToString("N"));
        readonly string registry, runDir, appDir;
        Process server;

        public ConsoleInstallerTests()
        {
            registry = Path.Combine(root, "registry");
            runDir = Path.Combine(root, "run");
            appDir = Path.Combine(root, "TeldeLio");
            // An installed application already has its Server and BIN folders.
            Directory.CreateDirectory(Path.Combine(appDir, "Server"));
            Directory.CreateDirectory(Path.Combine(appDir, "BIN"));
            Directory.CreateDirectory(Path.Combine(runDir, "Files"));
            foreach (string name in FileNames)
                File.WriteAllText(Path.Combine(runDir, "Files", name), "content of " + name);
        }

        public void Dispose()
        {
            // server stays null when a test never calls StartServer, as in
            // WithoutTheApplicationsFolderNothingIsCopied.
            if (server != null)
            {
                server.Kill();
                server.WaitForExit();
            }
            Directory.Delete(root, true);
        }

        void RegisterFolder(string folder)
        {
            // With MONO_REGISTRY_PATH set, Mono keeps each registry key as a directory with a
            // values.xml, here
            // LocalMachine\Software\Microsoft\Windows\CurrentVersion\Installer\Folders.
            string key = Path.Combine(registry, "LocalMachine", "software", "microsoft", "windows", "currentversion", "installer", "folders");
            Directory.CreateDirectory(key);
            // The folder path is the value's name, XML-escaped so characters such as & or quotes
            // cannot break the file.
            File.WriteAllText(Path.Combine(key, "values.xml"),
                "<values><value name=\"" + SecurityElement.Escape(folder) + "\" type=\"string\">1</value></values>");
        }

        static ProcessStartInfo Mono(string exe, string arguments)
        {
            // The executable is looked up beside the test assembly and quoted so spaces in that
            // path survive.
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe) + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
            // MONO_IOMAP=all makes Mono accept backslashes and mismatched letter case in the
            // installer's paths.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            // Together with the UTF-8 output encoding, this keeps å, ä and ö intact for the string
            // assertions.
            start.EnvironmentVariables["LANG"] = "C.UTF-8";
            return start;
        }

        // The instance and SA password are the ones in Program.cs's connection string.
        void StartServer()
        {
            // Binding port 0 makes the OS choose a free port, which is read back and released for
            // the server.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            server = Process.Start(Mono("SqlServerStandIn.exe", "ECONEXACT " + port + " \"<password>\""));
            // Reading the first line blocks until the server is listening, so the installer never
            // connects too early.
            Assert.StartsWith("Instance ECONEXACT listening", server.StandardOutput.ReadLine());
        }

        string RunInstaller(string arguments = "")
        {
            ProcessStartInfo start = Mono("InstallDataBaseConsole.exe", arguments);
            start.WorkingDirectory = runDir;
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
            using (Process installer = Process.Start(start))
            {
                // The installer ends by waiting for a key.
                installer.StandardInput.WriteLine();
                installer.StandardInput.Close();
                // Reading all output before waiting avoids a deadlock on a full pipe; the wait
                // gives up after 60 seconds.
                string output = installer.StandardOutput.ReadToEnd();
                Assert.True(installer.WaitForExit(60000));
                return output;
            }
        }

        static string SqlPart(string output)
        {
            // Throws if the attach message is missing, because IndexOf returns -1 and Substring
            // rejects it.
            return output.Substring(output.IndexOf("Fäster databasen...", StringComparison.Ordinal));
        }

        [Fact]
        public void FirstRunAttachesTheDatabaseAndARepeatRunFindsItAttached()
        {
            RegisterFolder(appDir);
            StartServer();

            string first = SqlPart(RunInstaller());
            Assert.DoesNotContain("Felmeddelande", first);
            Assert.Contains("Skapar användaren...", first);
            Assert.Equal("content of Bolagslistan.mdf", File.ReadAllText(Path.Combine(appDir, "Databases", "Bolagslistan.mdf")));
            Assert.Equal("content of Bolagslistan_log.ldf", File.ReadAllText(Path.Combine(appDir, "Databases", "Bolagslistan_log.ldf")));
            Assert.Equal("content of EEsrvset.bin", File.ReadAllText(Path.Combine(appDir, "Server", "EEsrvset.bin")));
            Assert.Equal("content of LB_UI.frm", File.ReadAllText(Path.Combine(appDir, "BIN", "LB_UI.frm")));
            Assert.Equal("content of EEsettings.txt", File.ReadAllText(Path.Combine(appDir, "EEsettings.txt")));

            // The application's login owns its database, and is no administrator of the server.
            using (var conn = new SqlConnection(@"User ID=BolagUser1; Password=<password>; Data Source=.\ECONEXACT;"))
            {
                conn.Open();
                // Creating a login needs server-level rights, so it must fail with error 15247.
                var error = Assert.Throws<SqlException>(() => new SqlCommand("CREATE LOGIN [Other] WITH PASSWORD=N'other'", conn).ExecuteNonQuery());
                Assert.Equal(15247, error.Number);
            }

            // The second run goes against the same server, and "del" makes the installer remove
            // the Files folder afterwards.
            string repeat = SqlPart(RunInstaller("del"));
            Assert.Contains("Databasen är redan fäst", repeat);
            Assert.Contains("Användaren finns redan", repeat);
            Assert.DoesNotContain("Felmeddelande", repeat);
            Assert.Contains("Raderar temporära filer...", repeat);
            Assert.False(Directory.Exists(Path.Combine(runDir, "Files")));
        }

        [Fact]
        public void WithoutTheApplicationsFolderNothingIsCopied()
        {
            // Only a folder of another product is registered, so the installer stops before any
            // copy or SQL step, and no server is needed.
            string other = Path.Combine(root, "OtherProduct");
            Directory.CreateDirectory(other);
            RegisterFolder(other);

            string output = RunInstaller();
            Assert.StartsWith("Kunde inte hitta installationskatalogen för TeldeLio.", output.TrimStart());
            Assert.Empty(Directory.GetFileSystemEntries(other));
            Assert.False(Directory.Exists(Path.Combine(appDir, "Databases")));
        }
    }
}
