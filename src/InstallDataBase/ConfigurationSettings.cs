/*
 * Rewrites an installed server's configuration files so that they point at the folders of one
 * installation and one site name. The constructor checks the installation and its SPFFiles folder
 * and fixes two base paths that every method builds on. Each public method loads an XML file,
 * changes values matched by key attribute or element name, and saves it back. The application
 * server and license server configs also take database settings from SPFServerManager.xml, then
 * have their connectionStrings section replaced and encrypted through UpdateConnectionString.
 * UpdateFileServiceConfig also creates the site's view folder and copies the shared pictures into
 * it.
 */
using System;
using System.Linq;
using System.IO;
using System.Xml;
using System.Configuration;

namespace InstallDatabase
{
    /// <summary>
    /// Holds no open files between calls. Each method reads and writes its files from disk, so the
    /// public methods can be called in any order and repeated; a second run writes the same values
    /// again.
    /// </summary>
    public class ConfigurationSettings
    {
        /// <summary>
        /// Set only by the constructor, for example "C:\Inst\SPFFiles" for the installation folder
        /// "C:\Inst". Most paths written into the config files start from here.
        /// </summary>
        string mstrSPFFilesFolder = String.Empty;
        /// <summary>
        /// Derived from the SPFFiles folder as "&lt;SPFFiles&gt;\Server Files\Web_Sites". Unlike
        /// the two folders above it, its existence is never checked, so a missing folder only shows
        /// up later as a FileNotFoundException from a method.
        /// </summary>
        string mstrWebSitesFolder = String.Empty;

        /// <summary>
        /// Throws a plain Exception naming the first missing folder, so no object exists unless
        /// both the installation folder and its SPFFiles subfolder are present.
        /// </summary>
        public ConfigurationSettings(string pstrInstallationFolder)
        {
            if(!Directory.Exists(pstrInstallationFolder))
            {
                throw new Exception(pstrInstallationFolder + " not found.");
            }

            mstrSPFFilesFolder = Path.Combine(pstrInstallationFolder, "SPFFiles");

            if (!Directory.Exists(mstrSPFFilesFolder))
            {
                throw new Exception(mstrSPFFilesFolder + " not found.");
            }

            mstrWebSitesFolder = Path.Combine(mstrSPFFilesFolder, "Server Files", "Web_Sites");
        }

        /// <summary>
        /// pstrDBType is matched case-insensitively against "SQLSERVER"; any other non-null value,
        /// "ORACLE" or not, selects the oracle block. A null pstrDBType throws on ToUpper. An empty
        /// SPLMlicenseURL leaves LicenseServerURL as it is in the file.
        /// </summary>
        public void UpdateSPFAppServerConfig(string pstrDBType, string pstrConnectionString, string pstrSiteName = "MMS", string SPLMlicenseURL = "")
        {
            // With the default site "MMS" this resolves to
            // "Web_Sites\MMSServer\SPFConfigService\SPFSharedSettings\SPFAppServer.config".
            string strAppSvrConfigFilePath = Path.Combine(mstrWebSitesFolder, pstrSiteName+ "Server", "SPFConfigService", "SPFSharedSettings", "SPFAppServer.config");
            if(!File.Exists(strAppSvrConfigFilePath))
            {
                throw new FileNotFoundException();
            }

            XmlDocument xmldoc = new XmlDocument();
            xmldoc.Load(strAppSvrConfigFilePath);

            XmlNode parentNode = xmldoc.SelectSingleNode("/configuration/appSettings");
            XmlNodeList xmlAppSvrChildNodes = xmldoc.SelectNodes("/configuration/appSettings/add");
            foreach (XmlNode xmlTempNode in xmlAppSvrChildNodes)
            {
                if (xmlTempNode is XmlElement)
                {
                    // Keys are compared without regard to case, so "spfviewdir" also matches. An
                    // add element without a key or value attribute makes GetNamedItem return null
                    // and the line throws NullReferenceException.
                    if (xmlTempNode.Attributes.GetNamedItem("key").Value.ToLower() == "SPFViewDir".ToLower())
                    {
                        xmlTempNode.Attributes.GetNamedItem("value").Value = Path.Combine(mstrSPFFilesFolder, "Server Files", "FileService", "View");
                    }

                    if (xmlTempNode.Attributes.GetNamedItem("key").Value.ToLower() == "MMSViewDir".ToLower())
                    {
                        xmlTempNode.Attributes.GetNamedItem("value").Value = Path.Combine(mstrSPFFilesFolder, "Server Files", "FileService", "MMSViewDir");
                    }

                    if (xmlTempNode.Attributes.GetNamedItem("key").Value.ToLower() == "LicenseServerURL".ToLower() && !string.IsNullOrEmpty(SPLMlicenseURL))
                    {
                        xmlTempNode.Attributes.GetNamedItem("value").Value = SPLMlicenseURL;
                    }
                }
            }

            // Existence is not checked here. XmlDocument.Load throws FileNotFoundException itself
            // if the server manager file is missing, after the view directories have been set in
            // memory but before anything is saved.
            string strSPFSrvMngrFilePath = Path.Combine(mstrSPFFilesFolder, "ServerManager", "SPFServerManager.xml");
            XmlDocument xmldocSrvMngr = new XmlDocument();
            xmldocSrvMngr.Load(strSPFSrvMngrFilePath);
            string xPathSrvMngr = "/configuration/appSettings/";
            // Picks the child block of appSettings that holds the database-specific entries. For
            // example "SqlServer" gives "/configuration/appSettings/mssql", whose child elements
            // each carry key and value attributes.
            if (pstrDBType.ToUpper() == "SQLSERVER")
            {
                xPathSrvMngr = xPathSrvMngr + "mssql";
            }
            else
            {
                xPathSrvMngr = xPathSrvMngr + "oracle";
                }

            //Get all nodes from Server manager
            XmlNodeList xmlSrvMngrnodelist = xmldocSrvMngr.SelectNodes(xPathSrvMngr + "/*");
            //Overwrite all nodes to SPFAppServer
            foreach (XmlNode xmltempAppSvrNode in xmlAppSvrChildNodes)
            {
                // Copies a value only onto a key that already exists in SPFAppServer.config; keys
                // found only in the server manager file are not added. If several server manager
                // entries share a key, the last one in document order wins.
                foreach (XmlNode xmltempSrvMngrNode in xmlSrvMngrnodelist)
                {
                    if (xmltempAppSvrNode.Attributes.GetNamedItem("key").Value.ToLower() == xmltempSrvMngrNode.Attributes.GetNamedItem("key").Value.ToLower())
                    {
                        xmltempAppSvrNode.Attributes.GetNamedItem("value").Value = xmltempSrvMngrNode.Attributes.GetNamedItem("value").Value;
                    }
                }
            }

            // Must come before UpdateConnectionString. That method reopens the file from disk
            // through ConfigurationManager, so saving this XmlDocument afterwards would overwrite
            // the new encrypted connection string.
            xmldoc.Save(strAppSvrConfigFilePath);

            //Update Connection String
            UpdateConnectionString(strAppSvrConfigFilePath, pstrDBType, pstrConnectionString);
        }

        /// <summary>
        /// Does nothing when the connection string is null or empty, leaving the file's existing
        /// connectionStrings section untouched. Otherwise the section ends up with exactly one
        /// entry named "Default", encrypted on disk.
        /// </summary>
        private void UpdateConnectionString(string pstrConfigFile, string pstrDBType, string pstrConnectionString)
        {
            if(string.IsNullOrEmpty(pstrConnectionString))
            {
                return;
            }

            ExeConfigurationFileMap fileMap = new ExeConfigurationFileMap();
            fileMap.ExeConfigFilename = pstrConfigFile;

            System.Configuration.Configuration config = ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);
            // Replaces the whole section with an empty one, so every earlier entry, not only
            // "Default", is dropped before the single new entry is added.
            config.ConnectionStrings.SectionInformation.SetRawXml("<connectionStrings></connectionStrings>");

            // Same case-insensitive choice as in the callers. Any value other than "SQLSERVER"
            // gets the "Oracle.DataAccess" provider name.
            if (pstrDBType.ToUpper() == "SQLSERVER")
            {
                config.ConnectionStrings.ConnectionStrings.Add(new ConnectionStringSettings("Default", pstrConnectionString, "System.Data.SqlClient"));
            }
            else
            {
                config.ConnectionStrings.ConnectionStrings.Add(new ConnectionStringSettings("Default", pstrConnectionString, "Oracle.DataAccess"));
            }

            config.Save();


            fileMap = new ExeConfigurationFileMap();
            fileMap.ExeConfigFilename = pstrConfigFile;

            // Works on a configuration freshly loaded from the file that was just saved. The
            // section is then protected on that copy.
            config = ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);

            ConfigurationSection conStrSection = config.GetSection("connectionStrings");

            if (conStrSection != null)
            {
                // Skips encryption when the section is already protected, so the second Save only
                // runs when something changed.
                if(!conStrSection.SectionInformation.IsProtected)
                {
                    // Encrypts the section with the RSA protected-configuration provider. The
                    // application reading this file must be able to use the same RSA key container
                    // to decrypt it.
                    conStrSection.SectionInformation.ProtectSection("RSAProtectedConfigurationProvider");

                    //Save protected secitons
                    config.Save();
                }
            }
        }

        /// <summary>
        /// Same view-directory rewrite as in the application server config, applied to
        /// "Web_Sites\&lt;site&gt;Server\SPFFileService\web.config". It throws
        /// FileNotFoundException if that file is absent. It ends by preparing the site's view
        /// folder on disk.
        /// </summary>
        public void UpdateFileServiceConfig(string pstrSiteName = "MMS")
        {
            string strFileSvcConfigFilePath = Path.Combine(mstrWebSitesFolder, pstrSiteName+ "Server", "SPFFileService", "web.config");
            if (!File.Exists(strFileSvcConfigFilePath))
            {
                throw new FileNotFoundException();
            }

            XmlDocument xmldoc = new XmlDocument();
            xmldoc.Load(strFileSvcConfigFilePath);

            XmlNode parentNode = xmldoc.SelectSingleNode("/configuration/appSettings");
            XmlNodeList xmlAppSvrChildNodes = xmldoc.SelectNodes("/configuration/appSettings/add");
            foreach (XmlNode xmlTempNode in xmlAppSvrChildNodes)
            {
                if (xmlTempNode is XmlElement)
                {
                    if (xmlTempNode.Attributes.GetNamedItem("key").Value.ToLower() == "SPFViewDir".ToLower())
                    {
                        xmlTempNode.Attributes.GetNamedItem("value").Value = Path.Combine(mstrSPFFilesFolder, "Server Files", "FileService", "View");
                    }

                    if (xmlTempNode.Attributes.GetNamedItem("key").Value.ToLower() == "MMSViewDir".ToLower())
                    {
                        xmlTempNode.Attributes.GetNamedItem("value").Value = Path.Combine(mstrSPFFilesFolder, "Server Files", "FileService", "MMSViewDir");
                    }
                }
            }

            //Save Updated Config File
            xmldoc.Save(strFileSvcConfigFilePath);

            //Update MMSViewDir folder
            UpdateMMSViewDirFolder(pstrSiteName);
        }

        /// <summary>
        /// Builds "&lt;SPFFiles&gt;\Server
        /// Files\FileService\MMSViewDir\&lt;site&gt;Fileserver\Pictures" and fills it from
        /// MMSViewDir\Pictures. If the source Pictures folder is missing, Directory.GetFiles throws
        /// DirectoryNotFoundException after the target folders have been created.
        /// </summary>
        private  void UpdateMMSViewDirFolder(string pstrSiteName = "MMS")
        {
            string ViewDirFullPath = Path.Combine(mstrSPFFilesFolder, "Server Files", "FileService", "MMSViewDir");
            string ViewDirPicsFullPath = Path.Combine(ViewDirFullPath, "Pictures");
            // For the default site this is "MMSViewDir\MMSFileserver", a subfolder of the shared
            // view directory. The copy below therefore never reads and writes the same folder.
            string NewViewDirFullPath = Path.Combine(ViewDirFullPath, pstrSiteName + "Fileserver");

            //Create Folder
            if (!Directory.Exists(NewViewDirFullPath))
            {
                Directory.CreateDirectory(NewViewDirFullPath);
            }

            //Create Pictures folder
            string NewViewDirPicsFullPath = Path.Combine(NewViewDirFullPath, "Pictures");
            if (!Directory.Exists(NewViewDirPicsFullPath))
            {
                Directory.CreateDirectory(NewViewDirPicsFullPath);
            }

            //Copy Files.
            foreach (string fileName in Directory.GetFiles(ViewDirPicsFullPath))
            {
                // Copies only top-level files; subfolders of Pictures are not copied. The true
                // argument overwrites files of the same name, so a rerun refreshes them instead of
                // throwing.
                File.Copy(fileName, Path.Combine(NewViewDirPicsFullPath, Path.GetFileName(fileName)), true);
            }
        }

        /// <summary>
        /// Unlike the appSettings updates, which match key attributes without regard to case, this
        /// matches element names exactly. A section that is missing from the file is skipped
        /// without error.
        /// </summary>
        public void UpdateServerManagerXML(string pstrSiteName = "MMS")
        {
            string strServerManagerConfigFilePath = Path.Combine(mstrSPFFilesFolder, "ServerManager", "SPFServerManager.xml");
            if (!File.Exists(strServerManagerConfigFilePath))
            {
                throw new Exception(strServerManagerConfigFilePath + " file not found.");
            }

            XmlDocument xmldoc = new XmlDocument();
            xmldoc.Load(strServerManagerConfigFilePath);


            //Modify app settings nodes
            XmlNode siteNode = xmldoc.SelectSingleNode("/configuration/application/settings");
            if(siteNode != null)
            {
                foreach (XmlNode settingTempNode in siteNode.ChildNodes)
                {
                    // Empties DefaultDump and DefaultNewLicSrvScriptSQL rather than removing them,
                    // so the elements remain with blank text.
                    if (settingTempNode.Name == "DefaultFolder")
                    {
                        settingTempNode.InnerText = Path.Combine(mstrSPFFilesFolder, "Server Files");
                    }

                    if (settingTempNode.Name == "DefaultDump")
                    {
                        settingTempNode.InnerText = "";
                    }

                    if (settingTempNode.Name == "ActiveSite")
                    {
                        settingTempNode.InnerText = pstrSiteName;
                    }

                    if (settingTempNode.Name == "DefaultNewLicSrvScriptSQL")
                    {
                        settingTempNode.InnerText = "";
                    }
                }
            }

            //Modify site nodes
            siteNode = xmldoc.SelectSingleNode("/configuration/application/sites/site");
            // SelectSingleNode returns only the first site element, so when the file lists several
            // sites, only the first is renamed and repointed.
            if(siteNode != null)
            {
                foreach (XmlNode settingTempNode in siteNode.ChildNodes)
                {
                    if (settingTempNode.Name == "Name")
                    {
                        settingTempNode.InnerText = pstrSiteName;
                    }

                    if (settingTempNode.Name == "VirDirName")
                    {
                        settingTempNode.InnerText = pstrSiteName + "Server";
                    }

                    if (settingTempNode.Name == "Directory")
                    {
                        // Directory and the service directories below point under the site's
                        // folder, <site>Server, the same name as VirDirName.
                        settingTempNode.InnerText = Path.Combine(mstrWebSitesFolder, pstrSiteName + "Server");
                    }

                    // Gives each service its own name built from the site name; for site "MMS"
                    // these are "MMSFileServer", "MMSCacheSvc" and "MMSConfigSvc".
                    if (settingTempNode.Name == "FSSettings")
                    {
                        foreach (XmlNode fsTempNode in settingTempNode.ChildNodes)
                        {
                            if (fsTempNode.Name == "FSName")
                            {
                                fsTempNode.InnerText = pstrSiteName + "FileServer";
                            }

                            if (fsTempNode.Name == "FSDirectory")
                            {
                                fsTempNode.InnerText = Path.Combine(mstrWebSitesFolder, pstrSiteName + "Server", "SPFFileService");
                            }
                        }
                    }

                    if (settingTempNode.Name == "CacheServiceSettings")
                    {
                        foreach (XmlNode cacheSrvTempNode in settingTempNode.ChildNodes)
                        {
                            if (cacheSrvTempNode.Name == "CacheServiceName")
                            {
                                cacheSrvTempNode.InnerText = pstrSiteName + "CacheSvc";
                            }

                            if (cacheSrvTempNode.Name == "CacheServiceDirectory")
                            {
                                cacheSrvTempNode.InnerText = Path.Combine(mstrWebSitesFolder, pstrSiteName + "Server", "SPFCacheService");
                            }
                        }
                    }

                    if (settingTempNode.Name == "ConfigServiceSettings")
                    {
                        foreach (XmlNode configSrvTempNode in settingTempNode.ChildNodes)
                        {
                            if (configSrvTempNode.Name == "ConfigServiceName")
                            {
                                configSrvTempNode.InnerText = pstrSiteName + "ConfigSvc";
                            }

                            if (configSrvTempNode.Name == "ConfigServiceDirectory")
                            {
                                configSrvTempNode.InnerText = Path.Combine(mstrWebSitesFolder, pstrSiteName + "Server", "SPFConfigService");
                            }
                        }
                    }
                }
            }

            //Modify license server nodes
            siteNode = xmldoc.SelectSingleNode("/configuration/application/LicenseServer");
            // The license server always gets the fixed virtual directory "SPFLS" and a folder
            // under "Server Files\LicenseServers", whatever the site name.
            if(siteNode != null)
            {
                foreach (XmlNode settingTempNode in siteNode.ChildNodes)
                {
                    if (settingTempNode.Name == "VirDirName")
                    {
                        settingTempNode.InnerText = "SPFLS";
                    }

                    if (settingTempNode.Name == "Directory")
                    {
                        settingTempNode.InnerText = Path.Combine(mstrSPFFilesFolder, "Server Files", "LicenseServers", "SPFLS");
                    }
                }
            }

            //Save Updated Config File
            xmldoc.Save(strServerManagerConfigFilePath);
        }

        /// <summary>
        /// Follows the same pattern as UpdateSPFAppServerConfig for the license server's
        /// web.config: it copies the database-specific values from SPFServerManager.xml onto
        /// matching keys, sets SPLMDepDllsPath, saves, and then replaces and encrypts the
        /// connection string.
        /// </summary>
        public void UpdateLicenseServerConfig(string pstrDBType, string pstrConnectionString)
        {
            string strLSConfigFilePath = Path.Combine(mstrSPFFilesFolder, "Server Files", "LicenseServers", "SPFLS", "web.config");
            if (!File.Exists(strLSConfigFilePath))
            {
                throw new Exception(strLSConfigFilePath + " file not found.");
            }

            XmlDocument lsXmlDoc = new XmlDocument();
            lsXmlDoc.Load(strLSConfigFilePath);

            XmlNode parentNode = lsXmlDoc.SelectSingleNode("/configuration/appSettings");
            XmlNodeList lsXmlNodeList = lsXmlDoc.SelectNodes("/configuration/appSettings/add");


            string strSrvMngrConfigFilePath = Path.Combine(mstrSPFFilesFolder, "ServerManager", "SPFServerManager.xml");
            XmlDocument xmlsrvmngrdoc = new XmlDocument();
            xmlsrvmngrdoc.Load(strSrvMngrConfigFilePath);
            string xPathSrvMngr = "/configuration/appSettings/";
            if (pstrDBType.ToUpper() == "SQLSERVER")
            {
                xPathSrvMngr = xPathSrvMngr + "mssql";
            }
            else
            {
                xPathSrvMngr = xPathSrvMngr + "oracle";
            }
            XmlNodeList xmlSrvMngrnodelist = xmlsrvmngrdoc.SelectNodes(xPathSrvMngr + "/*");


            // This loop checks every add node for key and value attributes without an XmlElement
            // test, so any add node missing either attribute throws NullReferenceException.
            foreach (XmlNode lsXmlNode in lsXmlNodeList)
            {
                //Update connection string
                foreach (XmlNode xmltempSrvMngrNode in xmlSrvMngrnodelist)
                {
                    if (lsXmlNode.Attributes.GetNamedItem("key").Value.ToLower() == xmltempSrvMngrNode.Attributes.GetNamedItem("key").Value.ToLower())
                    {
                        lsXmlNode.Attributes.GetNamedItem("value").Value = xmltempSrvMngrNode.Attributes.GetNamedItem("value").Value;
                    }
                }

                // Runs after the server manager copy for the same node. If the server manager
                // block also defines SPLMDepDllsPath, this fixed path overrides it.
                if (lsXmlNode.Attributes.GetNamedItem("key").Value.ToLower() == "SPLMDepDllsPath".ToLower())
                {
                    lsXmlNode.Attributes.GetNamedItem("value").Value = Path.Combine(mstrSPFFilesFolder, "Server Files", "LicenseServers", "SPFLS", "SPLMDepDlls");
                }
            }

            //Save
            lsXmlDoc.Save(strLSConfigFilePath);

            //Update Connection String
            UpdateConnectionString(strLSConfigFilePath, pstrDBType, pstrConnectionString);
        }
    }
}
