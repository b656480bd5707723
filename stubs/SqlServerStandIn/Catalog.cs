// Stand-in for SQL Server: the catalog it keeps while it runs (databases attached from their
// files, logins, server roles, database users and their roles) and the T-SQL statements that the
// console installer sends. Any other statement is an error, never a silent success.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace SqlServerStandIn
{
    class SqlServerError : Exception
    {
        public readonly int Number;
        public readonly byte Severity;

        public SqlServerError(int number, string message, byte severity = 16) : base(message)
        {
            Number = number;
            Severity = severity;
        }
    }

    class Session
    {
        public string Login;
        public string LoginDatabase;
        public string Database;
    }

    class Catalog
    {
        class Login
        {
            public string Password;
            public string DefaultDatabase;
            public HashSet<string> ServerRoles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        class User
        {
            public string Login;
            public HashSet<string> Roles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        static readonly string[] ServerRoles = { "sysadmin", "serveradmin", "securityadmin", "processadmin", "setupadmin", "bulkadmin", "diskadmin", "dbcreator" };
        static readonly string[] DatabaseRoles = { "db_owner", "db_accessadmin", "db_securityadmin", "db_ddladmin", "db_backupoperator", "db_datareader", "db_datawriter", "db_denydatareader", "db_denydatawriter" };

        readonly object sync = new object();
        // Each database with its files; each database's users by name.
        readonly Dictionary<string, string[]> databases = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, Dictionary<string, User>> users = new Dictionary<string, Dictionary<string, User>>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, Login> logins = new Dictionary<string, Login>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Only master exists at start here, while SQL Server also starts with tempdb, model and
        /// msdb, so USE or a login's default database naming one of those fails with 911 or 4060.
        /// </summary>
        public Catalog(string saPassword)
        {
            AddDatabase("master", new string[0]);
            var sa = new Login { Password = saPassword, DefaultDatabase = "master" };
            sa.ServerRoles.Add("sysadmin");
            logins.Add("sa", sa);
        }

        void AddDatabase(string name, string[] files)
        {
            databases.Add(name, files);
            users.Add(name, new Dictionary<string, User>(StringComparer.OrdinalIgnoreCase));
        }

        public void LogIn(Session session, string user, string password, string database)
        {
            lock (sync)
            {
                Login login;
                if (!logins.TryGetValue(user, out login) || login.Password != password)
                    throw new SqlServerError(18456, "Login failed for user '" + user + "'.", 14);
                if (database == "")
                    database = login.DefaultDatabase;
                if (!databases.ContainsKey(database))
                    throw new SqlServerError(4060, "Cannot open database \"" + database + "\" requested by the login. The login failed.", 11);
                session.Login = user;
                session.LoginDatabase = session.Database = database;
            }
        }

        public void Execute(Session session, List<string> words)
        {
            lock (sync)
            {
                string first = words[0].ToUpperInvariant();
                string second = words.Count > 1 ? words[1].ToUpperInvariant() : "";
                if (first == "CREATE" && second == "DATABASE" && words.Count > 2)
                    CreateDatabase(words);
                else if (first == "CREATE" && second == "LOGIN" && words.Count > 2)
                    CreateLogin(session, words);
                else if (first == "CREATE" && second == "USER" && words.Count > 2)
                    CreateUser(session, words);
                else if (first == "USE" && words.Count == 2)
                {
                    if (!databases.ContainsKey(words[1]))
                        throw new SqlServerError(911, "Database '" + words[1] + "' does not exist. Make sure that the name is entered correctly.");
                    session.Database = words[1];
                }
                else if ((first == "EXEC" || first == "EXECUTE") && words.Count > 1)
                    ExecuteProcedure(session, words);
                else
                    throw new SqlServerError(102, "Incorrect syntax near '" + words[0] + "'.");
            }
        }

        // CREATE DATABASE name ON (FILENAME = '...'), ... FOR ATTACH: every named file must exist.
        void CreateDatabase(List<string> words)
        {
            // The session's server roles are not checked here, whereas SQL Server refuses CREATE
            // DATABASE to a login without permission such as dbcreator or sysadmin membership. The
            // database is only recorded with its file names, and nothing is read from the files.
            string name = words[2];
            if (words.Count < 5 || words[words.Count - 2].ToUpperInvariant() != "FOR" || words[words.Count - 1].ToUpperInvariant() != "ATTACH")
                throw new SqlServerError(102, "Incorrect syntax near '" + words[words.Count - 1] + "'.");
            if (databases.ContainsKey(name))
                throw new SqlServerError(1801, "Database '" + name + "' already exists. Choose a different database name.");

            var files = new List<string>();
            for (int i = 0; i + 2 < words.Count; i++)
            {
                if (words[i].ToUpperInvariant() == "FILENAME" && words[i + 1] == "=")
                    files.Add(words[i + 2]);
            }
            if (files.Count == 0)
                throw new SqlServerError(102, "Incorrect syntax near 'ATTACH'.");
            foreach (string file in files)
            {
                if (!File.Exists(file))
                    throw new SqlServerError(5120, "Unable to open the physical file \"" + file + "\". Operating system error 2: \"2(The system cannot find the file specified.)\".");
            }
            AddDatabase(name, files.ToArray());
        }

        // CREATE LOGIN name WITH PASSWORD = N'...', DEFAULT_DATABASE = [db], ...: for members of
        // sysadmin or securityadmin.
        void CreateLogin(Session session, List<string> words)
        {
            HashSet<string> roles = logins[session.Login].ServerRoles;
            if (!roles.Contains("sysadmin") && !roles.Contains("securityadmin"))
                throw new SqlServerError(15247, "User does not have permission to perform this action.");
            string name = words[2];
            // Any key is accepted, and only PASSWORD and DEFAULT_DATABASE are used, so options
            // such as CHECK_POLICY have no effect; SQL Server rejects an unknown option and
            // applies the known ones.
            Dictionary<string, string> options = Options(words, 4);
            if (words.Count < 4 || words[3].ToUpperInvariant() != "WITH" || !options.ContainsKey("PASSWORD"))
                throw new SqlServerError(102, "Incorrect syntax near '" + name + "'.");
            if (logins.ContainsKey(name))
                throw new SqlServerError(15025, "The server principal '" + name + "' already exists.");

            string database;
            if (!options.TryGetValue("DEFAULT_DATABASE", out database))
                database = "master";
            logins.Add(name, new Login { Password = options["PASSWORD"], DefaultDatabase = database });
        }

        // CREATE USER name [FOR | FROM LOGIN login], in the session's database.
        void CreateUser(Session session, List<string> words)
        {
            string name = words[2];
            string loginName = name;
            if (words.Count == 6 && (words[3].ToUpperInvariant() == "FOR" || words[3].ToUpperInvariant() == "FROM") && words[4].ToUpperInvariant() == "LOGIN")
                loginName = words[5];
            else if (words.Count != 3)
                throw new SqlServerError(102, "Incorrect syntax near '" + words[3] + "'.");

            // No permission is checked for CREATE USER, whereas SQL Server requires ALTER ANY USER
            // in the database.
            if (!logins.ContainsKey(loginName))
                throw new SqlServerError(15007, "'" + loginName + "' is not a valid login or you do not have permission.");
            Dictionary<string, User> databaseUsers = users[session.Database];
            if (databaseUsers.ContainsKey(name))
                throw new SqlServerError(15023, "User, group, or role '" + name + "' already exists in the current database.");
            if (databaseUsers.Values.Any(u => string.Equals(u.Login, loginName, StringComparison.OrdinalIgnoreCase)))
                throw new SqlServerError(15063, "The login already has an account under a different user name.");
            databaseUsers.Add(name, new User { Login = loginName });
        }

        // EXEC [sys.]sp_addsrvrolemember and EXEC sp_addrolemember, with named or positional
        // arguments.
        void ExecuteProcedure(Session session, List<string> words)
        {
            string procedure = words[1].ToLowerInvariant();
            if (procedure.StartsWith("sys.") || procedure.StartsWith("dbo."))
                procedure = procedure.Substring(4);

            if (procedure == "sp_addsrvrolemember")
            {
                // Any login may add any login to any fixed server role here; SQL Server requires
                // membership in that role or in sysadmin.
                Dictionary<string, string> args = Arguments(words, "@loginame", "@rolename");
                string loginName = Argument(args, "@loginame"), role = Argument(args, "@rolename");
                if (!logins.ContainsKey(loginName))
                    throw new SqlServerError(15007, "'" + loginName + "' is not a valid login or you do not have permission.");
                if (!ServerRoles.Contains(role, StringComparer.OrdinalIgnoreCase))
                    throw new SqlServerError(15402, "'" + role + "' is not a fixed server role.");
                logins[loginName].ServerRoles.Add(role);
            }
            else if (procedure == "sp_addrolemember")
            {
                Dictionary<string, string> args = Arguments(words, "@rolename", "@membername");
                string role = Argument(args, "@rolename"), member = Argument(args, "@membername");
                User user;
                // No permission is checked for adding a database role member either, unlike SQL
                // Server.
                if (!users[session.Database].TryGetValue(member, out user))
                    throw new SqlServerError(15410, "User or role '" + member + "' does not exist in this database.");
                if (!DatabaseRoles.Contains(role, StringComparer.OrdinalIgnoreCase))
                    throw new SqlServerError(15151, "Cannot alter the role '" + role + "', because it does not exist or you do not have permission.");
                user.Roles.Add(role);
            }
            else
                throw new SqlServerError(2812, "Could not find stored procedure '" + words[1] + "'.");
        }

        static string Argument(Dictionary<string, string> args, string name)
        {
            string value;
            if (!args.TryGetValue(name, out value))
                throw new SqlServerError(201, "Procedure or function expects parameter '" + name + "', which was not supplied.");
            return value;
        }

        // The arguments after the procedure's name: "@name = value" or, in the given order, "value".
        static Dictionary<string, string> Arguments(List<string> words, params string[] order)
        {
            var args = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            int position = 0;
            for (int i = 2; i < words.Count; i++)
            {
                if (words[i] == ",")
                    continue;
                if (i + 2 < words.Count && words[i].StartsWith("@") && words[i + 1] == "=")
                {
                    args[words[i]] = words[i + 2];
                    i += 2;
                }
                else if (position < order.Length)
                    args[order[position++]] = words[i];
                else
                    throw new SqlServerError(8144, "Procedure or function " + words[1] + " has too many arguments specified.");
            }
            return args;
        }

        // The "KEY = value" pairs from the given word on, separated by commas.
        static Dictionary<string, string> Options(List<string> words, int from)
        {
            var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = from; i < words.Count; i += 4)
            {
                if (i + 2 >= words.Count || words[i + 1] != "=" || (i + 3 < words.Count && words[i + 3] != ","))
                    throw new SqlServerError(102, "Incorrect syntax near '" + words[i] + "'.");
                options[words[i]] = words[i + 2];
            }
            return options;
        }

        // Splits a batch into statements at semicolons, each a list of words: a name, a dotted
        // name or a number; a [bracketed] or "quoted" name; a 'string' or N'string' (its value);
        // or one of the marks ( ) , =.
        public static List<List<string>> Parse(string sql)
        {
            var statements = new List<List<string>>();
            var words = new List<string>();
            int i = 0;
            while (i < sql.Length)
            {
                char c = sql[i];
                if (char.IsWhiteSpace(c))
                    i++;
                else if (c == ';')
                {
                    if (words.Count > 0)
                        statements.Add(words);
                    words = new List<string>();
                    i++;
                }
                else if (c == '\'' || ((c == 'N' || c == 'n') && i + 1 < sql.Length && sql[i + 1] == '\''))
                    words.Add(Quoted(sql, ref i, '\'', '\''));
                else if (c == '[')
                    words.Add(Quoted(sql, ref i, '[', ']'));
                else if (c == '"')
                    words.Add(Quoted(sql, ref i, '"', '"'));
                else if ("(),=".IndexOf(c) >= 0)
                {
                    words.Add(c.ToString());
                    i++;
                }
                else if (char.IsLetterOrDigit(c) || "@#_.$".IndexOf(c) >= 0)
                {
                    int start = i;
                    while (i < sql.Length && (char.IsLetterOrDigit(sql[i]) || "@#_.$".IndexOf(sql[i]) >= 0))
                        i++;
                    words.Add(sql.Substring(start, i - start));
                }
                else
                    throw new SqlServerError(102, "Incorrect syntax near '" + c + "'.");
            }
            if (words.Count > 0)
                statements.Add(words);
            return statements;
        }

        // Reads from the opening mark (after an N prefix) to the closing one; a doubled closing
        // mark stands for itself.
        static string Quoted(string sql, ref int i, char open, char close)
        {
            i = sql.IndexOf(open, i) + 1;
            var text = new StringBuilder();
            while (true)
            {
                if (i >= sql.Length)
                    throw new SqlServerError(105, "Unclosed quotation mark after the character string '" + text + "'.");
                if (sql[i] == close)
                {
                    if (i + 1 < sql.Length && sql[i + 1] == close)
                    {
                        text.Append(close);
                        i += 2;
                        continue;
                    }
                    i++;
                    return text.ToString();
                }
                text.Append(sql[i++]);
            }
        }
    }
}
