/*
 * Builds a throwaway install folder under the temp directory, runs ConfigurationSettings' update
 * methods on it, and reads the rewritten values back by XPath. The folder holds a server-manager
 * XML, an app-server config, a file-service web.config and one picture under the view folder.
 * xUnit creates a new instance of the class for each test, so the constructor lays the tree out
 * afresh every time and Dispose removes it. Expected paths are built from the same Path.Combine
 * parts as the fixture, so they match whatever separator the platform uses.
 */
using System;
using System.IO;
using System.Xml;
using InstallDatabase;
using Xunit;

namespace InstallDataBase.Tests
{
    // The configuration update of the wizard's Creating page (SpfDatabaseManager.WriteConfigFile),
    // on an install folder laid out as ConfigurationSettings expects.
    public class ConfigurationSettingsTests : IDisposable
    {
        /// <summary>
        /// A new GUID in "N" form (32 hex digits, no hyphens) for each instance keeps repeated or
        /// parallel runs from sharing a folder.
        /// </summary>
        readonly string installDir = Path.Combine(Path.GetTempPath(), "InstallDataBase.Tests." + Guid.NewGuid().ToString("N"));
        readonly string spfFiles, webSites, serverManagerXml, appServerConfig, fileServiceConfig, viewDir;

        public ConfigurationSettingsTests()
        {
            spfFiles = Path.Combine(installDir, "SPFFiles");
            webSites = Path.Combine(spfFiles, "Server Files", "Web_Sites");
            serverManagerXml = Path.Combine(spfFiles, "ServerManager", "SPFServerManager.xml");
            appServerConfig = Path.Combine(webSites, "MMSServer", "SPFConfigService", "SPFSharedSettings", "SPFAppServer.config");
            fileServiceConfig = Path.Combine(webSites, "MMSServer", "SPFFileService", "web.config");
            viewDir = Path.Combine(spfFiles, "Server Files", "FileService", "MMSViewDir");

            // Every value starts as "old", so each assertion can only pass if the element was
            // rewritten; the mssql and oracle sections hold the DBType and Provider pairs that the
            // tests expect to be copied into the app-server config.
            Write(serverManagerXml,
                "<configuration><application>" +
                "<settings><DefaultFolder>old</DefaultFolder><DefaultDump>old.dmp</DefaultDump><ActiveSite>old</ActiveSite></settings>" +
                "<sites><site><Name>old</Name><VirDirName>old</VirDirName><Directory>old</Directory>" +
                "<FSSettings><FSName>old</FSName><FSDirectory>old</FSDirectory></FSSettings></site></sites>" +
                "<LicenseServer><VirDirName>old</VirDirName><Directory>old</Directory></LicenseServer>" +
                "</application><appSettings>" +
                "<mssql><add key=\"DBType\" value=\"SQLSERVER\" /><add key=\"Provider\" value=\"System.Data.SqlClient\" /></mssql>" +
                "<oracle><add key=\"DBType\" value=\"ORACLE\" /><add key=\"Provider\" value=\"Oracle.DataAccess\" /></oracle>" +
                "</appSettings></configuration>");
            // "Other" is a key the tests expect to be left as "kept", so the update must rewrite
            // only its own keys and not the whole appSettings section.
            Write(appServerConfig,
                "<configuration><appSettings>" +
                "<add key=\"SPFViewDir\" value=\"old\" /><add key=\"MMSViewDir\" value=\"old\" />" +
                "<add key=\"LicenseServerURL\" value=\"http://old/\" />" +
                "<add key=\"DBType\" value=\"old\" /><add key=\"Provider\" value=\"old\" /><add key=\"Other\" value=\"kept\" />" +
                "</appSettings><connectionStrings /></configuration>");
            Write(fileServiceConfig,
                "<configuration><appSettings><add key=\"SPFViewDir\" value=\"old\" /><add key=\"MMSViewDir\" value=\"old\" /></appSettings></configuration>");
            // One file under MMSViewDir lets the first test check that the view folder's content
            // turns up again under MMSViewDir/MMSFileserver.
            Write(Path.Combine(viewDir, "Pictures", "logo.png"), "picture");
        }

        public void Dispose()
        {
            // The recursive delete also removes any folders the code under test created inside
            // installDir.
            Directory.Delete(installDir, true);
        }

        static void Write(string path, string text)
        {
            // CreateDirectory makes every missing level of the parent path and does nothing for
            // levels that already exist, so several files can share folders.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        static string Value(string file, string xpath)
        {
            var doc = new XmlDocument();
            doc.Load(file);
            XmlNode node = doc.SelectSingleNode(xpath);
            // An element with a value attribute, such as an appSettings add entry, gives that
            // attribute; any other node gives its inner text, so an emptied DefaultDump reads as
            // "". If nothing matches, node is null and reading InnerText throws, failing the test
            // instead of comparing against null.
            return node is XmlElement && node.Attributes["value"] != null ? node.Attributes["value"].Value : node.InnerText;
        }

        static string AppSetting(string file, string key)
        {
            return Value(file, "/configuration/appSettings/add[@key='" + key + "']");
        }

        // Mono's System.Configuration cannot rewrite and protect a connectionStrings section, so
        // the connection string is empty here: the code skips that step for it.
        [Fact]
        public void SqlServerUpdateRewritesTheFileServiceServerManagerAndAppServer()
        {
            // A single instance runs all three updates in turn, as the wizard's Creating page
            // does.
            var settings = new ConfigurationSettings(installDir);
            settings.UpdateFileServiceConfig("MMS");
            settings.UpdateServerManagerXML("MMS");
            settings.UpdateSPFAppServerConfig("SqlServer", "", "MMS", "http://licence/");

            Assert.Equal(Path.Combine(spfFiles, "Server Files", "FileService", "View"), AppSetting(fileServiceConfig, "SPFViewDir"));
            Assert.Equal(viewDir, AppSetting(fileServiceConfig, "MMSViewDir"));
            // The picture is expected to be copied into an MMSFileserver subfolder with its
            // relative path unchanged.
            Assert.Equal("picture", File.ReadAllText(Path.Combine(viewDir, "MMSFileserver", "Pictures", "logo.png")));

            Assert.Equal(Path.Combine(spfFiles, "Server Files"), Value(serverManagerXml, "//settings/DefaultFolder"));
            // DefaultDump is expected to be cleared rather than set to a new path.
            Assert.Equal("", Value(serverManagerXml, "//settings/DefaultDump"));
            Assert.Equal("MMS", Value(serverManagerXml, "//settings/ActiveSite"));
            Assert.Equal("MMS", Value(serverManagerXml, "//site/Name"));
            Assert.Equal("MMSServer", Value(serverManagerXml, "//site/VirDirName"));
            Assert.Equal(Path.Combine(webSites, "MMSServer"), Value(serverManagerXml, "//site/Directory"));
            Assert.Equal("MMSFileServer", Value(serverManagerXml, "//FSSettings/FSName"));
            Assert.Equal(Path.Combine(webSites, "MMSServer", "SPFFileService"), Value(serverManagerXml, "//FSSettings/FSDirectory"));
            Assert.Equal("SPFLS", Value(serverManagerXml, "//LicenseServer/VirDirName"));
            Assert.Equal(Path.Combine(spfFiles, "Server Files", "LicenseServers", "SPFLS"), Value(serverManagerXml, "//LicenseServer/Directory"));

            Assert.Equal(Path.Combine(spfFiles, "Server Files", "FileService", "View"), AppSetting(appServerConfig, "SPFViewDir"));
            Assert.Equal(viewDir, AppSetting(appServerConfig, "MMSViewDir"));
            Assert.Equal("http://licence/", AppSetting(appServerConfig, "LicenseServerURL"));
            Assert.Equal("SQLSERVER", AppSetting(appServerConfig, "DBType"));
            Assert.Equal("System.Data.SqlClient", AppSetting(appServerConfig, "Provider"));
            Assert.Equal("kept", AppSetting(appServerConfig, "Other"));
        }

        [Fact]
        public void AnotherSiteNameGivesThatSitesFolders()
        {
            // With site name "QA", the virtual directory and both folders should become
            // "QAServer"-based, which shows they are derived from the name and not fixed to "MMS".
            new ConfigurationSettings(installDir).UpdateServerManagerXML("QA");

            Assert.Equal("QAServer", Value(serverManagerXml, "//site/VirDirName"));
            Assert.Equal(Path.Combine(webSites, "QAServer"), Value(serverManagerXml, "//site/Directory"));
            Assert.Equal(Path.Combine(webSites, "QAServer", "SPFFileService"), Value(serverManagerXml, "//FSSettings/FSDirectory"));
        }

        [Fact]
        public void OracleUpdateTakesTheOracleValuesAndKeepsTheLicenceUrlWhenNoneIsSet()
        {
            new ConfigurationSettings(installDir).UpdateSPFAppServerConfig("Oracle", "", "MMS", "");

            Assert.Equal("ORACLE", AppSetting(appServerConfig, "DBType"));
            Assert.Equal("Oracle.DataAccess", AppSetting(appServerConfig, "Provider"));
            Assert.Equal("http://old/", AppSetting(appServerConfig, "LicenseServerURL"));
        }

        [Fact]
        public void AnInstallFolderWithoutSpfFilesIsRefused()
        {
            // Only SPFFiles is removed, so installDir itself remains and Dispose can still delete
            // it.
            Directory.Delete(spfFiles, true);

            // Assert.Throws requires exactly Exception and not a subclass, and the message must be
            // the SPFFiles path followed by " not found.".
            Exception error = Assert.Throws<Exception>(() => new ConfigurationSettings(installDir));
            Assert.Equal(spfFiles + " not found.", error.Message);
        }
    }
}
