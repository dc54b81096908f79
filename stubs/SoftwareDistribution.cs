// Stand-in for the suite's software distribution objects (CyviVia.ManagementSuite.SoftwareDistribution.Business):
// tasks, their targets, packages and delivery methods are rows of the SQLite database. Starting a task
// sets its status and start time; nothing is sent to devices.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using CyviVia.ManagementSuite.Data;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.SoftwareDistribution.Business
{
    public class Task
    {
        public enum RescheduleType { AllClients, FailedClients, BusyClients }

        public static readonly RescheduleType[] RescheduleTypes = { RescheduleType.AllClients, RescheduleType.FailedClients, RescheduleType.BusyClients };

        public ETask _eTask;

        // Target changes wait for Commit, which gives a new task its id.
        private readonly List<Action> _targetChanges = new List<Action>();

        public Task(int taskId, int userId)
        {
            _eTask = ETask.Load(taskId);
            if (_eTask == null) throw new ArgumentException("There is no task " + taskId);
        }

        protected Task() { }

        protected static CyviViaDatabase Db { get { return DBCache.db; } }

        public int Id { get { return _eTask.Id; } }
        public string Name { get { return _eTask.Name; } set { _eTask.Name = value; } }
        public string Status { get { return _eTask.Status; } }
        public DateTime StartTime { get { return Database.Database.TimeTToDateTime(_eTask.StartTime); } }

        // "Day", "Week", "Month", "Hour", or empty for a task that runs once.
        public string Recurrence { get { return _eTask.Recurrence; } set { _eTask.Recurrence = value; } }

        private int[] Stats()
        {
            int attempted, completed, failed;
            TaskMachine.GetTaskMachineStats(Db, Id, out attempted, out completed, out failed);
            return new[] { attempted, completed, failed };
        }

        public int AllTargetsCount { get { return Stats().Sum(); } }
        public int CompletedTargetsCount { get { return Stats()[1]; } }
        public int FailedTargetsCount { get { return Stats()[2]; } }

        // A task that runs a task configuration is of its snap-in's kind; one without is a distribution.
        private bool IsSnapin(string name)
        {
            return Db.ExecuteScalarP("select count(*) from TaskConfig c join Snapin s on s.Snapin_Idn = c.Snapin_Idn where c.Cfg_Idn = ? and s.Name = ?", new object[] { _eTask.CfgId, name }) > 0;
        }

        public bool IsSoftwareDistribution { get { return _eTask.CfgId == 0; } }
        public bool IsCustjob { get { return IsSnapin("Custom Job"); } }
        public bool IsAdvanceAgent { get { return IsSnapin("Advance Agent"); } }
        public bool IsClientConfig { get { return IsSnapin("Agent Configuration"); } }
        public bool IsRestoreClientRecords { get { return IsSnapin("Restore Client Records"); } }
        public bool IsServerProvisioning { get { return IsSnapin("Server Provisioning"); } }
        public bool IsUDD { get { return IsSnapin("UDD"); } }

        public bool Recurring { get { return !string.IsNullOrEmpty(Recurrence); } }
        public bool Monthly { get { return Recurrence == "Month"; } }
        public bool Daily { get { return Recurrence == "Day"; } }
        public bool Weekly { get { return Recurrence == "Week"; } }
        public bool Hourly { get { return Recurrence == "Hour"; } }

        public void AddMachines(int[] computerIds)
        {
            _targetChanges.Add(() => TaskMachine.AddComputersToTask(Db, Id, computerIds, 0, 0));
        }

        public void RemoveMachines(int[] computerIds)
        {
            foreach (int computerId in computerIds)
                _targetChanges.Add(() => Db.ExecuteNonQueryP("delete from TaskMachine where Task_Idn = ? and Computer_Idn = ?", new object[] { Id, computerId }));
        }

        public void TargetDbQuery(int queryId)
        {
            _targetChanges.Add(() => Db.ExecuteInsert("TaskQuery", new[] { "Task_Idn", "Query_Idn" }, new object[] { Id, queryId }));
        }

        public void RemoveDbQuery(int queryId)
        {
            _targetChanges.Add(() => Db.ExecuteNonQueryP("delete from TaskQuery where Task_Idn = ? and Query_Idn = ?", new object[] { Id, queryId }));
        }

        // type says which targets run again at the start.
        public void SetStartTime(DateTime start, RescheduleType type)
        {
            _eTask.StartTime = Database.Database.DateTimeToTimeT(start);
            _eTask.RescheduleType = (int)type;
            _eTask.Status = "Scheduled";
        }

        public void StartNow(string coreName)
        {
            _eTask.StartTime = Database.Database.DateTimeToTimeT(DateTime.Now);
            _eTask.Status = "Active";
            Commit();
        }

        public void Commit()
        {
            _eTask.Save();
            foreach (Action change in _targetChanges) change();
            _targetChanges.Clear();
        }

        public void Delete()
        {
            foreach (string table in new[] { "TaskMachine", "TaskQuery", "TaskSetting", "Task" })
                Db.ExecuteNonQueryP("delete from " + table + " where Task_Idn = ?", new object[] { Id });
        }
    }

    public class SoftwareDistributionTask : Task
    {
        public SoftwareDistributionTask(int ownerId)
        {
            _eTask = new ETask { OwnerID = ownerId };
        }

        public SoftwareDistributionTask(ETask eTask)
        {
            _eTask = eTask;
        }

        public Package Package
        {
            get { return new Package(Db.ConnectionString, _eTask.PackageId); }
            set { _eTask.PackageId = value.Id; }
        }

        public DeliveryMethod DeliveryMethod
        {
            get { return new DeliveryMethod(Db.ConnectionString, _eTask.DeliveryMethodId); }
            set { _eTask.DeliveryMethodId = value == null ? 0 : value.Id; }
        }

        public WakeupType WakeupMachines { get { return (WakeupType)_eTask.Wakeup; } set { _eTask.Wakeup = (int)value; } }
        public bool AlwaysRun { get { return _eTask.AlwaysRun != 0; } set { _eTask.AlwaysRun = value ? 1 : 0; } }
        public int OwnerId { get { return _eTask.OwnerID; } set { _eTask.OwnerID = value; } }

        public void AddNewClientPolicyInfo() { _eTask.ClientPolicy = new ClientPolicy(); }

        // The policy here holds no copy of the package or delivery method, so there is nothing to bring up to date.
        public void UpdateClientPolicyInfo() { }

        public void SetUnscheduled()
        {
            _eTask.StartTime = 0;
            _eTask.Status = "Unscheduled";
        }
    }

    public enum WakeupType { NoWakeup, ForAvailableDelivery }

    // The tasks a console user may see: their own and the public ones (owner 1), templates left out.
    public class TaskTable
    {
        private readonly int _userId;

        public TaskTable(int userId) { _userId = userId; }

        private const string Visible = "select Task_Idn from Task where coalesce(Template, 0) = 0 and ConsoleUser_Idn in (?, 1)";

        private Task[] Tasks(string sql, params object[] values)
        {
            return DBCache.db.ExecuteDataTableP(sql, values).Rows.Cast<DataRow>().Select(row => new Task(row.GetInt("Task_Idn"), _userId)).ToArray();
        }

        public Task[] AllTasks { get { return Tasks(Visible + " order by Task_Idn", _userId); } }

        // null when the user may not see the task.
        public Task GetTask(int taskId) { return Tasks(Visible + " and Task_Idn = ?", _userId, taskId).FirstOrDefault(); }

        public Task GetSoftwareDistributionTask(int taskId) { return new SoftwareDistributionTask(GetTask(taskId)._eTask); }

        // The custom job's script: the name of the task configuration it runs.
        public string GetTaskScriptName(int taskId)
        {
            return DBCache.db.ExecuteScalarP<string>("select c.Name from Task t join TaskConfig c on c.Cfg_Idn = t.Cfg_Idn where t.Task_Idn = ?", taskId);
        }

        public MACHINE_DATA[] GetMachines(int taskId) { return TaskMachine.Find(DBCache.db, taskId, 0); }
    }

    public abstract class Target
    {
        private static readonly string[] StatusNames = { "Waiting", "Active", "Successful", "Failed", "Busy" };

        protected int _status;

        public string Status { get { return _status >= 0 && _status < StatusNames.Length ? StatusNames[_status] : "Unknown"; } }
    }

    public class TargetMachine : Target
    {
        public TargetMachine(string connectionString, MACHINE_DATA machine, bool b, int i, string s) { _status = machine.iStatus; }
    }

    public enum TYPES { BAD_PACKAGE, MSI, SWD, EXEC, BATCH, MAC, LINUX }

    public class Package
    {
        public Package(string connectionString, int packageId)
            : this(DBCache.db.ExecuteRowP("select * from Package where Package_Idn = ?", new object[] { packageId }) ?? throw new ArgumentException("There is no package " + packageId))
        {
        }

        internal Package(DataRow row)
        {
            Id = row.GetInt("Package_Idn");
            Name = row.GetString("Name");
            Description = row.GetString("Description");
            Type = (TYPES)row.GetInt("Type");
            PrimaryFile = row.GetString("PrimaryFile");
        }

        public int Id { get; private set; }
        public string Name { get; private set; }
        public string Description { get; private set; }
        public TYPES Type { get; private set; }
        public string PrimaryFile { get; private set; }
    }

    // The packages of one type, or all of them.
    public class PackageTypes
    {
        private readonly Package[] _packages;

        public PackageTypes() : this("select * from Package order by Package_Idn") { }

        public PackageTypes(TYPES type) : this("select * from Package where Type = ? order by Package_Idn", (int)type) { }

        private PackageTypes(string sql, params object[] values)
        {
            _packages = DBCache.db.ExecuteDataTableP(sql, values).Rows.Cast<DataRow>().Select(row => new Package(row)).ToArray();
        }

        public Package[] LoadAllPackages() { return _packages; }
        public Package[] LoadAllPackagesTurbo() { return _packages; }
        public int GetPackageCount() { return _packages.Length; }
        public Package GetPackageTurbo(int index) { return _packages[index]; }
    }

    // The five classic types first, Pull the last of them.
    public enum DELIVERY_METHODS { Unknown, Push, Multicast, PushAndPull, Pull, PolicySupportedPush, PolicyDownloadOnly, WebDownload }

    public interface IDeliveryMethod
    {
        int Id { get; }
    }

    public class DeliveryMethod : IDeliveryMethod
    {
        public enum ClientPlatformEnum { Win32 }

        public DeliveryMethod(string connectionString, int deliveryMethodId)
            : this(Select("DeliveryMethod_Idn = ?", deliveryMethodId).FirstOrDefault() ?? throw new ArgumentException("There is no delivery method " + deliveryMethodId))
        {
        }

        private DeliveryMethod(DeliveryMethod method) : this(method.Id, method.Name, method.Description, method.Type) { }

        private DeliveryMethod(int id, string name, string description, DELIVERY_METHODS type)
        {
            Id = id;
            Name = name;
            Description = description;
            Type = type;
        }

        public int Id { get; private set; }
        public string Name { get; private set; }
        public string Description { get; private set; }
        public DELIVERY_METHODS Type { get; private set; }

        internal static DeliveryMethod[] Select(string where, params object[] values)
        {
            return DBCache.db.ExecuteDataTableP("select * from DeliveryMethod where " + where + " order by DeliveryMethod_Idn", values).Rows.Cast<DataRow>()
                .Select(row => new DeliveryMethod(row.GetInt("DeliveryMethod_Idn"), row.GetString("Name"), row.GetString("Description"), (DELIVERY_METHODS)row.GetInt("Type"))).ToArray();
        }

        // null when no method has that name.
        public static IDeliveryMethod GetDeliveryMethodByNameExactMatch(string name, int taskType)
        {
            return Select("Name = ?", name).FirstOrDefault();
        }

        // The methods of that type whose names hold name; null when there are none.
        public static IDeliveryMethod[] GetAllDeliveryMethodsByName(string name, DELIVERY_METHODS type, int clientPlatform)
        {
            DeliveryMethod[] methods = Select("Type = ? and instr(Name, ?) > 0", (int)type, name);
            return methods.Length > 0 ? methods : null;
        }
    }

    // The default method of a task type: the first push method.
    public class DefaultDeliveryMethod
    {
        public static DefaultDeliveryMethod Instance(ETask.TaskTypeEnum taskType) { return new DefaultDeliveryMethod(); }

        public IDeliveryMethod DefaultDM { get { return DeliveryMethod.Select("Type = ?", (int)DELIVERY_METHODS.Push).FirstOrDefault(); } }
    }

    public class DeliveryMethodTypes
    {
        private readonly DELIVERY_METHODS _type;

        public DeliveryMethodTypes(string connectionString, DELIVERY_METHODS type) { _type = type; }

        public ArrayList GetMethods() { return new ArrayList(DeliveryMethod.Select("Type = ?", (int)_type)); }
    }

    public class PackageServer
    {
        public enum DistributionRights { DISTRIBUTOR, MODIFY_INDIVIDUAL, MODIFY_PERSONAL, ORCHESTRATION_PORTAL }
    }
}
