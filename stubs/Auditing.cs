// Stand-in for the suite's auditing proxy (CyviVia.Auditing.Proxy): an audit entry is a row of the
// SQLite database.
using System;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.Auditing.Proxy
{
    public static class AuditLDMS
    {
        public static void Add(string userName, string target, string category, string action, string details, string server)
        {
            DBCache.db.ExecuteInsert("Audit", new[] { "UserName", "Target", "Category", "Action", "Details", "Server", "Time" },
                new object[] { userName, target, category, action, details, server, DateTime.Now.ToString("s") });
        }
    }
}
