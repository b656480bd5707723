/*
 * Sets up the install folders, checks for administrator rights, and then either opens the main
 * window or shuts down. A command-line argument or the executable's own location gives two root
 * folders, and every other path is built from them and stored in static Commons fields. Those
 * fields must be filled before UpdateSpfTraceLogsFolder runs, because it reads them. A process
 * without administrator rights relaunches itself with the runas verb and exits. The elevated
 * process creates the TraceLogs folders and points the listeners in each service's
 * tracesettings.config at them. A "-U" run stops after that work, and any other run opens
 * MainWindow.
 */
using System;

using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.IO;
using System.Security.Principal;
using System.Reflection;
using System.Diagnostics;
using System.Xml.Linq;
namespace InstallDatabase
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Argument matching is case-sensitive. A first argument of "-u" is neither blank nor "-U",
        /// so it is taken as the MMS folder.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {

            // With no arguments, a blank first argument or "-U", the folders come from this
            // executable's own location: SPF is the base directory and MMS is its parent. Any
            // other first argument is the MMS folder, and SPF is its SpfFiles subfolder. The count
            // test comes first so that Args[0] is never read from an empty array.
            if ((0 == e.Args.Count())
                || (String.IsNullOrWhiteSpace(e.Args[0])
                || ("-U".Equals(e.Args[0]))))
            {
                Commons.SPFInstallDir = AppDomain.CurrentDomain.BaseDirectory;
                Commons.MmsInstallDir = new DirectoryInfo(System.AppDomain.CurrentDomain.BaseDirectory).Parent.FullName;
            }
            else
            {
                // For example, an argument of D:\Apps\MMS gives SPFInstallDir D:\Apps\MMS\SpfFiles
                // and SPFTraceLogsDir D:\Apps\MMS\SpfFiles\Server Files\TraceLogs.
                Commons.MmsInstallDir = e.Args[0];
                Commons.SPFInstallDir = Path.Combine(Commons.MmsInstallDir, "SpfFiles");
            }
            // Every path below comes from SPFInstallDir or MmsInstallDir, so changing either root
            // moves the whole tree with it.
            Commons.SPFSrvMgrInstallDir = Path.Combine(Commons.SPFInstallDir, @"ServerManager");
            Commons.SPFSrvFileInstallDir = Path.Combine(Commons.SPFInstallDir, @"Server Files");
            Commons.SPFTraceLogsDir = Path.Combine(Commons.SPFSrvFileInstallDir, @"TraceLogs");
            Commons.SPFWebSitesInstallDir = Path.Combine(Commons.SPFSrvFileInstallDir, @"Web_Sites");
            Commons.SPFFileServiceInstallDir = Path.Combine(Commons.SPFSrvFileInstallDir, @"FileService");
            Commons.MMSServerPath = Path.Combine(Commons.SPFWebSitesInstallDir, "MMSServer");
            Commons.MMSCacheSvcPath = Path.Combine(Commons.MMSServerPath, "SPFCacheService");
            Commons.SPFConfigServicePath = Path.Combine(Commons.MMSServerPath, "SPFConfigService");
            Commons.SPFFileServicePath = Path.Combine(Commons.MMSServerPath, "SPFFileService");
            Commons.SPFAuthenticationPath = Path.Combine(Commons.SPFConfigServicePath, "SPFAuthentication");
            Commons.SPFViewDirPath = Path.Combine(Commons.SPFFileServiceInstallDir, "View");
            Commons.MMSViewDirPath = Path.Combine(Commons.SPFFileServiceInstallDir, "MMSViewDir");
            // Only the four folders under MMSServer go in this list: the MMS server itself, the
            // cache service, the config service and the file service.
            Commons.lstPath = new List<string> { Commons.MMSServerPath, Commons.MMSCacheSvcPath, Commons.SPFConfigServicePath, Commons.SPFFileServicePath };

            Commons.SPFLSPath = Path.Combine(Commons.SPFSrvFileInstallDir, @"LicenseServers", @"SPFLS");
            Commons.UsersAndPermissionsScripts = Path.Combine(Commons.SPFSrvMgrInstallDir, @"UsersAndPermissionsScripts");
            // The database scripts are expected directly in the SPF root, not in a subfolder.
            Commons.DatabaseScripts = Commons.SPFInstallDir;

            // This log sits under SPFInstallDir\SpfServerManager, which is a different folder from
            // SPFSrvMgrInstallDir (SPFInstallDir\ServerManager).
            Commons.PermissionsLog = Path.Combine(Commons.SPFInstallDir, "SpfServerManager", "Logs", "Permissions.log");

            Commons.SPFSharedSettingsPath = System.IO.Path.Combine(Commons.SPFConfigServicePath, @"SPFSharedSettings");

            // The file name comes from the SVRMGR_XML constant in Commons.
            Commons.ServerManagerXML = Path.Combine(Commons.SPFSrvMgrInstallDir, Commons.SVRMGR_XML);

            // These MMS files come from MmsInstallDir, the folder above SPFInstallDir.
            Commons.MmsConfigureFileName = Path.Combine(Commons.MmsInstallDir, "Web.config");
            Commons.XMLFileFullName = Path.Combine(Commons.MmsInstallDir, "Settings", "ServerSettings.xml");

            // The elevation check comes first, so a non-administrator instance relaunches itself
            // before it creates folders or rewrites the trace settings; only the elevated copy
            // does that.
            CheckAdministrator();

            // This runs before base.OnStartup, so the trace settings are rewritten before any
            // Startup handlers run or any window opens.
            UpdateSpfTraceLogsFolder();
            base.OnStartup(e);

            // Any() guards the index. A "-U" run has still resolved the paths and updated the
            // trace settings by this point; it just ends without showing a window.
            if (e.Args.Any() && "-U".Equals(e.Args[0]))
            {
                Current.Shutdown();
            }
            else
            {
                // This is the only branch that sets a startup window.
                this.StartupUri = new Uri("MainWindow.xaml", UriKind.RelativeOrAbsolute);
            }
        }

        /// <summary>
        /// Makes sure this process is elevated. IsInRole checks the token the process is actually
        /// running with. Under UAC, a member of Administrators whose process was not elevated fails
        /// this check and is relaunched.
        /// </summary>
        private void CheckAdministrator()
        {
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal(identity);

            if (!principal.IsInRole(WindowsBuiltInRole.Administrator))
            {
                // The relaunched copy gets the same arguments, so it takes the same folders and sees
                // "-U". Each is quoted, its trailing backslashes doubled so that they stay its own.
                ProcessStartInfo processInfo = new ProcessStartInfo(Assembly.GetExecutingAssembly().CodeBase);
                // For example, the argument C:\MMS\ is 7 characters long, and its TrimEnd result
                // is 6. One backslash is appended, giving "C:\MMS\\", so the closing quote is
                // still read as the end of the argument rather than an escaped quote.
                processInfo.Arguments = String.Join(" ", Environment.GetCommandLineArgs().Skip(1)
                    .Select(a => "\"" + a + new String('\\', a.Length - a.TrimEnd('\\').Length) + "\""));
                // Shell execution is required for the runas verb to have any effect.
                processInfo.UseShellExecute = true;
                processInfo.Verb = "runas";
                try
                {
                    // If the user declines the elevation prompt, Process.Start throws, and the
                    // exception is ignored.
                    Process.Start(processInfo);
                }
                catch(Exception)
                {
                }
                // The unelevated process always ends here with exit code 0, whether or not the
                // elevated copy was started.
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// Creates the TraceLogs folders and rewrites up to five tracesettings.config files: the
        /// SPFLS license server, the MMS server, the cache service, the config service and the file
        /// service. Each file is handled the same way. If it exists, it is loaded, the first
        /// listeners child of its root is found, and the fileName of each named listener in it is
        /// set. A missing file, a missing listeners element or an unnamed listener is skipped.
        /// </summary>
        private void UpdateSpfTraceLogsFolder()
        {
            if (!Directory.Exists(Commons.SPFTraceLogsDir))
            {
                Directory.CreateDirectory(Commons.SPFTraceLogsDir);
            }

            string strPath = Path.Combine(Commons.SPFLSPath, "tracesettings.config");
           
            string spflsTracePath;
            if (File.Exists(strPath))
            {
                spflsTracePath = Path.Combine(Commons.SPFTraceLogsDir, "SPFLS", "LicenseServiceTraceRolling.log");
                // A file that is not well-formed XML makes Load throw, and nothing in this method
                // catches it.
                XElement xmlConfig = XElement.Load(strPath);
                if (xmlConfig != null)
                {
                    // Elements searches only the root's direct children, so a listeners element
                    // nested deeper is not found and the file is not saved.
                    XElement listeners = xmlConfig.Elements("listeners").FirstOrDefault();
                    if (listeners != null)
                    {
                        // The name attribute's Value is read without a null check, so every add
                        // element scanned before a match must carry a name attribute.
                        XElement traceListener = listeners.Elements("add").FirstOrDefault(e => e.Attribute("name").Value == "Rolling TraceListener");
                        if (traceListener != null)
                            traceListener.SetAttributeValue("fileName", spflsTracePath);
                        // The file is saved whenever a listeners element exists, even if no
                        // listener matched.
                        xmlConfig.Save(strPath);
                    }

                }
            }

            // The variable is reused here as the MMSServer log folder, and the four service
            // configs below all direct their logs into it.
            spflsTracePath = Path.Combine(Commons.SPFTraceLogsDir, "MMSServer");
            if (!Directory.Exists(spflsTracePath))
            {
                Directory.CreateDirectory(spflsTracePath);
            }

            // The MMS server config is the only one that gets four listeners: the rolling, XML,
            // API and metering listeners.
            strPath = Path.Combine(Commons.MMSServerPath, "tracesettings.config");
            if (File.Exists(strPath))
            {
                string rollingPath = Path.Combine(spflsTracePath, "SPFServerTraceRolling.log");
                string XMLPath = Path.Combine(spflsTracePath, "SPFServerTraceRolling.svclog");
                string APIPath = Path.Combine(spflsTracePath, "SPFServerAPITraceRolling.log");
                string MeteringPath = Path.Combine(spflsTracePath, "SPFServerMetering.log");
                XElement xmlConfig = XElement.Load(strPath);
                if (xmlConfig != null)
                {
                    XElement listeners = xmlConfig.Elements("listeners").FirstOrDefault();
                    if (listeners != null)
                    {
                        XElement traceListener = listeners.Elements("add").FirstOrDefault(e => e.Attribute("name").Value == "Rolling TraceListener");
                        if (traceListener != null)
                            traceListener.SetAttributeValue("fileName", rollingPath);

                        // Each lookup scans the listeners element again from the start, and only
                        // the first add element with a given name is changed.
                        traceListener = listeners.Elements("add").FirstOrDefault(e => e.Attribute("name").Value == "XML Trace Listener");
                        if (traceListener != null)
                            traceListener.SetAttributeValue("fileName", XMLPath);

                        traceListener = listeners.Elements("add").FirstOrDefault(e => e.Attribute("name").Value == "API Rolling TraceListener");
                        if (traceListener != null)
                            traceListener.SetAttributeValue("fileName", APIPath);

                        traceListener = listeners.Elements("add").FirstOrDefault(e => e.Attribute("name").Value == "Metering Rolling TraceListener");
                        if (traceListener != null)
                            traceListener.SetAttributeValue("fileName", MeteringPath);
                        xmlConfig.Save(strPath);
                    }

                }
            }

            // The cache service writes its rolling and XML logs into the same MMSServer folder,
            // with file names prefixed CacheService.
            strPath = Path.Combine(Commons.MMSCacheSvcPath, "tracesettings.config");
            if (File.Exists(strPath))
            {
                string rollingPath = Path.Combine(spflsTracePath, "CacheServiceTraceRolling.log");
                string XMLPath = Path.Combine(spflsTracePath, "CacheServiceTraceXml.svclog");
                XElement xmlConfig = XElement.Load(strPath);
                if (xmlConfig != null)
                {
                    XElement listeners = xmlConfig.Elements("listeners").FirstOrDefault();
                    if (listeners != null)
                    {
                        XElement traceListener = listeners.Elements("add").FirstOrDefault(e => e.Attribute("name").Value == "Rolling TraceListener");
                        if (traceListener != null)
                            traceListener.SetAttributeValue("fileName", rollingPath);

                        traceListener = listeners.Elements("add").FirstOrDefault(e => e.Attribute("name").Value == "XML Trace Listener");
                        if (traceListener != null)
                            traceListener.SetAttributeValue("fileName", XMLPath);

                        xmlConfig.Save(strPath);
                    }

                }
            }

            // The config service follows the same pattern, with file names prefixed ConfigService.
            strPath = Path.Combine(Commons.SPFConfigServicePath, "tracesettings.config");
            if (File.Exists(strPath))
            {
                string rollingPath = Path.Combine(spflsTracePath, "ConfigServiceTraceRolling.log");
                string XMLPath = Path.Combine(spflsTracePath, "ConfigServiceTraceXml.svclog");
                XElement xmlConfig = XElement.Load(strPath);
                if (xmlConfig != null)
                {
                    XElement listeners = xmlConfig.Elements("listeners").FirstOrDefault();
                    if (listeners != null)
                    {
                        XElement traceListener = listeners.Elements("add").FirstOrDefault(e => e.Attribute("name").Value == "Rolling TraceListener");
                        if (traceListener != null)
                            traceListener.SetAttributeValue("fileName", rollingPath);

                        traceListener = listeners.Elements("add").FirstOrDefault(e => e.Attribute("name").Value == "XML Trace Listener");
                        if (traceListener != null)
                            traceListener.SetAttributeValue("fileName", XMLPath);

                        xmlConfig.Save(strPath);
                    }

                }
            }

            // The file service is handled last, with file names prefixed SPFFileServices, again in
            // the MMSServer folder.
            strPath = Path.Combine(Commons.SPFFileServicePath, "tracesettings.config");
            if (File.Exists(strPath))
            {
                string rollingPath = Path.Combine(spflsTracePath, "SPFFileServicesTraceRolling.log");
                string XMLPath = Path.Combine(spflsTracePath, "SPFFileServicesTraceRolling.svclog");
                XElement xmlConfig = XElement.Load(strPath);
                if (xmlConfig != null)
                {
                    XElement listeners = xmlConfig.Elements("listeners").FirstOrDefault();
                    if (listeners != null)
                    {
                        XElement traceListener = listeners.Elements("add").FirstOrDefault(e => e.Attribute("name").Value == "Rolling TraceListener");
                        if (traceListener != null)
                            traceListener.SetAttributeValue("fileName", rollingPath);

                        traceListener = listeners.Elements("add").FirstOrDefault(e => e.Attribute("name").Value == "XML Trace Listener");
                        if (traceListener != null)
                            traceListener.SetAttributeValue("fileName", XMLPath);

                        xmlConfig.Save(strPath);
                    }

                }
            }
        }

    }
}
