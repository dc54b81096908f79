// Stand-in for the suite's task scheduler API (CyviVia.ManagementSuite.Data): tasks, their targets,
// snap-ins, task configurations and custom scripts are rows of the SQLite database. Nothing is sent
// to devices.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.Data
{
    public struct TASK_DATA
    {
        public int taskid;
        public string taskName;
        public int deliverymethodid;
        public int timeLastStart;
        public int cfgid;
        public int consoleuserid;
    }

    public struct MACHINE_DATA
    {
        public string szDeviceID;
        public string szDisplayName;
        public int iStatus;
    }

    public struct TASK_CFG_DATA
    {
        public int cfgid;
        public int exeid;
        public string szCfgName;
        public byte[] sParams;
    }

    public struct SNAPIN_DATA
    {
        public int exeid;
    }

    public struct TCScript
    {
        public int ConsoleUser_Idn;
        public string FileName;
        public int Private;
    }

    public enum PolicyItemType { eNone, eSemanticVulScan, eAnyVulScan }
    public enum PolicyOperationMode { Required = 1, Recommended = 2, Optional = 3 }
    public enum AgentBehaviorType { AgentGlobalSetting, RebootType }
    public enum OSType { Windows }

    public class Task
    {
        // An unknown task gives an empty TASK_DATA (taskid 0).
        public static TASK_DATA Find(CyviViaDatabase database, int taskId)
        {
            TASK_DATA data = new TASK_DATA();
            DataRow row = database.ExecuteRowP("select * from Task where Task_Idn = ?", new object[] { taskId });
            if (row != null)
            {
                data.taskid = taskId;
                data.taskName = row.GetString("TaskName");
                data.deliverymethodid = row.GetInt("DeliveryMethod_Idn");
                data.timeLastStart = row.GetInt("StartTime");
                data.cfgid = row.GetInt("Cfg_Idn");
                data.consoleuserid = row.GetInt("ConsoleUser_Idn");
            }
            return data;
        }

        // A task that runs a task configuration; returns its id.
        public static int Add(CyviViaDatabase database, TASK_DATA taskData)
        {
            return database.ExecuteInsert("Task", new[] { "TaskName", "ConsoleUser_Idn", "Cfg_Idn", "Status" },
                new object[] { taskData.taskName, taskData.consoleuserid, taskData.cfgid, "Unscheduled" });
        }
    }

    public static class TaskMachine
    {
        public const int Successful = 2, Failed = 3;

        // attempted counts the targets that have neither succeeded nor failed.
        public static void GetTaskMachineStats(CyviViaDatabase database, int taskId, out int attempted, out int completed, out int failed)
        {
            attempted = completed = failed = 0;
            foreach (DataRow row in database.ExecuteDataTableP("select Status, count(*) as Targets from TaskMachine where Task_Idn = ? group by Status", new object[] { taskId }).Rows)
            {
                int status = row.GetInt("Status"), targets = row.GetInt("Targets");
                if (status == Successful) completed += targets;
                else if (status == Failed) failed += targets;
                else attempted += targets;
            }
        }

        // Adds each computer that is not yet a target, waiting (status 0).
        public static void AddComputersToTask(CyviViaDatabase database, int taskId, int[] computerIds, int a, int b)
        {
            foreach (int computerId in computerIds)
                database.ExecuteNonQueryP("insert into TaskMachine (Task_Idn, Computer_Idn, Status) select ?, ?, 0 where not exists (select 1 from TaskMachine where Task_Idn = ? and Computer_Idn = ?)",
                    new object[] { taskId, computerId, taskId, computerId });
        }

        // The task's targets; computerId 0 gives them all.
        internal static MACHINE_DATA[] Find(CyviViaDatabase database, int taskId, int computerId)
        {
            return database.ExecuteDataTableP("select c.DeviceId, c.DisplayName, tm.Status from TaskMachine tm join Computer c on c.Computer_Idn = tm.Computer_Idn where tm.Task_Idn = ? and ? in (0, tm.Computer_Idn) order by c.Computer_Idn",
                new object[] { taskId, computerId }).Rows.Cast<DataRow>()
                .Select(row => new MACHINE_DATA { szDeviceID = row.GetString("DeviceId"), szDisplayName = row.GetString("DisplayName"), iStatus = row.GetInt("Status") }).ToArray();
        }
    }

    public class TaskApi
    {
        private int _consoleUserIdn;
        private TASK_CFG_DATA[] _configs = new TASK_CFG_DATA[0];
        private int _nextConfig;

        private static CyviViaDatabase Db { get { return DBCache.db; } }

        public bool FindTask(int taskId, out TASK_DATA taskData)
        {
            taskData = Task.Find(Db, taskId);
            return taskData.taskid > 0;
        }

        public bool GetComputerObjid(CyviViaDatabase database, string deviceId, out int computerId)
        {
            computerId = database.ExecuteScalarP("select Computer_Idn from Computer where DeviceId = ?", new object[] { deviceId });
            return computerId > 0;
        }

        public bool GetTaskMachineDataTurboOnly(int taskId, int computerId, out MACHINE_DATA machine)
        {
            MACHINE_DATA[] machines = TaskMachine.Find(Db, taskId, computerId);
            machine = machines.FirstOrDefault();
            return machines.Length > 0;
        }

        public bool AddMachineToTaskWithObjid(int taskId, int computerId)
        {
            TaskMachine.AddComputersToTask(Db, taskId, new[] { computerId }, 0, 0);
            return true;
        }

        // A snap-in that is not registered gives exeid -1.
        public bool FindSnapin(string name, out SNAPIN_DATA snapin)
        {
            int id = Db.ExecuteScalarP("select Snapin_Idn from Snapin where Name = ?", new object[] { name });
            snapin.exeid = id > 0 ? id : -1;
            return id > 0;
        }

        public bool RegisterTaskSnapin(string name, string exeName, string parameters)
        {
            return Db.ExecuteInsert("Snapin", new[] { "Name", "ExeName", "Params" }, new object[] { name, exeName, parameters }) > 0;
        }

        public int AddTaskConfiguration(TASK_CFG_DATA config)
        {
            return Db.ExecuteInsert("TaskConfig", new[] { "Snapin_Idn", "Name", "Params" }, new object[] { config.exeid, config.szCfgName, config.sParams });
        }

        public bool FindFirstTaskConfiguration(string snapinName, out TASK_CFG_DATA config)
        {
            _configs = Db.ExecuteDataTableP("select c.* from TaskConfig c join Snapin s on s.Snapin_Idn = c.Snapin_Idn where s.Name = ? order by c.Cfg_Idn", new object[] { snapinName })
                .Rows.Cast<DataRow>().Select(row => new TASK_CFG_DATA { cfgid = row.GetInt("Cfg_Idn"), exeid = row.GetInt("Snapin_Idn"), szCfgName = row.GetString("Name"), sParams = row["Params"] as byte[] }).ToArray();
            _nextConfig = 0;
            return FindNextTaskConfiguration(out config);
        }

        public bool FindNextTaskConfiguration(out TASK_CFG_DATA config)
        {
            config = _nextConfig < _configs.Length ? _configs[_nextConfig++] : new TASK_CFG_DATA();
            return config.szCfgName != null;
        }

        public void DeleteTaskConfiguration(int cfgId)
        {
            Db.ExecuteNonQueryP("delete from TaskConfig where Cfg_Idn = ?", new object[] { cfgId });
        }

        // The script entry that follows scriptId, which moves on to its id; past the last, an empty
        // one and -1.
        public TCScript GetNextScriptTableEntry(ref int scriptId)
        {
            DataRow row = Db.ExecuteRowP("select * from Script where Script_Idn > ? order by Script_Idn limit 1", new object[] { scriptId });
            scriptId = row == null ? -1 : row.GetInt("Script_Idn");
            return row == null ? new TCScript() : new TCScript { ConsoleUser_Idn = row.GetInt("ConsoleUser_Idn"), FileName = row.GetString("FileName"), Private = row.GetInt("Private") };
        }

        public void AddScriptTableEntry(TCScript script, bool flag)
        {
            Db.ExecuteInsert("Script", new[] { "FileName", "ConsoleUser_Idn", "Private" }, new object[] { script.FileName, script.ConsoleUser_Idn, script.Private });
        }

        public void DeleteScriptTableEntry(TCScript script, bool flag)
        {
            Db.ExecuteNonQueryP("delete from Script where FileName = ?", new object[] { script.FileName });
        }

        public void SetCurrentConsoleUserIdn(int consoleUserIdn) { _consoleUserIdn = consoleUserIdn; }

        public bool IsAdministrator()
        {
            return Db.ExecuteScalarP("select count(*) from ConsoleUser where ConsoleUser_Idn = ? and Administrator = 1", new object[] { _consoleUserIdn }) > 0;
        }

        // 0 when the user may run the script: an administrator, or a script that is not private or
        // is the user's; -2 when not, or when the script has no entry.
        public int CheckScriptAccess(string scriptPath, int consoleUserIdn, bool isAdministrator)
        {
            DataRow row = Db.ExecuteRowP("select * from Script where FileName = ?", new object[] { Path.GetFileNameWithoutExtension(scriptPath) });
            return row != null && (isAdministrator || row.GetInt("Private") == 0 || row.GetInt("ConsoleUser_Idn") == consoleUserIdn) ? 0 : -2;
        }
    }

    public class ETask
    {
        // 1 policy-supported push, 2 policy, 3 push (a new task's type), as CreateNewTask describes.
        public enum TaskTypeEnum { unknown, policySupportedPush, policyDownloadOnly, lanPush, webDownload, task_SD }

        private static readonly string[] Columns = { "TaskName", "ConsoleUser_Idn", "ScopeUser_Idn", "Package_Idn", "DeliveryMethod_Idn", "TaskType", "Cfg_Idn", "Status",
            "StartTime", "RescheduleType", "Recurrence", "Wakeup", "AlwaysRun", "RunMode", "ItemType", "Template" };

        public int Id, PackageId, DeliveryMethodId, CfgId, StartTime, RescheduleType, Wakeup, AlwaysRun, Template;
        public string Name, Status, Recurrence;

        public ETask()
        {
            TaskType = TaskTypeEnum.lanPush;
            ClientPolicy = new ClientPolicy();
        }

        public TaskTypeEnum TaskType { get; set; }
        public ClientPolicy ClientPolicy { get; set; }
        public int ScopeUser_Idn { get; set; }
        public int OwnerID { get; set; }
        public string Owner { get; set; }

        private static CyviViaDatabase Db { get { return DBCache.db; } }

        // The task's row and settings; null when there is no such task.
        public static ETask Load(int taskId)
        {
            DataRow row = Db.ExecuteRowP("select * from Task where Task_Idn = ?", new object[] { taskId });
            if (row == null) return null;
            ETask task = new ETask
            {
                Id = taskId, Name = row.GetString("TaskName"), OwnerID = row.GetInt("ConsoleUser_Idn"), ScopeUser_Idn = row.GetInt("ScopeUser_Idn"),
                PackageId = row.GetInt("Package_Idn"), DeliveryMethodId = row.GetInt("DeliveryMethod_Idn"), TaskType = (TaskTypeEnum)row.GetInt("TaskType"),
                CfgId = row.GetInt("Cfg_Idn"), Status = row.GetString("Status"), StartTime = row.GetInt("StartTime"), RescheduleType = row.GetInt("RescheduleType"),
                Recurrence = row.GetString("Recurrence"), Wakeup = row.GetInt("Wakeup"), AlwaysRun = row.GetInt("AlwaysRun"), Template = row.GetInt("Template"),
            };
            task.ClientPolicy.PolicyInfo.Mode = (PolicyOperationMode)row.GetInt("RunMode");
            task.ClientPolicy.PolicyInfo.ItemType = (PolicyItemType)row.GetInt("ItemType");
            foreach (DataRow setting in Db.ExecuteDataTableP("select Name, Value from TaskSetting where Task_Idn = ?", new object[] { taskId }).Rows)
                task.ClientPolicy.RunInfo.AddSetting(setting.GetString("Name"), setting.GetString("Value"));
            return task;
        }

        // Writes the row (a new one when Id is 0) and the policy's settings.
        public void Save()
        {
            object[] values = { Name, OwnerID, ScopeUser_Idn, PackageId, DeliveryMethodId, (int)TaskType, CfgId, Status, StartTime, RescheduleType, Recurrence,
                Wakeup, AlwaysRun, (int)ClientPolicy.PolicyInfo.Mode, (int)ClientPolicy.PolicyInfo.ItemType, Template };
            if (Id == 0)
                Id = Db.ExecuteInsert("Task", Columns, values);
            else
                Db.ExecuteNonQueryP("update Task set " + string.Join(", ", Columns.Select(c => c + " = ?")) + " where Task_Idn = ?", values.Concat(new object[] { Id }).ToArray());
            Db.ExecuteNonQueryP("delete from TaskSetting where Task_Idn = ?", new object[] { Id });
            foreach (KeyValuePair<string, string> setting in ClientPolicy.RunInfo.Settings)
                Db.ExecuteInsert("TaskSetting", new[] { "Task_Idn", "Name", "Value" }, new object[] { Id, setting.Key, setting.Value });
        }

        public void CopyAllTargets(int sourceTaskId) { CopyTargets(sourceTaskId, Id); }

        internal static void CopyTargets(int fromTaskId, int toTaskId)
        {
            Db.ExecuteNonQueryP("insert into TaskMachine (Task_Idn, Computer_Idn, Status) select ?, Computer_Idn, 0 from TaskMachine where Task_Idn = ?", new object[] { toTaskId, fromTaskId });
            Db.ExecuteNonQueryP("insert into TaskQuery (Task_Idn, Query_Idn) select ?, Query_Idn from TaskQuery where Task_Idn = ?", new object[] { toTaskId, fromTaskId });
        }
    }

    // A task's client policy: how it runs on the client, and its settings.
    public class ClientPolicy
    {
        private readonly PolicyRunInfo _runInfo = new PolicyRunInfo();
        private readonly PolicyInfo _policyInfo = new PolicyInfo { Mode = PolicyOperationMode.Required };

        public PolicyRunInfo RunInfo { get { return _runInfo; } }
        public PolicyInfo PolicyInfo { get { return _policyInfo; } }
    }

    public class PolicyRunInfo
    {
        internal readonly Dictionary<string, string> Settings = new Dictionary<string, string>();

        public void AddSetting(string name, string value) { Settings[name] = value; }
    }

    public class PolicyInfo
    {
        public PolicyOperationMode Mode { get; set; }
        public PolicyItemType ItemType { get; set; }
    }

    // A template is a task row whose Template column holds its TaskTemplateType.
    public class ETaskTemplate
    {
        public enum TaskTemplateType { SoftwareDistribution = 1 }

        public int taskid;
        public string Owner { get; set; }
        public int OwnerID { get; set; }

        // null when the database holds no template of this type.
        public static ETaskTemplate GetDefaultTemplateByType(TaskTemplateType type)
        {
            DataRow row = DBCache.db.ExecuteRowP("select Task_Idn, ConsoleUser_Idn from Task where Template = ? order by Task_Idn", new object[] { (int)type });
            return row == null ? null : new ETaskTemplate { taskid = row.GetInt("Task_Idn"), OwnerID = row.GetInt("ConsoleUser_Idn") };
        }

        // A new task (not yet saved) with the template's settings and this template's owner.
        public ETask NewETaskFromTemplate()
        {
            ETask task = ETask.Load(taskid);
            task.Id = 0;
            task.Template = 0;
            task.OwnerID = OwnerID;
            task.Owner = Owner;
            return task;
        }

        public void CreateTaskTarget(int taskId) { ETask.CopyTargets(taskid, taskId); }
    }

    public static class DB
    {
        // The Web.config setting SetupPath; |DataDirectory| stands for the application's data folder.
        public static string SetupPath
        {
            get { return Settings.SetupPath.Replace("|DataDirectory|", (string)AppDomain.CurrentDomain.GetData("DataDirectory")); }
        }
    }
}
