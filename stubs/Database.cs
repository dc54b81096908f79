// Stand-in for the suite's database layer (CyviVia.ManagementSuite.Database): the core's SQL Server
// database is one SQLite file here, reached through Mono.Data.Sqlite. SQL Server's table hint
// "with (nolock)" has no SQLite form, so it is dropped from each statement before the statement runs.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using Mono.Data.Sqlite;

namespace CyviVia.ManagementSuite.Database
{
    public class CyviViaDatabase
    {
        private SqliteTransaction _transaction;

        // userName is the signed-in console user's name; IDal.UserID is that user's id.
        public CyviViaDatabase(string userName)
        {
            IDal = new SqliteDal(this, userName);
        }

        public IDal IDal { get; private set; }

        public string ConnectionString { get { return Settings.ConnectionString; } }

        public string CoreName { get { return Environment.MachineName; } }

        public string Server { get { return Environment.MachineName; } }

        // Runs one statement with its ? parameters bound in order, on the open transaction's
        // connection when there is one, else on a connection of its own.
        private T Run<T>(string sql, object[] parameters, Func<SqliteCommand, T> read)
        {
            SqliteConnection connection = _transaction != null ? _transaction.Connection : new SqliteConnection(ConnectionString);
            try
            {
                if (_transaction == null) connection.Open();
                using (SqliteCommand command = connection.CreateCommand())
                {
                    command.CommandText = Regex.Replace(sql, @"\s+with\s*\(\s*nolock\s*\)", "", RegexOptions.IgnoreCase);
                    command.Transaction = _transaction;
                    foreach (object value in parameters ?? new object[0])
                        command.Parameters.Add(new SqliteParameter { Value = value });
                    return read(command);
                }
            }
            finally
            {
                if (_transaction == null) connection.Dispose();
            }
        }

        public DataTable ExecuteDataTable(string sql) { return ExecuteDataTableP(sql, null); }

        public DataTable ExecuteDataTableP(string sql, object[] parameters)
        {
            return Run(sql, parameters, command =>
            {
                DataTable table = new DataTable();
                new SqliteDataAdapter(command).Fill(table);
                return table;
            });
        }

        public DataRow ExecuteRow(string sql) { return ExecuteRowP(sql, null); }

        public DataRow ExecuteRowP(string sql, object[] parameters)
        {
            DataTable table = ExecuteDataTableP(sql, parameters);
            return table.Rows.Count > 0 ? table.Rows[0] : null;
        }

        public int ExecuteNonQueryP(string sql, object[] parameters)
        {
            return Run(sql, parameters, command => command.ExecuteNonQuery());
        }

        // No row gives 0.
        public int ExecuteScalarP(string sql, object[] parameters)
        {
            return Convert.ToInt32(Run(sql, parameters, command => command.ExecuteScalar()));
        }

        public T ExecuteScalarP<T>(string sql, params object[] parameters)
        {
            return (T)Convert.ChangeType(Run(sql, parameters, command => command.ExecuteScalar()), typeof(T));
        }

        // Inserts one row and returns its new id.
        public int ExecuteInsert(string table, string[] columns, object[] values)
        {
            string sql = string.Format("insert into {0} ({1}) values ({2})", table, string.Join(", ", columns), string.Join(", ", columns.Select(c => "?")));
            return Run(sql, values, command =>
            {
                command.ExecuteNonQuery();
                command.Parameters.Clear();
                command.CommandText = "select last_insert_rowid()";
                return Convert.ToInt32(command.ExecuteScalar());
            });
        }

        public void BeginTransaction()
        {
            SqliteConnection connection = new SqliteConnection(ConnectionString);
            connection.Open();
            _transaction = connection.BeginTransaction();
        }

        public void CommitTransaction() { EndTransaction(true); }

        public void RollbackTransaction() { EndTransaction(false); }

        private void EndTransaction(bool commit)
        {
            SqliteConnection connection = _transaction.Connection;
            if (commit) _transaction.Commit(); else _transaction.Rollback();
            _transaction = null;
            connection.Dispose();
        }
    }

    // The Web.config settings, read once, as the application starts.
    internal static class Settings
    {
        public static readonly string ConnectionString = ConfigurationManager.ConnectionStrings["CoreDB"]?.ConnectionString ?? "Data Source=|DataDirectory|core.db";

        // the folder under which ListCustomScripts finds scripts/*.ini
        public static readonly string SetupPath = ConfigurationManager.AppSettings["SetupPath"] ?? "|DataDirectory|";
    }

    public interface IDal
    {
        int UserID { get; }
        string GetSQL(string connectionString, string clause, ref object tables, ref object values, ref object columns, int transaction);
        void DeleteDevices(string connectionString, ref object computerIds);
    }

    // The data access layer on the SQLite file. BNF attributes name these tables and columns.
    internal class SqliteDal : IDal
    {
        private static readonly Dictionary<string, string[]> Attributes = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { Bnf.Computer.ID, new[] { "Computer", "Computer_Idn" } },
            { Bnf.Computer.DeviceName, new[] { "Computer", "DeviceName" } },
            { Bnf.Computer.DeviceID, new[] { "Computer", "DeviceId" } },
            { Bnf.Computer.Network.TcpIp.HostName, new[] { "Tcp", "HostName" } },
        };

        private static readonly string[] ComputerTables = { "Computer", "NetworkSoftware", "Tcp", "CompSystem", "TaskMachine", "ScopeComputer" };

        private readonly CyviViaDatabase _database;
        private readonly string _userName;

        public SqliteDal(CyviViaDatabase database, string userName)
        {
            _database = database;
            _userName = userName;
        }

        public int UserID
        {
            get { return _database.ExecuteScalarP("select ConsoleUser_Idn from ConsoleUser where UserName = ?", new object[] { _userName }); }
        }

        // Turns a clause such as `Computer.Device Name = "PC1"` into SQL that selects the asked
        // attributes of the matching computers, in the asked order; null when the clause is not one
        // it knows. GetSQL hands back SQL text alone, so the value goes in as a quoted literal.
        public string GetSQL(string connectionString, string clause, ref object tables, ref object values, ref object columns, int transaction)
        {
            Match match = Regex.Match(clause, "^\\s*(.+?)\\s*=\\s*\"?([^\"]*)\"?\\s*$");
            string[] attribute;
            if (!match.Success || !Attributes.TryGetValue(match.Groups[1].Value, out attribute))
                return null;
            return string.Format("select {0} from Computer where Computer_Idn in (select Computer_Idn from {1} where {2} = '{3}' collate nocase)",
                string.Join(", ", ((string[])columns).Select(c => "Computer." + Attributes[c][1])),
                attribute[0], attribute[1], match.Groups[2].Value.Trim().Replace("'", "''"));
        }

        // Deletes the computers and every row that hangs on them.
        public void DeleteDevices(string connectionString, ref object computerIds)
        {
            foreach (object id in (object[])computerIds)
                foreach (string table in ComputerTables)
                    _database.ExecuteNonQueryP("delete from " + table + " where Computer_Idn = ?", new object[] { id });
        }
    }

    public static class RollingLog
    {
        // Formats with args only when args are given: messages may hold braces of their own.
        public static void Log(string format, params object[] args)
        {
            Console.Error.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + (args != null && args.Length > 0 ? string.Format(format, args) : format));
        }
    }

    public class Database
    {
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public static DateTime TimeTToDateTime(int timeT) { return Epoch.AddSeconds(timeT).ToLocalTime(); }

        internal static int DateTimeToTimeT(DateTime time) { return (int)(time.ToUniversalTime() - Epoch).TotalSeconds; }
    }

    // The signed-in user's database, handed on by the web service's sign-in.
    public static class DBCache
    {
        public static CyviViaDatabase db;
    }

    public class DBConsoleUser
    {
        public static DBConsoleUser CurrentUser
        {
            get { return new DBConsoleUser { UserName = HttpContext.Current.User.Identity.Name }; }
        }

        public string UserName { get; private set; }
    }

    public static class IpAddressString
    {
        // "10.0.0.5" is kept as "010.000.000.005", so that addresses sort as text.
        public static string Pad(string ipAddress)
        {
            return string.Join(".", ipAddress.Trim().Split('.').Select(part => part.PadLeft(3, '0')));
        }
    }

    public static class DataRowExtensions
    {
        public static int GetInt(this DataRow row, string column) { return row[column] is DBNull ? 0 : Convert.ToInt32(row[column]); }

        public static string GetString(this DataRow row, string column) { return row[column].ToString(); }
    }
}

namespace CyviVia.ManagementSuite.Database.Bnf
{
    public static class Computer
    {
        public const string ID = "Computer.ID";
        public const string DeviceName = "Computer.Device Name";
        public const string DeviceID = "Computer.Device ID";

        public static class Network
        {
            public static class TcpIp
            {
                public const string HostName = "Computer.Network.TCPIP.Host Name";
            }
        }
    }
}
