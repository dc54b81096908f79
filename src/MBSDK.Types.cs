/*
 * Plain data structs that carry the web methods' answers and parameters, with no behaviour of
 * their own. Most list types pair an array with a count field. TaskMachineDataList also carries
 * the task's own ScheduledTask.
 */
namespace CyviVia.ManagementSuite.MBSDK
{
	// The data types of the web methods' answers and parameters.

	public struct SwdDeliveryMethod
	{
		public string DeliveryName;
		public string DeliveryType;
		public string DeliveryDescription;
	}

	public struct DeliveryMethodList
	{
		public SwdDeliveryMethod[] DeliveryMethods;
		public int count;
	}

	public struct DistributionPackage
	{
		public string PackageName;
		public string PackageDescription;
		public string PackageType;
		public string PackagePrimaryFile;
	}

	public struct DistributionPackageList
	{
		public DistributionPackage[] DistributionPackages;
		public int count;
	}

	public struct Script
	{
		public string ScriptName;
		public string ScriptType;
	}

	public struct ScriptList
	{
		public Script[] Scripts;
		public int count;
	}

	public struct ScheduledTask
	{
		public int TaskID;
		public string TaskName;
		public string Status;
		public string ScriptName;
		public string PackageName;
		public string DeliveryMethodName;
		public int AllTargetCount;
		public int CompletedTargetCount;
		public int FailedTargetCount;
		public string Recurring;
		public string StartTime;
	}

	public struct ScheduledTaskList
	{
		public ScheduledTask[] ScheduledTasks;
		public int count;
	}

	public struct TaskMachineData
	{
		public string GUID;
		public string Name;
		public string Status;
	}

	public struct TaskMachineDataList
	{
		public TaskMachineData[] DeviceData;
		public int DeviceCount;
		public ScheduledTask TaskInfo;
	}

	/// <summary>
	/// DoScheduleDistribution fills this struct. On success TaskID is the new task's id, ReturnVal
	/// is empty, and Msg and ExitCode keep their defaults. On failure TaskID and ExitCode are -1,
	/// ReturnVal is "FAILED" and Msg holds the logged message.
	/// </summary>
	public struct ScheduledData
	{
		public int TaskID;
		public string ReturnVal;
		public string Msg;
		public int ExitCode;
	}

	// The task types that ListTasksSpecified lists.
	public struct TaskTypeExternal
	{
		public bool All;
		public bool SoftwareDistribution;
		public bool AdvancedAgent;
		public bool ClientConfig;
		public bool CustJob;
		public bool RestoreClientRecords;
		public bool SecurityAndPatchManager;
		public bool Vulscan;
		public bool ServerProvisioning;
		public bool UDD;
	}
}
