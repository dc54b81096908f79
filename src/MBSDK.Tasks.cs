/*
 * Exposes session-enabled web methods that let a console user create, schedule, start, delete and
 * retarget software distribution tasks. Each method that works on tasks directly first calls
 * AuthenticateUser, stops when no database comes back, and then requires any one of four
 * distribution rights through CheckPermission. Methods that change an existing task load a Task
 * from the task id and the caller's user id, modify it, and finish with Commit, Delete or
 * StartNow. Creation methods build a SoftwareDistributionTask from the default software
 * distribution template when one exists, or from scratch otherwise, commit it, and only then
 * attach targets and an optional async entry. Most methods log exceptions and report failure as
 * false or in the ScheduledData result instead of throwing.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Web;
using System.Web.Services;
using System.Web.Security;
using System.Runtime.InteropServices;
using System.Linq;
using CyviVia.ManagementSuite.Security;
using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.Database.Bnf;
using CyviVia.ManagementSuite.SoftwareDistribution.Business;
using CyviVia.ManagementSuite.Sdk;
using Task = CyviVia.ManagementSuite.SoftwareDistribution.Business.Task;
using CyviVia.ManagementSuite.Data;
using ETask = CyviVia.ManagementSuite.Data.ETask;


namespace CyviVia.ManagementSuite.MBSDK
{
	public partial class MBSDK : WebService
	{
		#region Task functions
        /// <summary>
        /// AddDeviceToScheduledTask will add the given device name to the given task id
        /// </summary>
        /// <returns>
        /// true upon success, false otherwise
        /// </returns>
        [WebMethod(EnableSession=true, Description="AddDeviceToScheduledTask will add the given device name to the given task id")]
        public bool AddDeviceToScheduledTask(string taskId, string deviceName)
        {
            // Any exception lands in the catch below and turns into false, including a non-numeric
            // taskId that fails Convert.ToInt32 further down.
            try
            {
                // A null database means the session has no valid login; nothing below runs and the
                // method falls through to return false.
                CyviViaDatabase db = AuthenticateUser();
                if (db != null)
                {
                    // Holding any one of these four rights is enough, and the task methods in this
                    // group that check rights themselves use this same set.
                    if (CheckPermission((int)PackageServer.DistributionRights.DISTRIBUTOR) ||
                        CheckPermission((int)PackageServer.DistributionRights.MODIFY_INDIVIDUAL) ||
                        CheckPermission((int)PackageServer.DistributionRights.MODIFY_PERSONAL) ||
                        CheckPermission((int)PackageServer.DistributionRights.ORCHESTRATION_PORTAL))
                    {
                        // The caller's id serves twice: as the user context for loading the task
                        // and as the user whose machine scope the device must fall within.
                        int userId = db.IDal.UserID;
                        int computerId = 0;
                        Query query = new Query();

                        // A purely numeric deviceName is treated as a computer id, anything else
                        // as a device name; for example "1042" searches Computer.ID = "1042" while
                        // "PC-07" searches by device name. A device whose name is all digits is
                        // therefore searched by id, and the number TryParse produced is replaced
                        // by the lookup result.
                        if (int.TryParse(deviceName, out computerId))
                        {
                            // Surrounding double quotes are trimmed so the value sits inside the
                            // quoted literal of the filter expression.
                            computerId = query.FindComputer(Computer.ID + " = \"" + deviceName.Trim(new char[] { '\"' }) + "\"");
                          
                            // A result of zero or less means no computer has that id, so the
                            // request is rejected with its own log line.
                            if (computerId <= 0)
                            {
                                RollingLog.Log("AddDeviceToScheduledTask: invalid computerid = {0}", deviceName);
                                return false;
                            }
                        }
                        else
                            computerId = query.FindComputer(Computer.DeviceName + " = \"" + deviceName.Replace("\"", string.Empty) + "\"");

                        // Logged before the checks, so a device name that matched nothing shows
                        // computerid 0 here; that case then skips the block below and reaches the
                        // final return false with no further message.
                        RollingLog.Log("AddDeviceToScheduledTask: Userid = {0}, computerid = {1}", new object[] { userId, computerId });
                        if (computerId > 0)
                        {
                            // The machine must be within the caller's scope; if it is not, the
                            // task is never loaded or changed.
                            if (IsMachineInUserScope(db, userId, computerId))
                            {
                                // taskId arrives as a string and is converted only here, so a
                                // value such as "abc" throws FormatException and the catch returns
                                // false.
                                Task task = new Task(Convert.ToInt32(taskId), userId);
                                task.AddMachines(new int[] { computerId });
                                // Commit persists the added machine; AddMachines alone changes
                                // only the loaded Task object.
                                task.Commit();
                                RollingLog.Log("AddDeviceToScheduledTask: Machine has been added to task");
                                return true;
                            }
                            else
                            {
                                RollingLog.Log("AddDeviceToScheduledTask: Machine is out of user's scope of machines");
                                return false;
                            }   
                        }
                    }
                    else
                    {
                        // Missing rights are logged, then the method falls through to return
                        // false.
                        RollingLog.Log("AddDeviceToScheduledTask: User does not have distribution rights");
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the exception message reaches the rolling log; the caller just sees false.
                RollingLog.Log("Exception in AddDeviceToScheduledTask: " + ex.Message);
            }
            // Reached after failed authentication, missing rights, a device that could not be
            // found, or an exception.
            return false;
        }

        /// <summary>
        /// RemoveDeviceFromScheduledTask removes a computer from a scheduled task
        /// </summary>
        /// <returns>
        /// true upon success, false otherwise
        /// </returns>
        [WebMethod(EnableSession=true, Description="RemoveDeviceFromScheduledTask removes a computer from a scheduled task")]
        public bool RemoveDeviceFromScheduledTask(int taskId, string deviceName)
        {
            try
            {
                CyviViaDatabase db = AuthenticateUser();
                if (db != null)
                {
                    if (CheckPermission((int) PackageServer.DistributionRights.DISTRIBUTOR) ||
                        CheckPermission((int) PackageServer.DistributionRights.MODIFY_INDIVIDUAL) ||
                        CheckPermission((int) PackageServer.DistributionRights.MODIFY_PERSONAL) ||
                        CheckPermission((int)PackageServer.DistributionRights.ORCHESTRATION_PORTAL))
                    {
                        // The task is loaded under the caller's user id before the computer is
                        // looked up.
                        Task task = new Task(taskId, db.IDal.UserID);
                        Query query = new Query();
                        // Only device names are accepted here, not the numeric ids that
                        // AddDeviceToScheduledTask also takes; quote characters are removed before
                        // the name goes into the quoted filter.
                        int computerId = query.FindComputer(Computer.DeviceName + " = \"" + deviceName.Replace("\"", string.Empty) + "\"");
                        // A name that matches no computer leaves the task unchanged and returns
                        // false.
                        if (computerId > 0)
                        {
                            task.RemoveMachines(new int[] { computerId });
                            // Commit writes the removal; without it RemoveMachines changes only
                            // the loaded Task.
                            task.Commit();
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged through Log rather than RollingLog; the caller gets false.
                Log(ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Remove query from task.  queryType is '1' for a database query.
        /// </summary>
        /// <returns></returns>
        [WebMethod(EnableSession = true, Description="Remove query from task.  queryType is '1' for a database query.")]
        public bool RemoveQueryFromTask(int taskId, int queryType, string queryName)
        {
            try
            {
                CyviViaDatabase db = AuthenticateUser();
                if (db != null)
                {
                    if (CheckPermission((int) PackageServer.DistributionRights.DISTRIBUTOR) ||
                        CheckPermission((int) PackageServer.DistributionRights.MODIFY_INDIVIDUAL) ||
                        CheckPermission((int) PackageServer.DistributionRights.MODIFY_PERSONAL) ||
                        CheckPermission((int)PackageServer.DistributionRights.ORCHESTRATION_PORTAL))
                    {
                        // The query name is resolved to its id against the authenticated database,
                        // and that id is passed on here without a positive check.
                        int queryId = GetQueryIdn(queryName, db);
                        Task task = new Task(taskId, db.IDal.UserID);
                        // Only database queries, type 1, are handled; any other type throws
                        // NotSupportedException, which the catch turns into a log line and a false
                        // result.
                        if (queryType == 1)
                        {
                            task.RemoveDbQuery(queryId);
                            // Commit persists the removal of the query from the task's targets.
                            task.Commit();
                            return true;
                        }
                        else
                        {
                            throw new NotSupportedException(String.Format("queryType '{0}' is not supported", queryType));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception message is logged and the method returns false.
                Log(ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Add query to task.  queryType is '1' for a database query.
        /// </summary>
        /// <returns></returns>
        [WebMethod(EnableSession = true, Description="Add query to task.  queryType is '1' for a database query.")]
        public bool AddQueryToTask(int taskId, int queryType, string queryName)
        {
            try
            {
                CyviViaDatabase db = AuthenticateUser();
                if (db != null)
                {
                    if (CheckPermission((int) PackageServer.DistributionRights.DISTRIBUTOR) ||
                        CheckPermission((int) PackageServer.DistributionRights.MODIFY_INDIVIDUAL) ||
                        CheckPermission((int) PackageServer.DistributionRights.MODIFY_PERSONAL)||
                        CheckPermission((int)PackageServer.DistributionRights.ORCHESTRATION_PORTAL))
                    {
                        int queryId = GetQueryIdn(queryName, db);
                        // An unknown query name yields a non-positive id, in which case the task
                        // is neither loaded nor changed and false is returned.
                        if (queryId > 0)
                        {
                            Task task = new Task(taskId, db.IDal.UserID);
                            if (queryType == 1)
                            {
                                // TargetDbQuery adds the query as a target of the task, and Commit
                                // persists it; other query types throw and end in false.
                                task.TargetDbQuery(queryId);
                                task.Commit();
                                return true;
                            }
                            else
                                throw new NotSupportedException(String.Format("queryType '{0}' is not supported", queryType));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged with a format argument; the caller gets false.
                Log("AddQueryToTask exception = {0}", ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Delete a scheduled task
        /// </summary>
        /// <returns></returns>
        [WebMethod(EnableSession=true, Description="Delete a scheduled task")]
        public bool DeleteTask(int taskId)
        {
            try
            {
                CyviViaDatabase db = AuthenticateUser();
                if (db != null)
                {
                    if (CheckPermission((int) PackageServer.DistributionRights.DISTRIBUTOR) ||
                        CheckPermission((int) PackageServer.DistributionRights.MODIFY_INDIVIDUAL) ||
                        CheckPermission((int) PackageServer.DistributionRights.MODIFY_PERSONAL) ||
                        CheckPermission((int)PackageServer.DistributionRights.ORCHESTRATION_PORTAL))
                    {
                        // The task is loaded under the caller's user id before deletion.
                        Task task = new Task(taskId, db.IDal.UserID);
                        // Delete acts on its own; no Commit follows it.
                        task.Delete();
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                // The message is logged and the method returns false.
                Log("Exception in DeleteTask: " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// The result carries TaskID 0 when authentication or rights fail, -1 together with
        /// ExitCode -1 and Msg when creation throws, and the new task's id on success.
        /// </summary>
        [WebMethod(EnableSession = true,
                Description = "Create an unscheduled task. TaskType is 1 for Policy-supported push, 2 for Policy, 3 for Push (default task type will be used if not set). If the agent and reboot settings have values greater than 0 those will be used if they exist (defaults will be used otherwise). RunSetting is 1 for Required, 2 for Recommended, 3 for Optional (default run setting will be used if not set). Owner is the id of the console user that will own the task (default owner is public if owner id is not found).")]
        public ScheduledData CreateNewTask(int taskType, string taskName, string packageName, int agentSetting, int rebootSetting, int runSetting, int owner, bool wakeupMachines, bool alwaysRun, string async)
        {
            // These defaults are what the caller receives when the method is not allowed to create
            // anything.
            ScheduledData retValue = new ScheduledData();
            retValue.TaskID = 0;
            retValue.ReturnVal = string.Empty;

            // The pattern match fails on null, so an unauthenticated call returns the default
            // result untouched.
            if (AuthenticateUser() is CyviViaDatabase database)
            {
                if (CheckPermission((int)PackageServer.DistributionRights.DISTRIBUTOR) ||
                    CheckPermission((int)PackageServer.DistributionRights.MODIFY_INDIVIDUAL) ||
                    CheckPermission((int)PackageServer.DistributionRights.MODIFY_PERSONAL) ||
                    CheckPermission((int)PackageServer.DistributionRights.ORCHESTRATION_PORTAL))
                {

                    #region Functions
                    // A settingIdn below 1 means no explicit setting and yields an empty string;
                    // otherwise the AgentBehavior row with that id and behavior type supplies its
                    // Guid, and no matching row also yields empty. For example agentSetting 0
                    // returns empty, and no AgentBehavior entry is added to the task.
                    Func<int, int, string> getGuid = (settingIdn, settingType) =>
                    {
                        if (settingIdn < 1) { return string.Empty; }

                        var dataRow = database.ExecuteRowP("select Guid from AgentBehavior where AgentBehavior_Idn = ? and BehaviorType = ?", new object[] { settingIdn, settingType });
                        if (dataRow != null)
                        {
                            return dataRow.GetString("Guid");
                        }

                        return string.Empty;
                    };

                    Func<ETask.TaskTypeEnum, DeliveryMethod> getDeliveryMethod = (type) =>
                    {
                        // Maps a task type to a delivery-method type, sending lanPush and unknown
                        // to WebDownload; a type absent from this map makes the dictionary lookup
                        // throw KeyNotFoundException, which the outer catch reports as a failed
                        // creation.
                        var map = new[]
                                  {
                                      new { TaskType = ETask.TaskTypeEnum.policySupportedPush, DMType = DELIVERY_METHODS.PolicySupportedPush },
                                      new { TaskType = ETask.TaskTypeEnum.policyDownloadOnly, DMType = DELIVERY_METHODS.PolicyDownloadOnly },
                                      new { TaskType = ETask.TaskTypeEnum.webDownload, DMType = DELIVERY_METHODS.WebDownload },
                                      new { TaskType = ETask.TaskTypeEnum.lanPush, DMType = DELIVERY_METHODS.WebDownload },
                                      new { TaskType = ETask.TaskTypeEnum.unknown, DMType = DELIVERY_METHODS.WebDownload }
                                  }.ToDictionary(t => t.TaskType);

                        // Searches Win32 delivery methods of the mapped type with an empty name
                        // and takes the first one; a null list gives the task a null delivery
                        // method.
                        var deliveryMethods = DeliveryMethod.GetAllDeliveryMethodsByName(string.Empty, map[type].DMType, (int)DeliveryMethod.ClientPlatformEnum.Win32);
                        if (deliveryMethods == null) { return null; }

                        return deliveryMethods[0] as DeliveryMethod;
                    };

                    // Counts ConsoleUser rows with the requested owner id; the lambda is evaluated
                    // each time an owner is resolved below, so this query runs two or three times
                    // depending on the template path.
                    Func<bool> userExists = () => database.ExecuteScalarP("select count(ConsoleUser_Idn) from ConsoleUser where ConsoleUser_Idn = ?", new object[] { owner }) > 0;
                    #endregion

                    try
                    {
                        SoftwareDistributionTask task = null;
                        // Owner id 1 is the fallback whenever the requested owner does not exist.
                        var ownerId = userExists() ? owner : 1; // if the passed user doesn't exist then we set the owner to PUBLIC

                        // The presence of a default software distribution template decides which
                        // of the two construction paths below is taken.
                        var template = ETaskTemplate.GetDefaultTemplateByType(ETaskTemplate.TaskTemplateType.SoftwareDistribution);
                        if (template == null) // if there is no template then we'll create a task the old way
                        {
                            task = new SoftwareDistributionTask(ownerId);
                            // Without a template the task starts from the owner id and a fresh
                            // client policy info before its fields are filled in.
                            task.AddNewClientPolicyInfo();
                        }
                        else // otherwise, create a task based on the template
                        {
                            // The owner is set on the template before NewETaskFromTemplate and
                            // again on the resulting eTask, so both carry the resolved owner.
                            template.Owner = null; // clear the template's owner name and give it the resolved owner id
                            template.OwnerID = ownerId;

                            var eTask = template.NewETaskFromTemplate();
                            eTask.OwnerID = userExists() ? owner : 1; // if the passed user doesn't exist then we'll set the owner to PUBLIC
                            eTask.Owner = null;
                            task = new SoftwareDistributionTask(eTask);
                        }

                        // GetPackageId resolves the package name against this database, and the
                        // package is built from that id.
                        task.Package = new Package(database.ConnectionString, GetPackageId(packageName, database));
                        task.Name = taskName;
                        task.AlwaysRun = alwaysRun;
                        // The client policy info is updated only after package, name and
                        // always-run flag are assigned.
                        task.UpdateClientPolicyInfo();

                        // The task is created without a start time; SetTaskStartTime or
                        // StartTaskNow can schedule it later.
                        task.SetUnscheduled();
                        // Only these three task types are taken from the caller; any other value
                        // keeps the type that the template or the new task already had.
                        if (taskType == (int)ETask.TaskTypeEnum.policySupportedPush ||
                            taskType == (int)ETask.TaskTypeEnum.webDownload ||
                            taskType == (int)ETask.TaskTypeEnum.policyDownloadOnly)
                        {
                            task._eTask.TaskType = (ETask.TaskTypeEnum)taskType;
                        }

                        // The delivery method is derived from the final task type, so it has to
                        // come after the type override above.
                        task.DeliveryMethod = getDeliveryMethod(task._eTask.TaskType);
                        // The agent setting's GUID is stored under "AgentBehavior" and the reboot
                        // setting's under "ob:RebootBehavior"; either is skipped when getGuid
                        // returns empty.
                        var guid = getGuid(agentSetting, (int)AgentBehaviorType.AgentGlobalSetting);
                        if (string.IsNullOrEmpty(guid) == false) { task._eTask.ClientPolicy.RunInfo.AddSetting("AgentBehavior", guid); }
                        guid = getGuid(rebootSetting, (int)AgentBehaviorType.RebootType);
                        if (string.IsNullOrEmpty(guid) == false) { task._eTask.ClientPolicy.RunInfo.AddSetting("ob:RebootBehavior", guid); }
                        // A runSetting outside Required, Recommended and Optional, such as 0,
                        // keeps the mode the policy already has.
                        if (runSetting == (int)PolicyOperationMode.Required ||
                            runSetting == (int)PolicyOperationMode.Recommended ||
                            runSetting == (int)PolicyOperationMode.Optional)
                        {
                            task._eTask.ClientPolicy.PolicyInfo.Mode = (PolicyOperationMode)runSetting;
                        }

                        task.WakeupMachines = wakeupMachines ? WakeupType.ForAvailableDelivery: WakeupType.NoWakeup;
                        // The owner is assigned once more on the SoftwareDistributionTask itself,
                        // with the same fallback to 1.
                        task.OwnerId =  userExists() ? owner : 1; // if the passed user doesn't exist then we'll set the owner to PUBLIC

                        // Commit comes first because the template targets and the async entry
                        // below both use task.Id.
                        task.Commit();
                        // Targets come from the template only on the template path; a task built
                        // from scratch is committed without targets.
                        if (template != null) { template.CreateTaskTarget(task.Id); }
                        // A null or empty async string skips async registration.
                        if (async != null && async.Length > 0)
                        {
                            AddTaskToAsync(async, task.Id, database);
                        }

                        retValue.TaskID = task.Id;
                    }
                    catch (Exception ex)
                    {
                        // On failure the message goes both to the rolling log and to Msg, and
                        // TaskID and ExitCode are set to -1 so the caller can tell it from the
                        // not-authorized case, which returns 0.
                        var message = string.Format("CreateTask: Got an exception trying to create task: [{0}], exception was: [{1}]", taskName, ex.Message);
                        RollingLog.Log(message);
                        retValue.Msg = message;
                        retValue.TaskID = -1;
                        retValue.ExitCode = -1;
                        return retValue;
                    }
                }
            }

            return retValue;
        }

        /// <summary>
        /// Create an unscheduled task
        /// </summary>
        /// <returns></returns>
        [WebMethod(EnableSession=true, Description="Create an unscheduled task")]
        public ScheduledData CreateTask(string taskName, string deliveryMethodName, string packageName, bool wakeupMachines, bool commonTask, string async)
        {
            // There is no try/catch in this method, so exceptions from lookups or Commit propagate
            // to the web service caller instead of being reported in the result.
            ScheduledData retValue = new ScheduledData();
            retValue.TaskID = 0;
            retValue.ReturnVal = string.Empty;

            CyviViaDatabase db = AuthenticateUser();
            if (db != null)
            {
                if (CheckPermission((int) PackageServer.DistributionRights.DISTRIBUTOR) ||
                    CheckPermission((int) PackageServer.DistributionRights.MODIFY_INDIVIDUAL) ||
                    CheckPermission((int) PackageServer.DistributionRights.MODIFY_PERSONAL) ||
                    CheckPermission((int)PackageServer.DistributionRights.ORCHESTRATION_PORTAL))
                {
                    SoftwareDistributionTask task = null;

                    var template = Data.ETaskTemplate.GetDefaultTemplateByType(ETaskTemplate.TaskTemplateType.SoftwareDistribution);
                    if (template == null) // if there is no template then we'll create a task the old way
                    {
                        // Without a template the new task starts out owned by the calling user.
                        task = new SoftwareDistributionTask(db.IDal.UserID);
                        task.AddNewClientPolicyInfo();
                    }
                    else // otherwise, create a task based on the template
                    {
                        template.Owner    = null; // we reset these values because when the template comes from the db it will be set to PUBLIC, with a owner-id of 1.  We want this to be set to our mbsdk's PUBLIC instead.
                        // The template's owner id is replaced with the calling user before
                        // NewETaskFromTemplate is called.
                        template.OwnerID  = db.IDal.UserID;

                        var eTask = template.NewETaskFromTemplate();
                        eTask.OwnerID = db.IDal.UserID; // we reset these values because when the template comes from the db it will be set to PUBLIC, with a owner-id of 1.  We want this to be set to our mbsdk's PUBLIC instead.
                        eTask.Owner   = null;
                        task = new SoftwareDistributionTask(eTask);
                    }

                    // retrieve package
                    int deliveryMethodId = GetDeliveryMethodId(deliveryMethodName);
                    // Both names are resolved to ids; unlike CreateNewTask, the delivery method
                    // here is chosen by name instead of being derived from the task type.
                    int packageId = GetPackageId(packageName, db);
                    task.DeliveryMethod = new DeliveryMethod(db.ConnectionString, deliveryMethodId);
                    task.Package = new Package(db.ConnectionString, packageId);
                    // wakeupMachines true wakes machines for available delivery; false disables
                    // wakeup.
                    task.WakeupMachines = wakeupMachines == true ? WakeupType.ForAvailableDelivery : WakeupType.NoWakeup;
                    task.Name = taskName;
                    // The client policy info is updated only after delivery method, package,
                    // wakeup setting and name are assigned, and the task is then left unscheduled.
                    task.UpdateClientPolicyInfo();
                    task.SetUnscheduled();

                    // commonTask true gives the task owner id 1, the same shared owner
                    // CreateNewTask falls back to; otherwise the caller owns it.
                    if (commonTask == true)
                        task.OwnerId = 1;
                    else
                        task.OwnerId    = db.IDal.UserID;
                    // Commit first, because the target copy and the async entry below refer to the
                    // committed task's id.
                    task.Commit();
                    if (template != null)
                    {
                        // Targets are copied from the template's task id with CopyAllTargets, not
                        // with CreateTaskTarget as in CreateNewTask.
                        task._eTask.CopyAllTargets(template.taskid);
                    }
                    if (async != null && async.Length > 0)
                    {
                        AddTaskToAsync(async, task.Id, db);
                    }
                    // The new task's id is returned to the caller.
                    retValue.TaskID = task.Id;
                }
            }

            // TaskID stays 0 when authentication or rights fail.
            return retValue;            
        }

        /// <summary>
        /// Set the start time for a task
        /// </summary>
        /// <returns></returns>
        [WebMethod(EnableSession=true, Description="Set the start time for a task")]
        public bool SetTaskStartTime(int taskId, int startYear, int startMonth, int startDay, int startHour, int startMinute, int startSecond, string rescheduleType)
        {
            try
            {
                CyviViaDatabase db = AuthenticateUser();
                if (db != null)
                {
                    if (CheckPermission((int) PackageServer.DistributionRights.DISTRIBUTOR) ||
                        CheckPermission((int) PackageServer.DistributionRights.MODIFY_INDIVIDUAL) ||
                        CheckPermission((int) PackageServer.DistributionRights.MODIFY_PERSONAL) ||
                        CheckPermission((int)PackageServer.DistributionRights.ORCHESTRATION_PORTAL))
                    {
                        // The task is loaded under the caller's user id.
                        Task task = new Task(taskId, db.IDal.UserID);
                        
                        // The DateTime constructor throws ArgumentOutOfRangeException for
                        // components such as month 13 or February 30, and the catch turns that
                        // into false.
                        DateTime start = new DateTime(startYear, startMonth, startDay, startHour, startMinute, startSecond);

                        if (task != null)
                        {
                            // Matching is case-insensitive through ToUpper, so "all", "Failed" and
                            // "BUSY" all match; any other text, including an empty string, uses
                            // RescheduleTypes[0]. A null rescheduleType throws and ends in false.
                            if (rescheduleType.ToUpper() == "ALL")
                                task.SetStartTime(start, Task.RescheduleType.AllClients);
                            else if (rescheduleType.ToUpper() == "FAILED")
                                task.SetStartTime(start, Task.RescheduleType.FailedClients);
                            else if (rescheduleType.ToUpper() == "BUSY")
                                task.SetStartTime(start, Task.RescheduleType.BusyClients);
                            else
                                task.SetStartTime(start, Task.RescheduleTypes[0]);
                            // The scope user is set to the caller before Commit writes the new
                            // start time.
                            task._eTask.ScopeUser_Idn = db.IDal.UserID;
                            task.Commit();

                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception message is logged and the method returns false.
                Log(ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Schedule a task to start now
        /// </summary>
        /// <returns></returns>
        [WebMethod(EnableSession=true, Description="Schedule a task to start now")]
        public bool StartTaskNow (int taskId, string rescheduleType)
        {
            try
            {
                CyviViaDatabase db = AuthenticateUser();
                if (db != null)
                {
                    if (CheckPermission((int) PackageServer.DistributionRights.DISTRIBUTOR) ||
                        CheckPermission((int) PackageServer.DistributionRights.MODIFY_INDIVIDUAL) ||
                        CheckPermission((int) PackageServer.DistributionRights.MODIFY_PERSONAL) ||
                        CheckPermission((int)PackageServer.DistributionRights.ORCHESTRATION_PORTAL))
                    {
                        // The task is loaded under the caller's user id.
                        Task task = new Task(taskId, db.IDal.UserID);

                        if (task != null)
                        {
                            // The start time is the server's local clock at the moment of the
                            // call.
                            DateTime start = System.DateTime.Now;

                            // Same case-insensitive mapping as SetTaskStartTime, with
                            // RescheduleTypes[0] for unrecognized text.
                            if (rescheduleType.ToUpper() == "ALL")
                                task.SetStartTime(start, Task.RescheduleType.AllClients);
                            else if (rescheduleType.ToUpper() == "FAILED")
                                task.SetStartTime(start, Task.RescheduleType.FailedClients);
                            else if (rescheduleType.ToUpper() == "BUSY")
                                task.SetStartTime(start, Task.RescheduleType.BusyClients);
                            else
                                task.SetStartTime(start, Task.RescheduleTypes[0]);
                            task._eTask.ScopeUser_Idn = db.IDal.UserID;

                            // StartNow, given the core name from DBCache, is the last step; no
                            // Commit call follows it here.
                            task.StartNow(DBCache.db.CoreName);

                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception message is logged and the method returns false.
                Log(ex.Message);
            }
            return false;
        }

        /// <summary>
        /// ScheduleDistribution will create a scheduled task, add machines or queries as targets and schedule the task.  The start time must be in the  "10/31/2005 12:00:00 AM" format.  An empty start time creates an unscheduled job.  To start the job immediately use "start now" as the start time.  Recurring can be "Day", "Week", "Month" or blank for a non-recurring task.Reserved must be set to empty.
        /// </summary>
        /// <returns></returns>
        [WebMethod(EnableSession=true, Description="ScheduleDistribution will create a scheduled task, add machines or queries as targets and schedule the task. The start time must be in the \"10/31/2005 12:00:00 AM\" format. An empty start time creates an unscheduled job. To start the job immediately use \"start now\" as the start time. Recurring can be \"Day\", \"Week\", \"Month\" or blank for a non-recurring task.Reserved must be set to empty.")]
        public ScheduledData ScheduleDistribution(string TaskName, string PackageName, string DeliveryName, string StartTime, string Recurring, string Targets, string reserved)
        {
            // Delegates to DoScheduleDistribution with wakeup always enabled.
            return DoScheduleDistribution(TaskName, PackageName, DeliveryName, StartTime, Recurring, Targets, reserved, true);
        }

        /// <summary>
        /// ScheduleDistributionWithWakeupOption will create a scheduled task, add machines or queries as targets and schedule the task.  The start time must be in the  "10/31/2005 12:00:00 AM" format.  An empty start time creates an unscheduled job.  To start the job immediately use "start now" as the start time.  Recurring can be "Day", "Week", "Month" or blank for a non-recurring task.Reserved must be set to empty.
        /// </summary>
        /// <returns></returns>
        [WebMethod(EnableSession = true, Description = "ScheduleDistributionWithWakeupOption will create a scheduled task, add machines or queries as targets and schedule the task. The start time must be in the \"10/31/2005 12:00:00 AM\" format. An empty start time creates an unscheduled job. To start the job immediately use \"start now\" as the start time. Recurring can be \"Day\", \"Week\", \"Month\" or blank for a non-recurring task.Reserved must be set to empty.")]
        public ScheduledData ScheduleDistributionWithWakeupOption(string TaskName, string PackageName, string DeliveryName, string StartTime, string Recurring, string Targets, string reserved, bool wakeupMachines)
        {
            // Same as ScheduleDistribution, except that the caller decides whether machines are
            // woken.
            return DoScheduleDistribution(TaskName, PackageName, DeliveryName, StartTime, Recurring, Targets, reserved, wakeupMachines);
        }
        #endregion Task functions
    }
}
