/*
 * Connects to SQL Server using the settings held in its properties, runs the install script and
 * writes deployment settings into the target database. Callers set Server, AuthMode and, for SQL
 * login, LoginUser and Password before connecting, because GetConnectionString reads them on every
 * call. AppendData splits the shared script text in sqlScript into batches and runs them over one
 * connection. SetMadaData grants file rights, updates two Message rows, then copies two support
 * folders beside the install path. Most failures are shown in message boxes and returned as false,
 * but SetMadaData's permission and update steps let exceptions propagate.
 */
using System;
using System.Windows.Forms;
using System.Configuration.Install;
using System.Data.SqlClient;
using System.Resources;
using System.IO;
using System.Text.RegularExpressions;

namespace InstallDataBase
{
    public class SQLHelper
    {

        /// <summary>
        /// 1 selects Windows integrated security; any other value, including the default 0, selects
        /// SQL Server login with LoginUser and Password.
        /// </summary>
        private int _authMode;

        private string _server;
        private string _loginUser;
        private string _password;

        public int AuthMode
        {
            get { return _authMode; }
            set { _authMode = value; }
        }
             
        public string Server
        {
            get { return _server; }
            set { _server = value; }
        }  
             
        public string LoginUser
        {
            get { return _loginUser; }
            set { _loginUser = value; }
        }  
             
        public string Password
        {
            get { return _password; }
            set { _password = value; }
        }

        /// <summary>
        /// 根据指定的数据库获取连接字符串
        /// </summary>
        /// <param name="dataBase"></param>
        /// <returns></returns>
        public string GetConnectionString(string dataBase)
        {
            string connectionString;
            if (AuthMode == 1)
            {
                // Only the server and database are used in this mode; LoginUser and Password are
                // ignored.
                connectionString = "data source=" + Server + "; " + "initial catalog=" + dataBase + "; " + "integrated security=SSPI; " + "persist security info=False;";
            }
            else
            {
                // The builder quotes a value that holds ";", "=" or a quote, so a password such as
                // "a;b" stays one value.
                connectionString = new SqlConnectionStringBuilder { DataSource = Server ?? "", InitialCatalog = dataBase ?? "",
                                                                    UserID = LoginUser ?? "", Password = Password ?? "" }.ConnectionString;
            }

            return connectionString;
        }

        /// <summary>
        /// 测试执行指定数据库的连接
        /// </summary>
        /// <param name="DataBase"></param>
        /// <returns></returns>
        public bool TestConnection(string DataBase)
        {
            string connectionString = GetConnectionString(DataBase);

            SqlConnection conn = new SqlConnection(connectionString);
            
            //默认为false
            bool testResult = false;

            // Any failure to open, such as a wrong server name or login, is shown in a message box
            // and returns false; calling Close in finally does no harm when the open failed.
            try
            {
                conn.Open();
                //如果open成功，则置为true
                testResult = true;
            }
            catch (Exception ex)
            {
                
                MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                conn.Close();
            }

            return testResult;
        }

        /// <summary>
        /// 默认登录到master数据库
        /// </summary>
        /// <returns></returns>
        public bool TestConnection()
        {
            // master exists on every SQL Server instance, so this checks the server and login
            // before the target database exists.
            return TestConnection("master");
        }

        public bool CreateDataBase(string installPath,string strDataBase)
        {
            
            return true;
        }

        public bool AppendData(string dataBase, string fileName)
        {
      
            
            // All batches run on one open connection through a single reused SqlCommand.
            string connectionString = GetConnectionString(dataBase);

            System.Data.SqlClient.SqlCommand command = new SqlCommand();
            String[] strSQLCmd;
            System.Data.SqlClient.SqlConnection conn = new System.Data.SqlClient.SqlConnection(connectionString);
            command.Connection = conn;
            bool flagResult = false;
            try
            {
                conn.Open();
     
#region 执行语句


      
                // sqlScript.sqlString must be filled before this call; when it is empty, the split
                // yields one empty piece, nothing runs, and the method still returns true.
                string strSqlString = sqlScript.sqlString;
                //分解执行Sql语句
                // Only a line that holds GO alone separates two batches, so a G and an O inside a
                // name, word or literal stay in their statement. The match is case-sensitive, so a
                // lowercase "go" line stays in the batch.
                strSQLCmd = Regex.Split(strSqlString, @"^\s*GO\s*$", RegexOptions.Multiline);

                //执行该sql脚本
                for (int i = 0; i <= strSQLCmd.Length - 1; i++)
                {

                    // Skips whitespace-only pieces, such as one left after a final GO line,
                    // because ExecuteNonQuery rejects empty command text.
                    if (strSQLCmd[i].Trim().Length > 0)
                    {
                        command.CommandText = strSQLCmd[i];

                        // A failing batch ends the script: the handlers below show its error, and
                        // the method returns false.
                        command.ExecuteNonQuery();
                    }

                }

              

#endregion
                // Reached only when every batch has run; earlier batches stay applied when a later
                // one fails, since no transaction wraps them.
                flagResult = true;
            }
            catch (SqlException sqlEx)
            {
                MessageBox.Show(sqlEx.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            finally
            {
                conn.Close();
            }

            return flagResult;
        }


        /// <summary>
        /// 取得当前部署的Url,方法：取得当前路径，截去最后一母路径即为Url,取得的URL不包含斜杠
        /// </summary>
        /// <returns></returns>
        private string GetDeploymentServerUrl(string path)
        {          
            // Drops the last path segment and returns the one before it: "C:\web\site\app" becomes
            // "C:\web\site" and yields "site", while "C:\web\site\" yields "site" too. A path
            // without a backslash makes Substring throw.
            int index = path.LastIndexOf("\\");
            path = path.Substring(0, index);
            index = path.LastIndexOf("\\");
            return path.Substring(index + 1);
        }

        /// <summary>
        /// 修改指定文件的权限为Everyone,否则cs不能使用此程序集
        /// </summary>
        /// <param name="strFolderPath"></param>
        private void ChangeFolderSettings(string strFolderPath)
        {
            // echo y| answers the confirmation prompt that CACLS shows, so the hidden window never
            // waits for input; the quotes allow spaces in the path.
            string strCmd = "cmd /c echo y| CACLS \"" + strFolderPath + "\"";
            string strCacls;
            object objWshShell;

            objWshShell = Microsoft.VisualBasic.Interaction.CreateObject("WScript.Shell", "");
            // /E edits the existing access list instead of replacing it, /C continues past errors,
            // and /G grants change rights to the named account.
            strCacls = strCmd + " /E /C /G Users:C";
            // The Run arguments 0 and true hide the window and wait, so each grant finishes before
            // the next one starts.
            objWshShell.GetType().InvokeMember("run", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.InvokeMethod, null, objWshShell, new object[] { strCacls, 0, true });
            strCacls = strCmd + " /E /C /G ASPNET:C";

            objWshShell.GetType().InvokeMember("run", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.InvokeMethod, null, objWshShell, new object[] { strCacls, 0, true });
            strCacls = strCmd + " /E /C /G Networkservice:C";

            objWshShell.GetType().InvokeMember("run", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.InvokeMethod, null, objWshShell, new object[] { strCacls, 0, true });
            objWshShell = null;
        }
        public bool SetMadaData(string dataBase,string filePath)
        {
            // The rights are granted on this one file under bin, not on the whole folder.
            string dllFilePath = filePath + "\\bin\\jalroNex.Model.Helper.dll";
            
            ChangeFolderSettings(dllFilePath);
            

            //更新库

            string connectionString = GetConnectionString(dataBase);

            SqlConnection conn = new SqlConnection(connectionString);

            string deploymentPath = filePath;
            // The web_site_domain row gets the name of the folder one level above the last segment
            // of filePath, as GetDeploymentServerUrl computes it.
            string deploymentServer = GetDeploymentServerUrl(filePath);

            // Both updates run as one batch, and ExecuteNonQuery returns their combined row count,
            // so a missing key row only lowers the count.
            string sqlString="UPDATE Message SET key_value=@webSitePath where keys='web_site_path'; "+
                "UPDATE Message SET key_value=@webSiteDomain where keys='web_site_domain'; " ;
            SqlCommand command = new SqlCommand(sqlString, conn);
            command.Parameters.AddWithValue("@webSitePath", (object)deploymentPath ?? DBNull.Value);
            command.Parameters.AddWithValue("@webSiteDomain", (object)deploymentServer ?? DBNull.Value);
            // Open sits outside the try, so a connection failure, like a failed update, propagates
            // to the caller instead of being shown.
            conn.Open();
            int result;
            try
            {
                result = command.ExecuteNonQuery();
            }
            finally
            {
                conn.Close();
            }

           

            #region 添加IFL相应文件夹下的文件
            // Each support folder is copied from inside filePath to a sibling folder beside it,
            // and only when that sibling does not exist yet, so an existing copy is never
            // refreshed.
            try
            {
                string oriPath = filePath + @"\ig_common";
                string desPath = filePath;
                // Trims one trailing backslash so that LastIndexOf finds the separator before the
                // last folder: "C:\web\app\" becomes "C:\web" plus "\ig_common".
                if (desPath.EndsWith(@"\"))
                {
                    desPath = desPath.Substring(0, desPath.Length - 1);
                }
                desPath = desPath.Substring(0, desPath.LastIndexOf(@"\")) + @"\ig_common";
                if (Directory.Exists(oriPath))
                {
                    if (!Directory.Exists(desPath))
                    {
                        Directory.CreateDirectory(desPath);
                        copyDirAndFile(oriPath, desPath);
                    }
                }
              
                oriPath = filePath + @"\webctrl_client";
                desPath = filePath;
                if (desPath.EndsWith(@"\"))
                {
                    desPath = desPath.Substring(0, desPath.Length - 1);
                }
                desPath = desPath.Substring(0, desPath.LastIndexOf(@"\")) + @"\webctrl_client";
                if (Directory.Exists(oriPath))
                {
                    if (!Directory.Exists(desPath))
                    {
                        Directory.CreateDirectory(desPath);
                        copyDirAndFile(oriPath, desPath);
                    }
                }
            }
            catch (Exception ex)
            {
                // Copy errors are only shown; the returned result depends on the update alone.
                Microsoft.VisualBasic.Interaction.MsgBox(ex.Message);
            }
            #endregion

            // True when at least one of the two rows was updated.
            return result > 0;
        }

        /// <summary>
        /// copy dir & File
        /// </summary>
        /// <param name="source"></param>
        /// <param name="target"></param>
        public void copyDirAndFile(string source, string target)
        {
            //copy dir
            string[] directorys = Directory.GetDirectories(source);
            // Subfolders are recreated and filled recursively before the files at this level are
            // copied.
            foreach (string dic in directorys)
            {
                // The name keeps its leading backslash, so plain concatenation builds the child
                // path: "C:\src\img" gives "\img" and the target "C:\dst\img".
                string strNameDic = dic.Substring(dic.LastIndexOf(@"\"));
                Directory.CreateDirectory(string.Format("{0}{1}", target, strNameDic));
                copyDirAndFile(string.Format("{0}{1}", source, strNameDic), string.Format("{0}{1}", target, strNameDic));
            }

            //copy file
            string[] files = Directory.GetFiles(source);
            foreach (string path in files)
            {
                string strFileName = path.Substring(path.LastIndexOf(@"\"));
                // Overwrite is true, so a file that already exists in the target is replaced.
                File.Copy(path, string.Format("{0}{1}", target, strFileName),true);
            }
        }
    }
}
