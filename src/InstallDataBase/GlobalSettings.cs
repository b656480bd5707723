/*
 * Holds every setting of a database install wizard in one shared object, so WPF bindings on many
 * screens read and write the same values. `Current` creates the single instance lazily on first
 * access. Each setter ignores a value equal to the stored one and otherwise raises
 * `PropertyChanged`, often for several names. Some setters also drive other properties: choosing
 * `DBType` sets the Oracle and SQL Server flags, the alias and the Windows-auth choice. Toggling
 * `IsDBExisting` sets the "existing" flags from whatever `DBType` holds at that moment.
 */
namespace InstallDatabase
{
    using System;
    using System.Collections.Generic;
    using System.Windows.Threading;
    using System.Net;
    using System.ComponentModel;
    //
    // This class is implemented using the .NET Singleton pattern combined with 
    // INotifyPropertyChanged nitifications so that it can be used as an application 
    // setting with WPF data binding.
    //
    class GlobalSettings : DispatcherObject, INotifyPropertyChanged
    {
        /// <summary>
        /// Backing field for `Current`, null until the first read of that property.
        /// </summary>
        private static GlobalSettings _current;
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises `PropertyChanged` on the calling thread. The null check skips the call when no
        /// binding or handler has subscribed yet.
        /// </summary>
        private void SendPropertyChanged(String propertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this,
                new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Creates the instance on the first read and returns that same object on every later read.
        /// The constructor is public as well, so an instance built with `new` is a different object
        /// from this one. Because the class derives from `DispatcherObject`, the instance is tied
        /// to the dispatcher of the thread that first reads this property.
        /// </summary>
        public static GlobalSettings Current
        {
            get
            {
                if (GlobalSettings._current == null)
                {
                    GlobalSettings._current = new GlobalSettings();
                }
                return _current;
            }
        }

	/// <summary>
	/// Starts true, so site creation is selected until a screen clears it.
	/// </summary>
	private bool _isCreateSpfSites = true;

        public bool IsCreateSpfSites
        {
            get
            {
                return _isCreateSpfSites;
            }
            set
            {
                if (_isCreateSpfSites != value)
                {
                    _isCreateSpfSites = value;
                    SendPropertyChanged("IsCreateSpfSites");
                }
            }
        }
	
        bool _isCreateLicenseServer;
        /// <summary>
        /// Also raises a notification for `IsNotCreateLicenseServer`, because that property is
        /// computed from the same field and has no setter of its own to announce it.
        /// </summary>
        public bool IsCreateLicenseServer
        {
            get
            {
                return _isCreateLicenseServer;
            }
            set
            {
                if (_isCreateLicenseServer != value)
                {
                    _isCreateLicenseServer = value;
                    SendPropertyChanged("IsCreateLicenseServer");
                    SendPropertyChanged("IsNotCreateLicenseServer");
                }
            }
        }

        /// <summary>
        /// Negation of `IsCreateLicenseServer`, so a binding can enable or show controls for the
        /// opposite case without a converter.
        /// </summary>
        public bool IsNotCreateLicenseServer
        {
            get
            {
                return !_isCreateLicenseServer;
            }
        }

        private string _callavikUrl = "";
        public string CallavikUrl
        {
            get
            {
                return _callavikUrl;
            }
            set
            {
                if (_callavikUrl != value)
                {
                    _callavikUrl = value;
                    SendPropertyChanged("CallavikUrl");
                }
            }
        }

        private bool _isMmsSettings = true;
        public bool IsMmsSettings
        {
            get
            {
                return _isMmsSettings;
            }
            set
            {
                if (_isMmsSettings != value)
                {
                    _isMmsSettings = value;
                    SendPropertyChanged("IsMmsSettings");
                }
            }
        }

        /// <summary>
        /// Read-only view of `TableSpace`. Its own name is never raised, so a binding on this name
        /// does not refresh when `TableSpace` changes.
        /// </summary>
        public string DataTableSpace
        {
            get
            {
                return this.TableSpace;
            }
        }

        /// <summary>
        /// Read-only view of `TableSpaceTemp`. As with `DataTableSpace`, no notification is raised
        /// under this name.
        /// </summary>
        public string DataTempTableSpace
        {
            get
            {
                return this.TableSpaceTemp;
            }
        }

        /// <summary>
        /// Returns the same field as `DataDumpFile`, but no change notification is raised under
        /// this name.
        /// </summary>
        public string CreateTableScriptPath
        {
            get
            {
                return _dataDumpFile;
            }
        }

        bool _isCreatingLicenseServer;
        /// <summary>
        /// Besides its own name, raises `CanBack` and `CanNext`, so anything bound to those names
        /// re-reads them whenever a license-server creation starts or ends.
        /// </summary>
        public bool IsCreatingLicenseServer
        {
            get
            {
                return _isCreatingLicenseServer;
            }
            set
            {
                if (_isCreatingLicenseServer != value)
                {
                    _isCreatingLicenseServer = value;
                    SendPropertyChanged("CanBack");
                    SendPropertyChanged("CanNext");
                    SendPropertyChanged("IsCreatingLicenseServer");
                }
            }
        }

        /// <summary>
        /// Lists the enum values in declaration order, Oracle then SqlServer, for example as items
        /// of a selection control. A new array is built on each read.
        /// </summary>
        public static Array DBTypes
        {
            get
            {
                return Enum.GetValues(typeof(DatabaseTypes));
            }
        }

        DatabaseTypes _dBType;
        /// <summary>
        /// The field starts at the enum default, Oracle, which matches `_isOracle` starting true.
        /// Assigning Oracle to a new instance therefore changes nothing and raises no event.
        /// </summary>
        public DatabaseTypes DBType
        {
            get
            {
                return _dBType;
            }
            set
            {
                if (_dBType != value)
                {
                    _dBType = value;

                    // Switching to SqlServer sets `IsOracle` false and `IsSqlServer` true, and
                    // takes the alias from `Commons.GetSqlInstanceName()`. Switching back to
                    // Oracle restores the fixed alias that the field initializer also uses. Each
                    // alias change also notifies `SiteDBServer`.
                    if (_dBType == DatabaseTypes.Oracle)
                    {
                        IsOracle = true;
                        IsSqlServer = false;
                        OracleAlias = "MMSDB";
                    }
                    else
                    {
                        IsOracle = false;
                        IsSqlServer = true;
                        OracleAlias = Commons.GetSqlInstanceName();
                    }

                    // `IsOracle` and `IsSqlServer` already notify inside their own setters when
                    // they change, so those two names are raised again here.
                    SendPropertyChanged("DBType");
                    SendPropertyChanged("IsOracle");
                    SendPropertyChanged("IsSqlServer");
                }
            }
        }

        bool _isDBExisting;
        /// <summary>
        /// The two "existing" flags are computed from `DBType` only when this value changes.
        /// Changing `DBType` later does not recompute them.
        /// </summary>
        public bool IsDBExisting
        {
            get
            {
                return _isDBExisting;
            }
            set
            {
                if (_isDBExisting != value)
                {
                    _isDBExisting = value;

                    // At most one of the two flags ends up true. For example, with `DBType`
                    // SqlServer, setting this true gives `IsExistingOracle` false and
                    // `IsExistingSqlServer` true, and setting it false clears both.
                    if (_isDBExisting && _dBType == DatabaseTypes.Oracle)
                    {
                        IsExistingOracle = true;
                    }
                    else
                    {
                        IsExistingOracle = false;
                    }

                    if (_isDBExisting && _dBType == DatabaseTypes.SqlServer)
                    {
                        IsExistingSqlServer = true;
                    }
                    else
                    {
                       IsExistingSqlServer = false;
                    }
                    
                    // The `IsNotDBExisting` name is raised too, because that property is derived
                    // from the same field.
                    SendPropertyChanged("IsDBExisting");
                    SendPropertyChanged("IsNotDBExisting");
                }
            } 
        }
        
        public bool IsNotDBExisting
        {
            get
            {
                return !_isDBExisting;
            }
        }

        private bool _isOracle = true;
        /// <summary>
        /// Selecting Oracle turns off Windows authentication.
        /// </summary>
        public bool IsOracle
        {
            get
            {
                return _isOracle;
            }
            set
            {
                if (_isOracle != value)
                {
                    _isOracle = value;
                    SendPropertyChanged("IsOracle");
                }

                // This check runs even when the value did not change, so assigning true always
                // clears `IsUseWindowsAuth`, even if the value was already true.
                if(_isOracle)
                {
                    IsUseWindowsAuth = false;
                }
            }
        }

        bool _isSqlServer;
        public bool IsSqlServer
        {
            get
            {
                return _isSqlServer;
            }
            set
            {
                if (_isSqlServer != value)
                {
                    _isSqlServer = value;
                    SendPropertyChanged("IsSqlServer");
                }
            }
        }

        private bool _isExistingOracle = true;
        public bool IsExistingOracle
        {
            get
            {
                return _isExistingOracle;
            }
            set
            {
                if (_isExistingOracle != value)
                {
                    _isExistingOracle = value;
                    SendPropertyChanged("IsExistingOracle");
                }
            }
        }

        private bool _isExistingSqlServer = true;
        public bool IsExistingSqlServer
        {
            get
            {
                return _isExistingSqlServer;
            }
            set
            {
                if (_isExistingSqlServer != value)
                {
                    _isExistingSqlServer = value;
                    SendPropertyChanged("IsExistingSqlServer");
                }
            }
        }

        string mstrOracleAlias = "MMSDB";
        /// <summary>
        /// The alias field holds the Oracle alias or, for SQL Server, the instance name set by
        /// `DBType`. Changes also notify `SiteDBServer` so bindings on that name re-read their
        /// value.
        /// </summary>
        public string OracleAlias
        {
            get
            {
                return mstrOracleAlias;
            }
            set
            {
                if (mstrOracleAlias != value)
                {
                    mstrOracleAlias = value;
                    SendPropertyChanged("OracleAlias");
                    SendPropertyChanged("SiteDBServer");
                }
            }
        }

        /// <summary>
        /// Defaults for the administrative account used when the database type is Oracle. Either
        /// value can be replaced through its setter from a binding.
        /// </summary>
        private string _sysUserName = "system";
        public string SysUserName
        {
            get
            {
                return _sysUserName;
            }
            set
            {
                if (_sysUserName != value)
                {
                    _sysUserName = value;
                    SendPropertyChanged("SysUserName");
                }
            }
        }

        private string _sysPw = "oracle";
        public string SysPw
        {
            get
            {
                return _sysPw;
            }
            set
            {
                if (_sysPw != value)
                {
                    _sysPw = value;
                    SendPropertyChanged("SysPw");
                }
            }
        }

        private bool _isUseWindowsAuth;
        /// <summary>
        /// Raises the negated `IsNotUseWindowsAuth` name too, so controls bound to either name stay
        /// in step.
        /// </summary>
        public bool IsUseWindowsAuth
        {
            get
            {
                return _isUseWindowsAuth;
            }
            set
            {
                if (_isUseWindowsAuth != value)
                {
                    _isUseWindowsAuth = value;
                    SendPropertyChanged("IsUseWindowsAuth");
                    SendPropertyChanged("IsNotUseWindowsAuth");
                }
            }
        }

        public bool IsNotUseWindowsAuth
        {
            get
            {
                return !_isUseWindowsAuth;
            }
        }

        private string _dataDumpFile;
        /// <summary>
        /// Shares its field with `CreateTableScriptPath`. Only this name is notified on change.
        /// </summary>
        public string DataDumpFile
        {
            get
            {
                return _dataDumpFile;
            }
            set
            {
                if (_dataDumpFile != value)
                {
                    _dataDumpFile = value;
                    SendPropertyChanged("DataDumpFile");
                }
            }
        }

        private string _databaseUserName;
        public string DatabaseUserName
        {
            get
            {
                return _databaseUserName;
            }
            set
            {
                if (_databaseUserName != value)
                {
                    _databaseUserName = value;
                    SendPropertyChanged("DatabaseUserName");
                }
            }
        }

        private string _databaseName;
        public string DatabaseName
        {
            get
            {
                return _databaseName;
            }
            set
            {
                if (_databaseName != value)
                {
                    _databaseName = value;
                    SendPropertyChanged("DatabaseName");
                }
            }
        }

        private string _databasePw = "";
        public string DatabasePw
        {
            get
            {
                return _databasePw;
            }
            set
            {
                if (_databasePw != value)
                {
                    _databasePw = value;
                    SendPropertyChanged("DatabasePw");
                }
            }
        }

        private string _databasePwCnfrm = "";
        public string DatabasePwCnfrm
        {
            get
            {
                return _databasePwCnfrm;
            }
            set
            {
                if (_databasePwCnfrm != value)
                {
                    _databasePwCnfrm = value;
                    SendPropertyChanged("DatabasePwCnfrm");
                }
            }
        }

        private string _defaultTableSpacePath = "";
        /// <summary>
        /// Unlike most setters here, this one raises no `PropertyChanged`, so a binding reads it
        /// only when the binding itself re-evaluates.
        /// </summary>
        public string DefaultTableSpacePath
        {
            get
            {
                return _defaultTableSpacePath;
            }
            set
            {
                if (_defaultTableSpacePath != value)
                {
                    _defaultTableSpacePath = value;
                }
            }
        }

        private string _fTRName = "";
        /// <summary>
        /// Read-only. The field starts empty and no member of this class assigns it.
        /// </summary>
        public string FTRName
        {
            get
            {
                return _fTRName;
            }
        }

        private string _virDirPath = "";
        /// <summary>
        /// Read-only. The field starts empty and no member of this class assigns it.
        /// </summary>
        public string VirDirPath
        {
            get
            {
                return _virDirPath;
            }
        }

        private List<string> _tableSpaces= new List<string>();
        /// <summary>
        /// The comparison is by reference. Adding to or removing from the current list raises
        /// nothing; only assigning a different list instance notifies bindings.
        /// </summary>
        public List<string> TableSpaces
        {
            get
            {
                return _tableSpaces;
            }
            set
            {
                if (_tableSpaces != value)
                {
                    _tableSpaces = value;
                    SendPropertyChanged("TableSpaces");
                }
            }
        }

        private List<string> _tableSpacesTemp = new List<string>();
        /// <summary>
        /// Same reference rule as `TableSpaces`: mutating the list in place sends no notification.
        /// </summary>
        public List<string> TableSpacesTemp
        {
            get
            {
                return _tableSpacesTemp;
            }
            set
            {
                if (_tableSpacesTemp != value)
                {
                    _tableSpacesTemp = value;
                    SendPropertyChanged("TableSpacesTemp");
                }
            }
        }

        private string _tableSpace;
        public string TableSpace
        {
              get
              {
                   return _tableSpace;
              }
              set
              {
                   if(_tableSpace != value)
                   {
                         _tableSpace = value;
                         SendPropertyChanged("TableSpace");
                   }
              }
        }

        private string _tableSpaceTemp;
        public string TableSpaceTemp
        {
            get
            {
                return _tableSpaceTemp;
            }
            set
            {
                if (_tableSpaceTemp != value)
                {
                    _tableSpaceTemp = value;
                    SendPropertyChanged("TableSpaceTemp");
                }
            }
        }

        /// <summary>
        /// Auto-property without change notification.
        /// </summary>
        public string DefaultDataFilePath { get; set; }

        /// <summary>
        /// Rebuilt through a DNS lookup of the local host on every read, so each read returns a new
        /// list. The order is every address, then every alias, then the host name. For example, a
        /// host with two addresses and no aliases yields three entries.
        /// </summary>
        public List<string> MmsServerNames
        {
            get
            {
                List<string> names = new List<string>();

                IPHostEntry curHostEntry = Dns.GetHostByName(Dns.GetHostName());
                foreach (IPAddress curAddr in curHostEntry.AddressList)
                {
                    names.Add(string.Format("{0}", curAddr.ToString()));
                }
                foreach (string curAlias in curHostEntry.Aliases)
                {
                    names.Add(string.Format("{0}", curAlias));
                }
                names.Add(string.Format("{0}", curHostEntry.HostName));

                return names;
            }
        }
        
        string _mmsServerName;
        /// <summary>
        /// Also overwrites `MmsFileServerName` with the same value and notifies both names. To use
        /// a separate file server, set `MmsFileServerName` after this property.
        /// </summary>
        public string MmsServerName
        {
            get
            {
                return _mmsServerName;
            }
            set
            {
                if (_mmsServerName != value)
                {
                    _mmsServerName = value;
                    _mmsFileServerName = value;
                    SendPropertyChanged("MmsServerName");
                    SendPropertyChanged("MmsFileServerName");
                }
            }
        }

        private string _mmsSiteName = "MMSServer";
        public string MmsSiteName
        {
            get
            {
                return _mmsSiteName;
            }
            set
            {
                if (_mmsSiteName != value)
                {
                    _mmsSiteName = value;
                    SendPropertyChanged("MmsSiteName");
                }
            }
        }

        /// <summary>
        /// Built the same way as `MmsServerNames`, with a fresh DNS lookup and a new list on each
        /// read.
        /// </summary>
        public List<string> MmsFileServerNames
        {
            get
            {
                List<string> names = new List<string>();

                IPHostEntry curHostEntry = Dns.GetHostByName(Dns.GetHostName());
                foreach(IPAddress curAddr in curHostEntry.AddressList)
                {
                    names.Add(string.Format("{0}", curAddr.ToString()));
                }
                foreach (string curAlias in curHostEntry.Aliases)
                {
                    names.Add(string.Format("{0}", curAlias));
                }
                names.Add(string.Format("{0}", curHostEntry.HostName));

                return names;
            }
        }

        private string _mmsFileServerName;
        /// <summary>
        /// Can hold a value different from `MmsServerName`, but only until `MmsServerName` is next
        /// changed.
        /// </summary>
        public string MmsFileServerName
        {
            get
            {
                return _mmsFileServerName;
            }
            set
            {
                if (_mmsFileServerName != value)
                {
                    _mmsFileServerName = value;
                    SendPropertyChanged("MmsFileServerName");
                }
            }
        }

        private string _mmsFileSiteName = "MMSFileServer";
        public string MmsFileSiteName
        {
            get
            {
                return _mmsFileSiteName;
            }
            set
            {
                if (_mmsFileSiteName != value)
                {
                    _mmsFileSiteName = value;
                    SendPropertyChanged("MmsFileSiteName");
                }
            }
        }

        private string _mmsVaultPath = "C:\\Vaults";
        /// <summary>
        /// The backslash is escaped in the literal, so the default path contains a single
        /// backslash.
        /// </summary>
        public string MmsVaultPath
        {
            get
            {
                return _mmsVaultPath;
            }
            set
            {
                if (_mmsVaultPath != value)
                {
                    _mmsVaultPath = value;
                    SendPropertyChanged("MmsVaultPath");
                }
            }
        }

        private string _qdasServerName;
        /// <summary>
        /// No `PropertyChanged` is raised for this setter or the next two, so UI bound to them does
        /// not refresh when code elsewhere changes them.
        /// </summary>
        public string QdasServerName
        {
            get
            {
                return _qdasServerName;
            }
            set
            {
                if (_qdasServerName != value)
                {
                    _qdasServerName = value;
                }
            }
        }

        private string _qdasSiteName;
        public string QdasSiteName
        {
            get
            {
                return _qdasSiteName;
            }
            set
            {
                if (_qdasSiteName != value)
                {
                    _qdasSiteName = value;
                }
            }
        }

        private string _dataServerName;
        public string DataServerName
        {
            get
            {
                return _dataServerName;
            }
            set
            {
                if (_dataServerName != value)
                {
                    _dataServerName = value;
                }
            }
        }

        /// <summary>
        /// Every field is set by its initializer or left at its default, so nothing runs here.
        /// </summary>
        public GlobalSettings()
        {
            
        }
    }

    /// <summary>
    /// Oracle is the first member and therefore the default value of `_dBType`. This is why a fresh
    /// settings object starts out treated as Oracle.
    /// </summary>
    enum DatabaseTypes
    {
        Oracle,
        SqlServer
    }
}
