// Stand-in for the suite's query engine and unmanaged-device API (CyviVia.ManagementSuite.Sdk), on the
// SQLite database.
using System;
using System.Data;
using System.Linq;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.Sdk
{
    public class Query
    {
        // The id of the first computer that the BNF clause matches; 0 when none does.
        public int FindComputer(string bnfClause)
        {
            CyviViaDatabase database = DBCache.db;
            object tables = new string[] { "" }, values = new string[] { "" }, columns = new string[] { Database.Bnf.Computer.ID };
            string sql = database.IDal.GetSQL(database.ConnectionString, bnfClause, ref tables, ref values, ref columns, 0);
            DataRow row = sql == null ? null : database.ExecuteRow(sql);
            return row == null ? 0 : Convert.ToInt32(row[0]);
        }
    }

    public static class UnManagedApi
    {
        // An unmanaged device is managed as a computer of its own name; the first translation makes
        // that computer.
        public static void TranslateUnManagedIds(CyviViaDatabase database, int[] unmanagedIds, out int[] managedIds)
        {
            managedIds = unmanagedIds.Select(id =>
            {
                DataRow node = database.ExecuteRowP("select NodeName, Computer_Idn from UnmanagedNodes where UnmanagedNodes_Idn = ?", new object[] { id });
                if (node == null) throw new ArgumentException("There is no unmanaged device " + id);
                int computerId = node.GetInt("Computer_Idn");
                if (computerId == 0)
                {
                    string name = node.GetString("NodeName");
                    computerId = database.ExecuteInsert("Computer", new[] { "DeviceName", "DisplayName", "Type", "DeviceId", "ScanType" }, new object[] { name, name, "COMPUTER", "UNASSIGNED", "Unmanaged" });
                    database.ExecuteNonQueryP("update UnmanagedNodes set Computer_Idn = ? where UnmanagedNodes_Idn = ?", new object[] { computerId, id });
                }
                return computerId;
            }).ToArray();
        }
    }
}
