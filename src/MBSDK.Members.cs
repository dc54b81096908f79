using System;
using System.IO;
using System.Text;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.MBSDK
{
	public partial class MBSDK
	{
		// the custom job snap-in, which runs the scripts of the scripts folder
		private const string SNAPIN_NAME = "Custom Job";
		private const string SNAPIN_EXE_NAME = "CustJob.exe";

		// the two parts of a task's reserved value
		private const string _DeleteAsyncEntries = "delete from AsyncTask where Task_Idn = ?";
		private const string _InsertAsyncEntries = "insert into AsyncTask (Task_Idn, Reserved1, Reserved2) values (?, ?, ?)";

		private TaskApi _taskApi;

		/// <summary>
		/// The signed-in caller's database, or null when the caller is not a console user.
		/// </summary>
		protected CyviViaDatabase AuthenticateUser()
		{
			if (User == null || string.IsNullOrEmpty(User.Identity.Name))
				return null;
			CyviViaDatabase database = new CyviViaDatabase(User.Identity.Name);
			if (database.IDal.UserID <= 0)
			{
				Log("{0} is not a console user", User.Identity.Name);
				return null;
			}
			DBCache.db = database;
			return database;
		}

		protected bool CheckPermission(int right)
		{
			return CheckPermission(right, 0);
		}

		/// <summary>
		/// True when the signed-in console user holds the right at this level or higher.
		/// </summary>
		protected bool CheckPermission(int right, int level)
		{
			return DBCache.db.ExecuteScalarP("select count(*) from ConsoleUserRight where ConsoleUser_Idn = ? and Right_Idn = ? and Level >= ?",
				new object[] { DBCache.db.IDal.UserID, right, level }) > 0;
		}

		protected void Log(string format, params object[] args)
		{
			RollingLog.Log("MBSDK: " + format, args);
		}

		protected void LogDebug(string format, params object[] args)
		{
			RollingLog.Log("MBSDK debug: " + format, args);
		}

		/// <summary>
		/// Reads a value of an .ini file as the Windows call of this name does: the key's value in the
		/// section, else defaultValue, cut to size - 1 characters; returns its length.
		/// </summary>
		private static uint GetPrivateProfileString(string section, string key, string defaultValue, StringBuilder value, uint size, string fileName)
		{
			string found = defaultValue, current = null;
			foreach (string line in File.Exists(fileName) ? File.ReadAllLines(fileName) : new string[0])
			{
				string text = line.Trim();
				int equals = text.IndexOf('=');
				if (text.StartsWith("[") && text.EndsWith("]"))
					current = text.Substring(1, text.Length - 2).Trim();
				else if (equals > 0 && string.Equals(current, section, StringComparison.OrdinalIgnoreCase)
					&& string.Equals(text.Substring(0, equals).Trim(), key, StringComparison.OrdinalIgnoreCase))
				{
					found = text.Substring(equals + 1).Trim();
					break;
				}
			}
			value.Length = 0;
			value.Append(found.Length < size ? found : found.Substring(0, (int)size - 1));
			return (uint)value.Length;
		}
	}

	/// <summary>
	/// A script file of the scripts folder, and whether the database already holds it.
	/// </summary>
	public class ScriptStatus
	{
		public bool _inDb;
		public string _fullPath;

		public ScriptStatus(string fullPath)
		{
			_fullPath = fullPath;
		}
	}
}
