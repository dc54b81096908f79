using System;
using System.IO;
using System.Security.Principal;
using System.Web;
using CyviVia.ManagementSuite.Database;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyviVia.ManagementSuite.MBSDK.Tests
{
    // Each test: a fresh database from stubs/schema.sql in a folder of its own (the application's
    // data folder), console user alice (id 2) signed in, and the web service made as the host makes it.
    public abstract class ServiceTest : IDisposable
    {
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "mbsdk-" + Guid.NewGuid().ToString("N"));
        protected readonly CyviViaDatabase Database;

        protected ServiceTest()
        {
            Directory.CreateDirectory(Folder);
            AppDomain.CurrentDomain.SetData("DataDirectory", Folder);
            Database = new CyviViaDatabase("alice");
            Sql(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "schema.sql")));
            Sql("insert into ConsoleUser (ConsoleUser_Idn, UserName, Administrator) values (2, 'alice', 0)");
            SignIn("alice");
        }

        // a new instance a call, as the host makes one a request
        protected MBSDK Service { get { return new MBSDK(); } }

        protected static void SignIn(string name)
        {
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://localhost/MBSDK.asmx", ""), new HttpResponse(TextWriter.Null));
            HttpContext.Current.User = new GenericPrincipal(new GenericIdentity(name), new string[0]);
        }

        protected void Grant(int right, int level = 0)
        {
            Sql("insert into ConsoleUserRight (ConsoleUser_Idn, Right_Idn, Level) values (2, ?, ?)", right, level);
        }

        protected int Sql(string sql, params object[] values) { return Database.ExecuteNonQueryP(sql, values); }

        protected int Scalar(string sql, params object[] values) { return Database.ExecuteScalarP(sql, values); }

        protected string Text(string sql, params object[] values) { return Database.ExecuteScalarP<string>(sql, values); }

        public void Dispose()
        {
            HttpContext.Current = null;
            Directory.Delete(Folder, true);
        }
    }
}
