/*
 * Builds one software distribution task from text parameters and reports the outcome in a
 * ScheduledData instead of throwing. AuthenticateUser runs first because it sets DBCache.db, which
 * CheckPermission and the helpers then read. The task gets its package and delivery method, then
 * its targets and schedule, and is committed before it is started or given its reserved value. Any
 * exception on the way, including a denied right, becomes a FAILED answer with TaskID -1.
 */
using System;
using System.Globalization;
using CyviVia.ManagementSuite.Database;
using CyviVia.ManagementSuite.SoftwareDistribution.Business;

namespace CyviVia.ManagementSuite.MBSDK
{
	public partial class MBSDK
	{
		/// <summary>
		/// Creates a software distribution task for the package with the delivery method, targets the
		/// stored query, BNF clause or device list, and schedules it as ScheduleDistribution describes.
		/// </summary>
		private ScheduledData DoScheduleDistribution(string taskName, string packageName, string deliveryName, string startTime, string recurring, string targets, string reserved, bool wakeupMachines)
		{
			ScheduledData retValue = new ScheduledData();
			retValue.TaskID = 0;
			retValue.ReturnVal = string.Empty;
			try
			{
				CyviViaDatabase db = AuthenticateUser();
				// The checks run only once db is known to be non-null. Any one of the four rights
				// suffices, each at level 0, so any level passes.
				if (db == null || !(CheckPermission((int)PackageServer.DistributionRights.DISTRIBUTOR) ||
					CheckPermission((int)PackageServer.DistributionRights.MODIFY_INDIVIDUAL) ||
					CheckPermission((int)PackageServer.DistributionRights.MODIFY_PERSONAL) ||
					CheckPermission((int)PackageServer.DistributionRights.ORCHESTRATION_PORTAL)))
				{
					// This is thrown inside the try, so the caller gets the FAILED answer rather
					// than the exception.
					throw new UnauthorizedAccessException("the user is not a console user with distribution rights");
				}

				// an empty start time leaves the task unscheduled
				bool startNow = string.Compare(startTime.Trim(), "start now", true) == 0;
				// Only a time other than empty or "start now" is parsed, in month-first en-US
				// form. An unparsable text throws FormatException, and a null startTime fails at
				// Trim; both end in the catch.
				DateTime start = startTime.Trim().Length == 0 || startNow ? DateTime.Now : DateTime.Parse(startTime, new CultureInfo("en-US"));

				SoftwareDistributionTask task = new SoftwareDistributionTask(db.IDal.UserID);
				task.AddNewClientPolicyInfo();
				task.Name = taskName;
				task.Package = new Package(db.ConnectionString, GetPackageId(packageName, db));
				task.DeliveryMethod = new DeliveryMethod(db.ConnectionString, GetDeliveryMethodId(deliveryName));
				task.WakeupMachines = wakeupMachines ? WakeupType.ForAvailableDelivery : WakeupType.NoWakeup;
				task.Recurrence = recurring;
				task.UpdateClientPolicyInfo();

				int queryId;
				// Type 1 takes the text as a BNF clause and type 2 as a device list. Any other
				// type falls back to queryId, and only a positive id is used.
				int targetType = GetTargetType(targets, db, out queryId);
				if (targetType == 1)
					AddMachinesFromBNF(task, targets, db);
				else if (targetType == 2)
					AddMachinesFromXML(task, targets, db);
				else if (queryId > 0)
					task.TargetDbQuery(queryId);
				else
					throw new ArgumentException("the targets are no query, BNF clause or device list: " + targets);

				if (startTime.Trim().Length == 0)
					task.SetUnscheduled();
				else
					task.SetStartTime(start, Task.RescheduleTypes[0]);
				task.Commit();
				// Only "start now" starts the task here; a parsed time leaves it to its schedule.
				if (startNow)
					task.StartNow(db.CoreName);

				if (reserved != null && reserved.Length > 0)
				{
					AddTaskToAsync(reserved, task.Id, db);
				}
				// TaskID is set only at the end, so a failure after Commit still reports -1.
				retValue.TaskID = task.Id;
			}
			catch (Exception ex)
			{
				var message = string.Format("ScheduleDistribution: Got an exception trying to create task: [{0}], exception was: [{1}]", taskName, ex.Message);
				RollingLog.Log(message);
				retValue.ReturnVal = "FAILED";
				retValue.Msg = message;
				retValue.TaskID = -1;
				retValue.ExitCode = -1;
			}
			return retValue;
		}
	}
}
