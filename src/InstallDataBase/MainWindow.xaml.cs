/*
 * Drives a four-page WPF wizard that prepares an Oracle or SQL Server database and saves server
 * settings. Page 0 checks the system connection, page 1 proposes and checks the data user,
 * database and dump file, page 2 runs the setup on a background thread, and page 3 is the finished
 * page. Every step reads and writes the shared GlobalSettings.Current object and calls the static
 * SpfDatabaseManager. NextOnDbSystem must succeed before NextInitSchemaWindow fills in defaults,
 * and setting StepIndex to 2 is what starts the worker. Server names and the vault path are loaded
 * from an XML file at construction and written back to it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.Win32;
using System.Xml;

namespace InstallDatabase
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        
        /// <summary>
        /// Backing field for Current; it stays null until Current is first read.
        /// </summary>
        private static MainWindow _current;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged for one property. The event is copied into a local under the
        /// lock, so the null check and the call both use the same subscriber list even if handlers
        /// are added or removed in between.
        /// </summary>
        protected void SendPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = null;
            lock (this)
            {
                handler = PropertyChanged;
            }
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        /// <summary>
        /// Wizard page number: 0 system connection, 1 data schema, 2 creating, 3 finished.
        /// StackPanelNext_MouseDown can also move it to 4.
        /// </summary>
        private int _stepIndex;
        /// <summary>
        /// The first read constructs a MainWindow, which also loads the XML settings. Every later
        /// read returns that same instance.
        /// </summary>
        public static MainWindow Current
        {
            get
            {
                if (_current == null)
                    _current = new MainWindow();
                return _current;
            }
        }
        /// <summary>
        /// current step index;
        /// step0:database system;step1:data schema;step2:creating;step3:finished
        /// </summary>
        public int StepIndex
        {
            get { return _stepIndex; }
            set
            {
                // Setting the current value again raises no notifications and does not start
                // another worker.
                if (_stepIndex != value)
                {
                    _stepIndex = value;
                    // CanBack, CanNext and IsFinished are derived from _stepIndex, so they are
                    // raised on every page change for the bindings to re-read them.
                    SendPropertyChanged("StepIndex");
                    SendPropertyChanged("CanBack");
                    SendPropertyChanged("CanNext");
                    SendPropertyChanged("IsFinished");
                    // Entering page 2 starts the creation worker. Because this runs before
                    // IsEnableNext is raised, thrd is already started when that property is read,
                    // so Next is shown disabled while the thread is alive.
                    if (value == 2)
                    {
                        NextCreate();
                    }
                    SendPropertyChanged("IsEnableNext");
                }
            }
        }

        /// <summary>
        /// 是否可用前一步
        /// </summary>
        public bool CanBack
        {
            // True only on page 1. Page 0 has no earlier page, and from page 2 on creation has
            // begun. For example, _stepIndex 2 gives 2 < 2, which is false.
            get { return (_stepIndex > 0 && _stepIndex < 2); }
        }

        /// <summary>
        /// 是否可用下一步
        /// </summary>
        public bool CanNext
        {
            get
            {
                // True on pages 0, 1 and 2. It becomes false on page 3 and stays false after page
                // 4.
                return _stepIndex < 3;
            }
        }

        /// <summary>
        /// 是否允许点击Next按钮
        /// </summary>
        public bool IsEnableNext
        {
            get
            {
                // Requires both a page below 3 and no running worker. On page 2 with thrd alive
                // this is false. When the worker ends, ShowPro enables spNext directly and does
                // not go through this property.
                return (_stepIndex < 3 && (thrd == null || !thrd.IsAlive));
            }
        }

        /// <summary>
        /// 是否已经完成
        /// </summary>
        public bool IsFinished
        {
            get { return (_stepIndex == 3); }
        }

        /// <summary>
        /// InitializeComponent must run first, because the following lines use SysPassword and
        /// settings that the bindings show.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            // Cleared so that NextInitSchemaWindow takes its non-license branch and proposes the
            // MMS_DATA or Mms_Data names.
            GlobalSettings.Current.IsCreatingLicenseServer = false;
            LoadParamsFromXMLFile();
            // PasswordBox.Password is not a bindable dependency property, so the loaded value is
            // copied in by hand here and read back on Next.
            SysPassword.Password = GlobalSettings.Current.SysPw;
        }

        /// <summary>
        /// 凸显字体
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TextBlock_MouseEnter(object sender, MouseEventArgs e)
        {
            // Starting at the hovered StackPanel, the loop repeatedly takes child index 1 until it
            // reaches a TextBlock, which it enlarges and colours blue. Each level it passes
            // through must have at least two visual children. If the sender is not a StackPanel,
            // temp is null and only the cursor changes.
            DependencyObject temp = sender as StackPanel;
            while (temp != null)
            {
                temp = VisualTreeHelper.GetChild(temp, 1);
                if (temp is TextBlock)
                {
                    (temp as TextBlock).Foreground = Brushes.Blue;
                    (temp as TextBlock).FontSize = 23;
                    break;
                }
            }
            Cursor = Cursors.Hand;

        }

        /// <summary>
        /// 恢复字体
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TextBlock_MouseLeave(object sender, MouseEventArgs e)
        {
            // The same walk as TextBlock_MouseEnter, restoring the size to 17 and the colour to
            // black.
            DependencyObject temp = sender as StackPanel;
            while (temp != null)
            {
                temp = VisualTreeHelper.GetChild(temp, 1);
                if (temp is TextBlock)
                {
                    (temp as TextBlock).Foreground = Brushes.Black;
                    (temp as TextBlock).FontSize = 17;
                    break;
                }
            }
            Cursor = Cursors.Arrow;
        }

        #region MouseDown handler
        /// <summary>
        /// 如果没有C:\Temp\目录，则创建此目录
        /// </summary>
        private void CreateTempFolder()
        {
            // Creates C:\Temp only when it is absent, so calling this repeatedly does nothing
            // more.
            if (!Directory.Exists("C:\\Temp"))
            {
                Directory.CreateDirectory("C:\\Temp");
            }
        }

        /// <summary>
        /// 向前导航
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void StackPanelBack_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // No page has extra work on Back. Every case falls through to the shared decrement.
            switch (StepIndex)
            {
                case 1:
                    break;
                case 2:
                    break;
                case 3:
                    break;
            }
            // The decrement goes through the StackIndex setter, so bindings are notified, and
            // landing on 2 would call NextCreate.
            StepIndex--;
        }

        /// <summary>
        /// 向后刷新
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void StackPanelNext_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Each page copies its PasswordBox values into GlobalSettings, validates them, and
            // advances only on success. On failure the method returns and the page stays where it
            // was.
            switch (StepIndex)
            {
                case 0:
                    // Copied before validation, because NextOnDbSystem reads SysPw from
                    // GlobalSettings and not from the box.
                    GlobalSettings.Current.SysPw = SysPassword.Password;
                    if (NextOnDbSystem() == false)
                    {
                        return;
                    }
                    // NextInitSchemaWindow overwrites DatabasePw and DatabasePwCnfrm with its
                    // defaults. The two boxes are then filled from them: empty for Oracle, a fixed
                    // proposed value for SQL Server.
                    NextInitSchemaWindow();
                    tbDatabasePassword.Password = GlobalSettings.Current.DatabasePw;
                    tbDatabasePasswordConfirm.Password = GlobalSettings.Current.DatabasePwCnfrm;
                    StepIndex = 1;
                    break;
                case 1:
                    GlobalSettings.Current.DatabasePw = tbDatabasePassword.Password;
                    GlobalSettings.Current.DatabasePwCnfrm = tbDatabasePasswordConfirm.Password;
                    // The wait cursor covers checks that may query the server. Every exit path
                    // below puts the arrow back.
                    this.Cursor = Cursors.Wait;
                    if (GlobalSettings.Current.IsOracle)
                    {
                        if (NextOnDataSchemaOracle() == false)
                        {
                            this.Cursor = Cursors.Arrow;
                            return;
                        }
                    }
                    else
                    {
                        if (NextOnDataSchemaSqlSrv() == false)
                        {
                            this.Cursor = Cursors.Arrow;
                            return;
                        }
                    }
                    this.Cursor = Cursors.Arrow;
                    StepIndex = 2;
                    break;
                // Reached when Next is pressed after the worker has re-enabled spNext at 100%.
                case 2:
                    StepIndex = 3;
                    break;
                // Page 3 has CanNext false. If this case is reached anyway, it moves to 4, where
                // IsFinished is false again.
                case 3:
                    StepIndex = 4;
                    break;
            }
        }

        /// <summary>
        /// 退出
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void StackPanelExit_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // On the creating and finished pages the user must confirm the exit. Answering No
            // keeps the application running.
            if (StepIndex == 2 || StepIndex == 3)
            {
                if (MessageBoxResult.No == MessageBox.Show("The installation is processing, do you want exit?", "Configurations of SMART Quality", MessageBoxButton.YesNo, MessageBoxImage.Exclamation))
                {
                    return;
                }
            }
            // The worker threads are background threads, so they do not keep the process alive
            // after Shutdown.
            App.Current.Shutdown();
        }

        private void StackPanelFinish_MouseDown(object sender, MouseButtonEventArgs e)
        {
            App.Current.Shutdown();
        }

        #endregion

        #region next handler
        /// <summary>
        /// Checks page 0 in a fixed order: server or alias, then system user and password, then a
        /// live connection. For a new database it also loads the Oracle tablespaces or the SQL
        /// Server data file path. Each check shows a message and returns false. Exceptions are
        /// shown through ShowErrorMessage and also give false, and the finally block restores the
        /// cursor in every case.
        /// </summary>
        private bool NextOnDbSystem()
        {
            const string typename = "{0} in NextOnDbSystem";
            bool result = true;

            try
            {
                // OracleAlias is required in both modes. For SQL Server it holds the server name,
                // which is why the message differs.
                if (string.IsNullOrWhiteSpace(GlobalSettings.Current.OracleAlias))
                {
                    if (GlobalSettings.Current.IsOracle)
                    {
                        MessageBox.Show("Please enter a value for Oracle alias.", "SmartPlant Foundation Server Configuration", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        return false;

                    }
                    else
                    {
                        MessageBox.Show("Please enter a value for site database server.", "SmartPlant Foundation Server Configuration", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        return false;
                    }
                }

                // System credentials are only needed when a new database is created and Windows
                // authentication is off. An existing database skips this check and the next one.
                if (GlobalSettings.Current.IsNotDBExisting && GlobalSettings.Current.IsNotUseWindowsAuth &&
                    string.IsNullOrWhiteSpace(GlobalSettings.Current.SysUserName))
                {
                    MessageBox.Show("Please enter a value for system user.", "SmartPlant Foundation Server Configuration", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return false;
                }

                if (GlobalSettings.Current.IsNotDBExisting && GlobalSettings.Current.IsNotUseWindowsAuth && string.IsNullOrWhiteSpace(
                    GlobalSettings.Current.SysPw))
                {
                    MessageBox.Show("Please enter a value for system password.", "SmartPlant Foundation Server Configuration",MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return false;
                }


                // Only a new database gets a connection test here. For an existing database the
                // method returns true without contacting the server.
                if (GlobalSettings.Current.IsNotDBExisting)
                {
                    this.Cursor = Cursors.Wait;
                    string connStr;
                    if (GlobalSettings.Current.IsOracle)
                    {
                        // With user "admin", password "pw" and alias "DB1", this gives "User
                        // Id=admin;Password=pw;Data Source=DB1;".
                        connStr = "User Id=" + GlobalSettings.Current.SysUserName + ";Password=" +
					             GlobalSettings.Current.SysPw + ";Data Source=" +
					             GlobalSettings.Current.OracleAlias + ";";
                    }
                    else
                    {
                        if (GlobalSettings.Current.IsUseWindowsAuth)
                        {
                            // With server "DB1", this gives "Server=DB1;Trusted_Connection=yes;",
                            // with no user or password.
                            connStr = "Server=" + GlobalSettings.Current.OracleAlias
                                      + ";Trusted_Connection=yes;";
                            
                        }
                        else
                        {
                            connStr = "User Id=" + GlobalSettings.Current.SysUserName + ";Password=" +
                                         GlobalSettings.Current.SysPw + ";Data Source=" +
                                         GlobalSettings.Current.OracleAlias + ";";
                        }
                    }

                    // A failed test returns false before anything is stored, so
                    // SystemConnectionString keeps its earlier value.
                    if (SpfDatabaseManager.TestConnectDatabase(connStr) == false)
                    {
                        return false;
                    }

                    if (GlobalSettings.Current.IsOracle)
                    {
                        // These lists are what NextInitSchemaWindow extends with the proposed
                        // tablespace names.
                        GlobalSettings.Current.DefaultTableSpacePath = SpfDatabaseManager.SetDefaultTableSpacePath();
                        GlobalSettings.Current.TableSpaces = SpfDatabaseManager.GetTableSpaces();
                        GlobalSettings.Current.TableSpacesTemp = SpfDatabaseManager.GetTempTableSpaces();
                        

                    }
                    else
                    {
                        GlobalSettings.Current.DefaultDataFilePath = SpfDatabaseManager.SetDefaultSQLDataFilePath();
                    }
              
                    // Stored only after the test and the lookups above have succeeded.
                    SpfDatabaseManager.SystemConnectionString = connStr;
                }


            }
            catch (Exception ex)
            {
                // typename becomes the format string, giving a message such as "<error text> in
                // NextOnDbSystem".
                ShowErrorMessage(typename, ex);
                result = false;
            }
            finally
            {
                this.Cursor = Cursors.Arrow;
            }
            return result;
        }

        private void NextInitSchemaWindow()
        {
            // Proposes page 1 defaults from the mode: the dump file path, tablespace names, the
            // data user, and for SQL Server the database name and password. It runs on every move
            // from page 0 to page 1, so values typed earlier on page 1 are replaced.
            GlobalSettings.Current.DataDumpFile = SpfDatabaseManager.GetDefaultDataPath();
            if (GlobalSettings.Current.IsOracle)
            {
                if (GlobalSettings.Current.IsCreatingLicenseServer)
                {
                    // The license branch adds to the existing lists in place, while the other
                    // branch assigns new lists.
                    GlobalSettings.Current.TableSpaces.Add("SPFLS_Data");
                    GlobalSettings.Current.TableSpacesTemp.Add("SPFLS_DataTemp");
                    GlobalSettings.Current.TableSpace = "SPFLS_Data";
                    GlobalSettings.Current.TableSpaceTemp = "SPFLS_DataTemp";
                    GlobalSettings.Current.DatabaseUserName = "SPFLS_Data";
                }
                else
                {
                    // A copy is extended and then assigned back, so the TableSpaces setter
                    // receives a new list instance instead of an in-place change.
                    List<string> tbSpaces = new List<string>(GlobalSettings.Current.TableSpaces);
                    tbSpaces.Add("MMS_DATA");
                    GlobalSettings.Current.TableSpaces = tbSpaces;

                    List<string> tbSpacesTemp = new List<string>(GlobalSettings.Current.TableSpacesTemp);
                    tbSpacesTemp.Add("MMS_DATATEMP");
                    GlobalSettings.Current.TableSpacesTemp = tbSpacesTemp;

                    GlobalSettings.Current.TableSpace = "MMS_DATA";
                    GlobalSettings.Current.TableSpaceTemp = "MMS_DATATEMP";
                    GlobalSettings.Current.DatabaseUserName = "MMS_DATA";
                }

                // No password is proposed: the user types the data user's password and its
                // confirmation, which the checks on Next ask for.
                GlobalSettings.Current.DatabasePw = string.Empty;
                GlobalSettings.Current.DatabasePwCnfrm = string.Empty;
            }
            else
            {
                 // SQL Server has no tablespaces. It proposes a data user and a database name,
                 // which NextOnDataSchemaSqlSrv then checks.
                 if (GlobalSettings.Current.IsCreatingLicenseServer)
                 {
                     GlobalSettings.Current.DatabaseUserName = "SPFLS_Data";
                     GlobalSettings.Current.DatabaseName = "SPFLSDATA";
                 }
                 else
                 {
                     GlobalSettings.Current.DatabaseUserName = "Mms_Data";
                     GlobalSettings.Current.DatabaseName = "MMSDATA";
                 }

	            // The same value goes into both fields, so the match check passes unless the user
	            // edits only one of the boxes.
	            GlobalSettings.Current.DatabasePw = "oracle";
	            GlobalSettings.Current.DatabasePwCnfrm = "oracle";
  
            }
           
        }

        /// <summary>
        /// Checks page 1 for Oracle. For a new database, the dump file must be named and exist. For
        /// both cases, the user, password and confirmation must not be blank. For a new database,
        /// the password and confirmation must match and the user must not exist yet. For an
        /// existing database, logging in as the data user must succeed. Any exception is shown and
        /// gives false.
        /// </summary>
        private bool NextOnDataSchemaOracle()
        {
            const string typename = "{0} in NextOnDataSchemaOracle";
            bool result = false;
            try
            {
                if (GlobalSettings.Current.IsNotDBExisting)
                {
                    if (string.IsNullOrWhiteSpace(GlobalSettings.Current.DataDumpFile))
                    {
                        MessageBox.Show("Please enter a valid value for the dump file location.", "SmartPlant Foundation Server Configuration",
                                        MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        return false;
                    }
                    if (!File.Exists(GlobalSettings.Current.DataDumpFile))
                    {
                        MessageBox.Show(string.Format("Dump file {0} does not exist.  Please enter a valid path.", GlobalSettings.Current.DataDumpFile), "SmartPlant Foundation Server Configuration",
                                        MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        return false;
                    }
                }

                if (string.IsNullOrWhiteSpace(GlobalSettings.Current.DatabaseUserName))
                {
                    MessageBox.Show("Please enter a value for database user.", "SmartPlant Foundation Server Configuration",
                                    MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return false;
                }

                if (string.IsNullOrWhiteSpace(GlobalSettings.Current.DatabasePw))
                {
                    MessageBox.Show("Please enter a value for database password.", "SmartPlant Foundation Server Configuration",
                                    MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return false;
                }

                if (string.IsNullOrWhiteSpace(GlobalSettings.Current.DatabasePwCnfrm))
                {
                    MessageBox.Show("Please confirm the database password.", "SmartPlant Foundation Server Configuration",
                                    MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return false;
                }

                // The comparison is ordinal and case-sensitive. For an existing database the
                // confirmation must not be blank but is never compared.
                if (!string.Equals(GlobalSettings.Current.DatabasePw, GlobalSettings.Current.DatabasePwCnfrm) && GlobalSettings.Current.IsNotDBExisting)
                {
                     MessageBox.Show("Database password and confirmation do not match.", "SmartPlant Foundation Server Configuration",
                                     MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return false;
                }

                if (GlobalSettings.Current.IsNotDBExisting)
                {
                    // The name is upper-cased only for the message. The lookup receives it as
                    // entered.
                    if (SpfDatabaseManager.DoesUserExist(GlobalSettings.Current.DatabaseUserName))
                    {
                        MessageBox.Show(
                            string.Format("The data user '{0}' exist in the database.  Using this user may corrupt the database.  Please select another data user name.", GlobalSettings.Current.DatabaseUserName.ToUpper()),
                            "SmartPlant Foundation Server Configuration",
                            MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        return false;
                    }
                }
                else
                {
                    // Logs in as the data user itself, with the same string format as
                    // NextOnDbSystem, for example "User Id=MMS_DATA;Password=pw;Data Source=DB1;".
                    if (!SpfDatabaseManager.TestConnectOracle("User Id=" + GlobalSettings.Current.DatabaseUserName +";Password=" +
                                                              GlobalSettings.Current.DatabasePw + ";Data Source=" +
                                                              GlobalSettings.Current.OracleAlias + ";"))
                    {
                        return false;
                    }
                }

                result = true;
            }
            catch (Exception ex)
            {
                ShowErrorMessage(typename, ex);
            }

            return result;
        }

        /// <summary>
        /// A server is local when its host, the part before any "\" or ",", is ".", "(local)",
        /// "localhost" or this machine's name, ignoring case. "DBHOST\SQLEXPRESS" on machine
        /// "dbhost" is local; "DB10" on machine "DB1" is not.
        /// </summary>
        private static bool IsLocalServer(string server)
        {
            // Split always yields at least one element, so [0] exists. " localhost ,1433" yields "
            // localhost " and is trimmed to "localhost". server must not be null; the callers pass
            // OracleAlias, which NextOnDbSystem required to be non-blank.
            return new[] { ".", "(local)", "localhost", Environment.MachineName }.Contains(server.Split('\\', ',')[0].Trim(), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Checks page 1 for SQL Server. A new database needs a dump file that the server can
        /// reach. An existing database needs a database name. The password rules then match the
        /// Oracle version. Finally, a new database needs an unused login and database name, and an
        /// existing one needs a successful login as the data user.
        /// </summary>
        private bool NextOnDataSchemaSqlSrv()
        {
            const string typename = "{0} in NextOnDataSchemaSqlSrv";
            bool result = false;
            try
            {
                if (GlobalSettings.Current.IsNotDBExisting)
                {
                    if (string.IsNullOrWhiteSpace(GlobalSettings.Current.DataDumpFile))
                    {
                        MessageBox.Show("Please enter a valid value for the dump file location.", "SmartPlant Foundation Server Configuration",
                                        MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        return false;
                    }

                    // For a remote server, a path that does not start with a backslash is not
                    // treated as a UNC path and triggers the prompt below.
                    if (!IsLocalServer(GlobalSettings.Current.OracleAlias))
                    {
                        if (!GlobalSettings.Current.DataDumpFile.StartsWith(@"\"))
                        {
                            // For "C:\dumps\a.bak" the prompt names "a.bak" and "C:\dumps". OK
                            // continues without checking that the file exists; Cancel keeps the
                            // page.
                            if (MessageBox.Show(
                                string.Format(
                                    "Dump file needs to be in UNC format, since database is on another machine. If you cannot set UNC format, please copy the file {0} to Database Server's {1}",
                                    Path.GetFileName(GlobalSettings.Current.DataDumpFile),
                                    Path.GetDirectoryName(GlobalSettings.Current.DataDumpFile)),
                                "SmartPlant Foundation Server Configuration", MessageBoxButton.OKCancel,
                                MessageBoxImage.Exclamation) == MessageBoxResult.Cancel)
                            {
                                return false;
                            }
                        }
                        else
                        {
                            // A path such as "\\host\share\a.bak" must be reachable from this
                            // machine.
                            if (!File.Exists(GlobalSettings.Current.DataDumpFile))
                            {
                                MessageBox.Show("Dump file not found.", "SmartPlant Foundation Server Configuration",
                                                MessageBoxButton.OK, MessageBoxImage.Exclamation);
                                return false;
                            }
                        }
                    }
                    else
                    {
                        if (!File.Exists(GlobalSettings.Current.DataDumpFile))
                        {
                            MessageBox.Show(string.Format("Dump file {0} does not exist.  Please enter a valid path.", GlobalSettings.Current.DataDumpFile), "SmartPlant Foundation Server Configuration",
                                            MessageBoxButton.OK, MessageBoxImage.Exclamation);
                            return false;
                        }
                    }
                    

                }
                else
                {
                    // For an existing database the name is required, because it is the database
                    // that will be used.
                    if (string.IsNullOrWhiteSpace(GlobalSettings.Current.DatabaseName))
                    {
                        MessageBox.Show("Please enter a value for the data database name.", "SmartPlant Foundation Server Configuration",
                                        MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        return false;
                    }
                }

                if (string.IsNullOrWhiteSpace(GlobalSettings.Current.DatabaseUserName))
                {
                    MessageBox.Show("Please enter a value for database user.", "SmartPlant Foundation Server Configuration",
                                    MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return false;
                }

                if (string.IsNullOrWhiteSpace(GlobalSettings.Current.DatabasePw))
                {
                    MessageBox.Show("Please enter a value for database password.", "SmartPlant Foundation Server Configuration",
                                    MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return false;
                }

                if (string.IsNullOrWhiteSpace(GlobalSettings.Current.DatabasePwCnfrm))
                {
                    MessageBox.Show("Please confirm the database password.", "SmartPlant Foundation Server Configuration",
                                    MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return false;
                }

                if (!string.Equals(GlobalSettings.Current.DatabasePw, GlobalSettings.Current.DatabasePwCnfrm) && GlobalSettings.Current.IsNotDBExisting)
                {
                    MessageBox.Show("Database password and confirmation do not match.", "SmartPlant Foundation Server Configuration",
                                    MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return false;
                }


                if (GlobalSettings.Current.IsNotDBExisting)
                {
                    // Looks for the data user among the server logins, ignoring case, so
                    // "mms_data" matches "MMS_DATA".
                    if (SpfDatabaseManager.DoesSQLItemExistIgnoreCase(GlobalSettings.Current.DatabaseUserName, "select name from syslogins"))
                    {
                        MessageBox.Show(
                            string.Format("The data user '{0}' exist in the database.  Using this user may corrupt the database.  Please select another data user name.", GlobalSettings.Current.DatabaseUserName.ToUpper()),
                            "SmartPlant Foundation Server Configuration",
                            MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        return false;
                    }
                    // The database name is checked the same way against the server's database
                    // list.
                    if (SpfDatabaseManager.DoesSQLItemExistIgnoreCase(GlobalSettings.Current.DatabaseName, "select name from sysdatabases"))
                    {
                        MessageBox.Show(
                            string.Format("The database '{0}' already exist.  Using this database may corrupt the database.  Please select another database name.", GlobalSettings.Current.DatabaseName.ToUpper()),
                            "SmartPlant Foundation Server Configuration",
                            MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        return false;
                    }
                }
                else
                {
                    // Uses the same "User Id=...;Password=...;Data Source=..." form as the Oracle
                    // branch, with OracleAlias as the server.
                    if (!SpfDatabaseManager.TestConnectSqlServer("User Id=" + GlobalSettings.Current.DatabaseUserName + ";Password=" +
                                                                 GlobalSettings.Current.DatabasePw + ";Data Source=" +
                                                                 GlobalSettings.Current.OracleAlias + ";"))
                    {
                        return false;
                    }
                }

                result = true;
            }
            catch (Exception ex)
            {
                ShowErrorMessage(typename, ex);
            }

            return result;
        }

        /// <summary>
        /// Runs the same checks in the same order as NextOnDataSchemaOracle. Its typename text also
        /// names NextOnDataSchemaOracle, so error messages read the same.
        /// </summary>
        private bool NextOnDataSchemaOracleLic()
        {
            const string typename = "{0} in NextOnDataSchemaOracle";
            bool result = false;
            try
            {
                if (GlobalSettings.Current.IsNotDBExisting)
                {
                    if (string.IsNullOrWhiteSpace(GlobalSettings.Current.DataDumpFile))
                    {
                        MessageBox.Show("Please enter a valid value for the dump file location.", "SmartPlant Foundation Server Configuration",
                                        MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        return false;
                    }
                    if (!File.Exists(GlobalSettings.Current.DataDumpFile))
                    {
                        MessageBox.Show(string.Format("Dump file {0} does not exist.  Please enter a valid path.", GlobalSettings.Current.DataDumpFile), "SmartPlant Foundation Server Configuration",
                                        MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        return false;
                    }
                }
                if (string.IsNullOrWhiteSpace(GlobalSettings.Current.DatabaseUserName))
                {
                    MessageBox.Show("Please enter a value for database user.", "SmartPlant Foundation Server Configuration",
                                    MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return false;
                }

                if (string.IsNullOrWhiteSpace(GlobalSettings.Current.DatabasePw))
                {
                    MessageBox.Show("Please enter a value for database password.", "SmartPlant Foundation Server Configuration",
                                    MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return false;
                }

                if (string.IsNullOrWhiteSpace(GlobalSettings.Current.DatabasePwCnfrm))
                {
                    MessageBox.Show("Please confirm the database password.", "SmartPlant Foundation Server Configuration",
                                    MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return false;
                }

                if (!string.Equals(GlobalSettings.Current.DatabasePw, GlobalSettings.Current.DatabasePwCnfrm) && GlobalSettings.Current.IsNotDBExisting)
                {
                    MessageBox.Show("Database password and confirmation do not match.", "SmartPlant Foundation Server Configuration",
                                    MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return false;
                }

                if (GlobalSettings.Current.IsNotDBExisting)
                {
                    if (SpfDatabaseManager.DoesUserExist(GlobalSettings.Current.DatabaseUserName))
                    {
                        MessageBox.Show(
                            string.Format("The data user '{0}' exist in the database.  Using this user may corrupt the database.  Please select another data user name.", GlobalSettings.Current.DatabaseUserName.ToUpper()),
                            "SmartPlant Foundation Server Configuration",
                            MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        return false;
                    }
                }
                else
                {
                    if (!SpfDatabaseManager.TestConnectOracle("User Id=" + GlobalSettings.Current.DatabaseUserName + ";Password=" +
                                                              GlobalSettings.Current.DatabasePw + ";Data Source=" +
                                                              GlobalSettings.Current.OracleAlias + ";"))
                    {
                        return false;
                    }
                }

                result = true;
            }
            catch (Exception ex)
            {
                ShowErrorMessage(typename, ex);
            }

            return result;
        }

        /// <summary>
        /// Like NextOnDataSchemaSqlSrv, except that a remote server gets no UNC prompt. The dump
        /// file must exist in both cases, and only the message differs.
        /// </summary>
        private bool NextOnDataSchemaSqlSrvLic()
        {
            const string typename = "{0} in NextOnDataSchemaSqlSrv";
            bool result = false;
            try
            {
                if (GlobalSettings.Current.IsNotDBExisting)
                {
                    if (string.IsNullOrWhiteSpace(GlobalSettings.Current.DataDumpFile))
                    {
                        MessageBox.Show("Please enter a valid value for the dump file location.", "SmartPlant Foundation Server Configuration",
                                        MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        return false;
                    }

                    if (!IsLocalServer(GlobalSettings.Current.OracleAlias))
                    {
                        if (!File.Exists(GlobalSettings.Current.DataDumpFile))
                        {
                            MessageBox.Show("Dump file not found.", "SmartPlant Foundation Server Configuration",
                                            MessageBoxButton.OK, MessageBoxImage.Exclamation);
                            return false;
                        }
                    }
                    else
                    {
                        if (!File.Exists(GlobalSettings.Current.DataDumpFile))
                        {
                            MessageBox.Show(string.Format("Dump file {0} does not exist.  Please enter a valid path.", GlobalSettings.Current.DataDumpFile), "SmartPlant Foundation Server Configuration",
                                            MessageBoxButton.OK, MessageBoxImage.Exclamation);
                            return false;
                        }
                    }

                }
                else
                {
                    if (string.IsNullOrWhiteSpace(GlobalSettings.Current.DatabaseName))
                    {
                        MessageBox.Show("Please enter a value for the data database name.", "SmartPlant Foundation Server Configuration",
                                        MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        return false;
                    }
                }

                if (string.IsNullOrWhiteSpace(GlobalSettings.Current.DatabaseUserName))
                {
                    MessageBox.Show("Please enter a value for database user.", "SmartPlant Foundation Server Configuration",
                                    MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return false;
                }

                if (string.IsNullOrWhiteSpace(GlobalSettings.Current.DatabasePw))
                {
                    MessageBox.Show("Please enter a value for database password.", "SmartPlant Foundation Server Configuration",
                                    MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return false;
                }

                if (string.IsNullOrWhiteSpace(GlobalSettings.Current.DatabasePwCnfrm))
                {
                    MessageBox.Show("Please confirm the database password.", "SmartPlant Foundation Server Configuration",
                                    MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return false;
                }

                if (!string.Equals(GlobalSettings.Current.DatabasePw, GlobalSettings.Current.DatabasePwCnfrm) && GlobalSettings.Current.IsNotDBExisting)
                {
                    MessageBox.Show("Database password and confirmation do not match.", "SmartPlant Foundation Server Configuration",
                                    MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return false;
                }


                if (GlobalSettings.Current.IsNotDBExisting)
                {
                    if (SpfDatabaseManager.DoesSQLItemExistIgnoreCase(GlobalSettings.Current.DatabaseUserName, "select name from syslogins"))
                    {
                        MessageBox.Show(
                            string.Format("The data user '{0}' exist in the database.  Using this user may corrupt the database.  Please select another data user name.", GlobalSettings.Current.DatabaseUserName.ToUpper()),
                            "SmartPlant Foundation Server Configuration",
                            MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        return false;
                    }
                    if (SpfDatabaseManager.DoesSQLItemExistIgnoreCase(GlobalSettings.Current.DatabaseName, "select name from sysdatabases"))
                    {
                        MessageBox.Show(
                            string.Format("The database '{0}' already exist.  Using this database may corrupt the database.  Please select another database name.", GlobalSettings.Current.DatabaseName.ToUpper()),
                            "SmartPlant Foundation Server Configuration",
                            MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        return false;
                    }
                }
                else
                {
                    if (!SpfDatabaseManager.TestConnectSqlServer("User Id=" + GlobalSettings.Current.DatabaseUserName + ";Password=" +
                                                                 GlobalSettings.Current.DatabasePw + ";Data Source=" +
                                                                 GlobalSettings.Current.OracleAlias + ";"))
                    {
                        return false;
                    }
                }

                result = true;
            }
            catch (Exception ex)
            {
                ShowErrorMessage(typename, ex);
            }

            return result;
        }
        #endregion

        #region creating data
        /// <summary>
        /// The creation worker last started by NextCreate. It stays null until page 2 is first
        /// entered, and IsEnableNext reads its IsAlive.
        /// </summary>
        private Thread thrd;
        private void NextCreate()
        {
            // The work runs off the UI thread, so every control update from it goes through
            // ShowProgress, WriteInfo and ChangeSpEnable.
            thrd = new Thread(CreateSitesAndDatabase);
            thrd.IsBackground = true;
            thrd.Start();
        }

        private void ShowProgress(int value)
        {
            // On the UI thread the value is set directly. From any other thread, Dispatcher.Invoke
            // re-runs this method on the UI thread, and the caller waits until it has run.
            if (progressBar1.Dispatcher.CheckAccess())
            {
                progressBar1.Value = value;
                return;
            }
            else
            {
                progressBar1.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
                                         new ProgressBarShow(ShowProgress), value);
            }
        }
        /// <summary>
        /// 控制Next按钮Enable状态
        /// </summary>
        /// <param name="enable"></param>
        private void ChangeSpEnable(bool enable)
        {
            // Uses the same dispatcher pattern as ShowProgress, for spNext.IsEnabled.
            if (spNext.Dispatcher.CheckAccess())
            {
                spNext.IsEnabled = enable;
                return;
            }
            else
            {
                spNext.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
                                             new ChangeEnable(ChangeSpEnable), enable);

            }
        }

        private void WriteInfo(string strInfo)
        {
            // Uses the same dispatcher pattern as ShowProgress, for the status text.
            if (tbMsg.Dispatcher.CheckAccess())
            {
                tbMsg.Text = strInfo;
                return;
            }
            else
            {
                tbMsg.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
                                             new ChangeText(WriteInfo), strInfo);
            }
        }

        /// <summary>
        /// Shows one progress step. For example, ShowPro(20, "Importing Database") sets the bar to
        /// 20, the text to "20% Importing Database..." and disables Next. Only 100 enables it.
        /// </summary>
        private void ShowPro(int value, string msg)
        {
            ShowProgress(value);
            WriteInfo(value + string.Format("% {0}...", msg));
            if (value == 100)
            {
                ChangeSpEnable(true);
            }
            else
            {
                ChangeSpEnable(false);
            }
        }
        /// <summary>
        /// Writes the current settings to Commons.XMLFileFullName. It returns true whenever no
        /// exception is thrown.
        /// </summary>
        private bool CreateSites()
        {
            SaveParamsIntoXMLFile(Commons.XMLFileFullName);
            return true;
        }

        private bool CreateSPFLSSite()
        {
            return true;
        }



        private void create()
        {

            CreateSites();
            Thread.CurrentThread.Abort();
        }

        /// <summary>
        /// Runs on thrd and reports 20, then 85 and 95, then 100. Reaching 100 is what re-enables
        /// Next for the move to page 3. For an existing database the bar jumps from 20 to 95.
        /// </summary>
        void CreateSitesAndDatabase()
        {
            const string typename = "{0} in CreateSitesAndDatabase";
            try
            {
            ShowPro(20, "Importing Database");

                // Only a new database is imported and gets vault settings. An existing one just
                // gets its configuration files written.
                if (GlobalSettings.Current.IsNotDBExisting)
                {
                    SpfDatabaseManager.DatabaseSetup();
                    ShowPro(85, "Updating vault settings");
                    SpfDatabaseManager.UpdateVaultSettings();
                }

                ShowPro(95, "Updating Configuration files");
                SpfDatabaseManager.WriteConfigFile();

            ShowPro(100, "Creating sites finished");
            }
            catch (Exception ex)
            {
                // An error on this thread is shown here, where it would otherwise end the process.
                // Next stays disabled, since the page did not reach 100.
                ShowErrorMessage(typename, ex);
            }
            Thread.CurrentThread.Abort();
        }

        private void BtnCreate_OnClick(object sender, RoutedEventArgs e)
        {
            // This thread is not stored in thrd, so IsEnableNext does not reflect it.
            new Thread(create) { IsBackground = true }.Start();
        }


        #endregion
        #region deleting data
        private void DeleteSites()
        {

        }
        private void delete()
        {
            DeleteSites();
            Thread.CurrentThread.Abort();
        }
        private void BtnDelete_OnClick(object sender, RoutedEventArgs e)
        {
            new Thread(delete) { IsBackground = true }.Start();
        }
        #endregion

        #region 事件
        /// <summary>
        /// Picks the dump file. The filter and default extension follow the mode: .dmp for Oracle,
        /// .bak for SQL Server. Cancelling leaves DataDumpFile unchanged.
        /// </summary>
        private void btnOpenDumpFile_Click(object sender, RoutedEventArgs e)
        {
            string filter = string.Empty;
            string defaultExt=string.Empty;
            if (GlobalSettings.Current.IsOracle)
            {
                filter = "Oracle File|*.dmp|All Files|*.*";
                defaultExt = "dmp";
            }
            else
            {
                filter = "SQL Server File|*.bak|All Files|*.*";
                defaultExt = "bak";
            }
            
            OpenFileDialog openFileDialog1 = new OpenFileDialog();
            openFileDialog1.Title = "Select File";
            openFileDialog1.Filter = filter;
            openFileDialog1.FileName = string.Empty;
            openFileDialog1.FilterIndex = 1;
            openFileDialog1.RestoreDirectory = true;
            openFileDialog1.DefaultExt = defaultExt;
            // ShowDialog returns bool?, and comparing with true treats both false and null as no
            // selection.
            if (openFileDialog1.ShowDialog() == true)
            {
                GlobalSettings.Current.DataDumpFile = openFileDialog1.FileName;
            }
        }

        /// <summary>
        /// 错误信息弹出
        /// </summary>
        /// <param name="mn"></param>
        /// <param name="ex"></param>
        private static void ShowErrorMessage(string mn, Exception ex)
        {
            // mn must contain {0}. The exception message is substituted there, as in "<message> in
            // NextOnDbSystem".
            MessageBox.Show(string.Format(mn, ex.Message), "Configurations of SMART Quality",
                            MessageBoxButton.OK, MessageBoxImage.Exclamation);

        }

        /// <summary>
        /// A WinForms folder dialog needs an IWin32Window owner. The window's HWND is wrapped in
        /// OldWindow so the dialog is owned by this window. The dialog opens at the current vault
        /// path. The window must already be shown, or PresentationSource gives no HwndSource.
        /// </summary>
        private void btnOpenVaultFile_Click(object sender, RoutedEventArgs e)
        {           
            System.Windows.Forms.FolderBrowserDialog dia = new System.Windows.Forms.FolderBrowserDialog();
            dia.ShowNewFolderButton = true;
            dia.SelectedPath = GlobalSettings.Current.MmsVaultPath;
            System.Windows.Interop.HwndSource source = PresentationSource.FromVisual(this) as HwndSource;
            var win = new OldWindow(source.Handle);
            if (dia.ShowDialog(win) == System.Windows.Forms.DialogResult.OK)
            {
                GlobalSettings.Current.MmsVaultPath = dia.SelectedPath;
            }
        }


        /// <summary>
        /// 写进XML文件
        /// </summary>
        /// <param name="xmlFile"></param>
        private void SaveParamsIntoXMLFile(string xmlFile)
        {
            // The folder is the text before the last backslash: "C:\A\s.xml" gives "C:\A". The
            // path must contain a backslash, or Substring receives a length of -1.
            string fileDir = xmlFile.Substring(0, xmlFile.LastIndexOf('\\'));
            if (!Directory.Exists(fileDir))
            {
                Directory.CreateDirectory(fileDir);
            }

            // Any failure to create the vault folder, including a blank path, is ignored, so the
            // XML is still written.
            try
            {
                if (!Directory.Exists(GlobalSettings.Current.MmsVaultPath))
                {
                    Directory.CreateDirectory(GlobalSettings.Current.MmsVaultPath);
                }
            }
            catch
            { }

            // A new file gets a declaration, a ServerSettings root and one Settings element
            // carrying all eight attributes.
            if (!File.Exists(xmlFile))
            {
                XmlDocument doc = new XmlDocument();
                XmlDeclaration dec = doc.CreateXmlDeclaration("1.0", "utf-8", null);
                doc.AppendChild(dec);
                XmlElement root = doc.CreateElement("ServerSettings");
                doc.AppendChild(root);
                XmlElement settings = doc.CreateElement("Settings");
                root.AppendChild(settings);
                settings.SetAttribute(XmlKeys.ServerNameKey, GlobalSettings.Current.MmsServerName);
                settings.SetAttribute(XmlKeys.SiteNameKey, GlobalSettings.Current.MmsSiteName);
                settings.SetAttribute(XmlKeys.FileServerNameKey, GlobalSettings.Current.MmsFileServerName);
                settings.SetAttribute(XmlKeys.FileSiteNameKey, GlobalSettings.Current.MmsFileSiteName);
                settings.SetAttribute(XmlKeys.VaultPathKey, GlobalSettings.Current.MmsVaultPath);
                settings.SetAttribute(XmlKeys.QDasServerNameKey, GlobalSettings.Current.QdasServerName);
                settings.SetAttribute(XmlKeys.QDasSiteNameKey, GlobalSettings.Current.QdasSiteName);
                settings.SetAttribute(XmlKeys.DataServerNameKey, GlobalSettings.Current.DataServerName);
                doc.Save(xmlFile);

                return;
            }

            // An existing file keeps its other content. Every Settings child of the root gets the
            // attributes, and the file is saved after each one. The root must exist, or node is
            // null.
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.Load(xmlFile);
            XmlNode node = xmlDoc.SelectSingleNode("ServerSettings");
            foreach (XmlNode xmlNode in node.ChildNodes)
            {
                if ("Settings".Equals(xmlNode.Name))
                {
                    XmlElement elt = (XmlElement)xmlNode;
                    elt.SetAttribute(XmlKeys.ServerNameKey, GlobalSettings.Current.MmsServerName);
                    elt.SetAttribute(XmlKeys.SiteNameKey, GlobalSettings.Current.MmsSiteName);
                    elt.SetAttribute(XmlKeys.FileServerNameKey, GlobalSettings.Current.MmsFileServerName);
                    elt.SetAttribute(XmlKeys.FileSiteNameKey, GlobalSettings.Current.MmsFileSiteName);
                    elt.SetAttribute(XmlKeys.VaultPathKey, GlobalSettings.Current.MmsVaultPath);
                    elt.SetAttribute(XmlKeys.QDasServerNameKey, GlobalSettings.Current.QdasServerName);
                    elt.SetAttribute(XmlKeys.QDasSiteNameKey, GlobalSettings.Current.QdasSiteName);
                    elt.SetAttribute(XmlKeys.DataServerNameKey, GlobalSettings.Current.DataServerName);
                    xmlDoc.Save(xmlFile);
                }

            }
        }

        /// <summary>
        /// 从XML文件读取
        /// </summary>
        private void LoadParamsFromXMLFile()
        {

            // Without the file, the settings keep their current values.
            if (!File.Exists(Commons.XMLFileFullName))
            {
                return;
            }

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.Load(Commons.XMLFileFullName);
            XmlNode rootNode = xmlDoc.SelectSingleNode("ServerSettings");
            if (rootNode != null)
            {
                XmlNodeList nodes = rootNode.ChildNodes;
                if (nodes.Count == 0)
                {
                    return;
                }
                // Only the first child of the root is read, whatever its name, and it must be an
                // element for the cast to succeed. GetAttribute returns an empty string for a
                // missing attribute, so absent keys clear the matching setting.
                XmlElement elt = (XmlElement)nodes[0];
                if (elt == null)
                {
                    return;
                }

                GlobalSettings.Current.MmsServerName = elt.GetAttribute(XmlKeys.ServerNameKey);
                GlobalSettings.Current.MmsSiteName = elt.GetAttribute(XmlKeys.SiteNameKey);
                GlobalSettings.Current.MmsFileServerName = elt.GetAttribute(XmlKeys.FileServerNameKey);
                GlobalSettings.Current.MmsFileSiteName = elt.GetAttribute(XmlKeys.FileSiteNameKey);
                GlobalSettings.Current.MmsVaultPath = elt.GetAttribute(XmlKeys.VaultPathKey);
                GlobalSettings.Current.QdasServerName = elt.GetAttribute(XmlKeys.QDasServerNameKey);
                GlobalSettings.Current.QdasSiteName = elt.GetAttribute(XmlKeys.QDasSiteNameKey);
                GlobalSettings.Current.DataServerName = elt.GetAttribute(XmlKeys.DataServerNameKey);
            }

        }


        private string GetHostName()
        {
            IPHostEntry host;
            // Resolves this machine's name through DNS and returns the resolved host name.
            host = Dns.GetHostByName(Dns.GetHostName());

            if (host == null)
            {
                return null;
            }

            return host.HostName;
        }

        /// <summary>
        /// Rewrites the addresses of the endpoints under each client element of a
        /// system.serviceModel node, chosen by endpoint name. IQdas_Web_ServicePort gets the Qdas
        /// server and site. basic and wsHttp get only DataServerName, keeping the site segment
        /// already in the URL. An empty client element stops the whole scan.
        /// </summary>
        private void UpdateMMSWebServiceAddress(XmlNode serviceModelElement)
        {
            XmlNodeList sNodes = serviceModelElement.ChildNodes;
            if (sNodes.Count == 0)
            {
                return;
            }

            foreach (XmlNode xmlNode in sNodes)
            {
                if (xmlNode.Name == "client")
                {
                    XmlNodeList cNodes = xmlNode.ChildNodes;
                    if (cNodes.Count == 0)
                    {
                        return;
                    }
                    string temp = string.Empty;

                    foreach (XmlNode node in cNodes)
                    {
                        // Only elements that carry both a name and an address attribute are
                        // considered. Others are passed over.
                        if (node.Name == "endpoint" && node is XmlElement && node.Attributes["name"] != null && node.Attributes["address"] != null)
                        {
                            switch (node.Attributes["name"].Value)
                            {
                                case "IQdas_Web_ServicePort":
                                    temp = ReplaceUrlWithServerSiteName(node.Attributes["address"].Value,
                                                                        GlobalSettings.Current.QdasServerName,
                                                                        GlobalSettings.Current.QdasSiteName);
                                    if (string.IsNullOrEmpty(temp))
                                    {
                                        // Here continue moves on to the next endpoint. An empty
                                        // result leaves the address as it was.
                                        continue;
                                    }
                                    node.Attributes["address"].Value = temp;
                                    break;
                                case "basic":
                                    temp = ReplaceUrlWithServerSiteName(node.Attributes["address"].Value,
                                                                       GlobalSettings.Current.DataServerName, null);
                                    if (string.IsNullOrEmpty(temp))
                                    {
                                        continue;
                                    }
                                    node.Attributes["address"].Value = temp;
                                    break;
                                case "wsHttp":
                                    temp = ReplaceUrlWithServerSiteName(node.Attributes["address"].Value,
                                                                        GlobalSettings.Current.DataServerName, null);
                                    if (!string.IsNullOrEmpty(temp))
                                    {
                                        node.Attributes["address"].Value = temp;
                                    }

                                    break;
                                default:
                                    continue;

                            }

                        }
                    }
                }
            }
        }

        /// <summary>
        /// 修改Web.Config文件中远程服务器的值
        /// </summary>
        private void UpdateSPFLSWebServiceAddress()
        {
            // Edits Web.config under Commons.SPFLSPath. Only direct children of the root named
            // system.serviceModel are rewritten. The file is saved even when no address changed,
            // and a missing file leaves everything untouched.
            string file = Path.Combine(Commons.SPFLSPath, "Web.config");
            if (!File.Exists(file))
            {
                return;
            }

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.Load(file);
            foreach (XmlNode xmlNode in xmlDoc.DocumentElement.ChildNodes)
            {
                if (xmlNode.Name == "system.serviceModel")
                {
                    UpdateMMSWebServiceAddress(xmlNode);
                }
            }
            xmlDoc.Save(file);
        }

        private string ReplaceUrlWithServerSiteName(string url, string serverName, string siteName = null)
        {
            // An empty string tells the callers to leave the address as it is.
            if (string.IsNullOrEmpty(url))
            {
                return string.Empty;
            }

            if (string.IsNullOrEmpty(serverName))
            {
                return url;
            }

            string temp = url;
            if (url.ToLower().StartsWith("http"))
            {
                temp = url.Substring(url.IndexOf("//", StringComparison.Ordinal) + 2);
            }

            temp = temp.Substring(temp.IndexOf("/", StringComparison.Ordinal) + 1);
            if (!string.IsNullOrEmpty(siteName))
            {
                temp = temp.Substring(temp.IndexOf("/", StringComparison.Ordinal) + 1);
            }

            if (string.IsNullOrEmpty(siteName))
            {
                return "http://" + serverName + "/" + temp;
            }

            return "http://" + serverName + "/" + siteName + "/" + temp;
        }

        /// <summary>
        /// Reads the string value "VD" from a fixed uninstall registry key under HKLM. It returns
        /// null when the key or the value is missing or the value is not a string.
        /// </summary>
        private string GetQDasSiteName()
        {
            string siteName = null;
            string qdasGUID = @"{AE1E5F25-9020-4048-B47B-C9DBE3C8A6CD}";
            string regGUIDPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + qdasGUID;
            // IntPtr.Size is 8 in a 64-bit process, which then reads the key under the Wow6432Node
            // branch.
            if (IntPtr.Size == 8)
            {
                regGUIDPath = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\" + qdasGUID;
            }

            var subkey = Registry.LocalMachine.OpenSubKey(regGUIDPath, false);
            if (subkey != null)
            {
                var vdObj = subkey.GetValue("VD");
                if (vdObj != null)
                {
                    siteName = vdObj as string;
                }
                subkey.Close();
            }

            return siteName;
        }

        /// <summary>
        /// The attribute names shared by SaveParamsIntoXMLFile and LoadParamsFromXMLFile. Changing
        /// one changes both the written and the read file format.
        /// </summary>
        private class XmlKeys
        {
            public const string ServerNameKey = "ServerName";
            public const string SiteNameKey = "SiteName";
            public const string FileServerNameKey = "FileServerName";
            public const string FileSiteNameKey = "FileSiteName";
            public const string VaultPathKey = "VaultPath";
            public const string DataServerNameKey = "DataServerName";
            public const string QDasServerNameKey = "QDasServerName";
            public const string QDasSiteNameKey = "QDasSiteName";
        }

        #endregion
        #region delegates
        /// <summary>
        /// These delegate signatures let Dispatcher.Invoke re-run the UI helpers with their single
        /// argument.
        /// </summary>
        delegate void ChangeEnable(bool enable);
        delegate void ChangeText(string txtInfo);
        delegate void ProgressBarShow(int value);
        #endregion

        /// <summary>
        /// Presents a raw window handle as the WinForms IWin32Window that
        /// FolderBrowserDialog.ShowDialog takes as its owner.
        /// </summary>
        private class OldWindow : System.Windows.Forms.IWin32Window
        {

            private IntPtr _handle;
            public OldWindow(IntPtr handle)
            {

                _handle = handle;
            }

            #region IWin32Window 成员

            /// <summary>
            /// Implemented explicitly, so Handle can only be read through the IWin32Window
            /// interface.
            /// </summary>
            IntPtr System.Windows.Forms.IWin32Window.Handle
            {

                get { return _handle; }
            }


            #endregion
        }
    }
}
