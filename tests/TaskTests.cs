/*
 * Creates, schedules, edits and deletes tasks through the service, then reads the resulting Task,
 * TaskMachine, TaskQuery, TaskSetting and AsyncTask rows with SQL. The constructor fixes row ids
 * that later assertions rely on. Browser is package 1 and Tools package 2. Push it, Policy and
 * Supported are delivery methods 1 to 3. PC1 and PC2 are computers 1 and 2, and All PCs is query
 * 1. Template tasks are added only by the tests that call AddTemplate. Each test checks the row
 * text the service writes, and for a failing call its -1 or false result.
 */
using System;
using Xunit;

namespace CyviVia.ManagementSuite.MBSDK.Tests
{
    public class TaskTests : ServiceTest
    {
        /// <summary>
        /// Builds one line from a task's columns, so one string check covers owner, package id,
        /// delivery method id, type, status, wakeup flag and recurrence. coalesce turns a missing
        /// Recurrence into an empty string, which leaves a trailing space.
        /// </summary>
        private const string Task1 = "select TaskName || ' ' || ConsoleUser_Idn || ' ' || Package_Idn || ' ' || DeliveryMethod_Idn || ' ' || TaskType || ' ' || Status || ' ' || Wakeup || ' ' || coalesce(Recurrence, '') from Task where Task_Idn = ?";

        /// <summary>
        /// The user scope 'Some' is linked to computer 1 only, so PC2 falls outside it until the
        /// scope's type changes in the AddDevice test.
        /// </summary>
        public TaskTests()
        {
            Grant(0);
            Sql("insert into Package (Name, Type) values ('Browser', 1), ('Tools', 3)");
            Sql("insert into DeliveryMethod (Name, Type) values ('Push it', 1), ('Policy', 4), ('Supported', 5)");
            Sql("insert into Computer (DeviceName, DeviceId) values ('PC1', '{A1}'), ('PC2', '{A2}')");
            Sql("insert into Query (Name, QueryType, ConsoleUser_Idn) values ('All PCs', 0, 1)");
            Sql("insert into Scope (Name, ScopeType) values ('Some', 0); insert into ConsoleUserScope values (7, 1); insert into ScopeComputer values (1, 1); insert into ConsoleUserGroup values (7, 2)");
        }

        private int Targets(int taskId) { return Scalar("select count(*) from TaskMachine where Task_Idn = ?", taskId); }

        /// <summary>
        /// Task 50 is flagged Template with TaskType 2 and RunMode 3. It carries a Color setting,
        /// one target row and one query row. A new task made while it exists copies the setting,
        /// the target and the query, and takes TaskType 2 instead of 3.
        /// </summary>
        private void AddTemplate()
        {
            Sql("insert into Task (Task_Idn, TaskName, ConsoleUser_Idn, TaskType, RunMode, Template) values (50, 'Template', 1, 2, 3, 1)");
            Sql("insert into TaskSetting values (50, 'Color', 'blue'); insert into TaskMachine values (50, 2, 3); insert into TaskQuery values (50, 1)");
        }

        [Fact]
        public void CreateTaskMakesAnUnscheduledTaskAndKeepsTheReservedValue()
        {
            ScheduledData data = Service.CreateTask("T1", "Policy", "browser", true, false, "a,b");

            Assert.Equal(1, data.TaskID);
            // 'browser' matches the package Browser (id 1) without regard to case. Policy is
            // delivery method 2. The true fourth argument sets Wakeup to 1, and the owner comes
            // out as 2.
            Assert.Equal("T1 2 1 2 3 Unscheduled 1 ", Text(Task1, 1));
            // The reserved text "a,b" is split at the comma into the AsyncTask row's two Reserved
            // columns.
            Assert.Equal("a b", Text("select Reserved1 || ' ' || Reserved2 from AsyncTask where Task_Idn = 1"));
            // An unknown delivery method name gives delivery method 1. The true fifth argument
            // makes the owner 1, the same owner that the unknown-owner test at the template gets.
            Assert.Equal("T2 1 2 1 3 Unscheduled 0 ", Text(Task1, Service.CreateTask("T2", "unknown", "Tools", false, true, "").TaskID));
        }

        [Fact]
        public void CreateTaskFromTheDefaultTemplateTakesItsSettingsAndTargets()
        {
            AddTemplate();

            int id = Service.CreateTask("T1", "Policy", "Browser", false, false, null).TaskID;

            Assert.Equal("T1 2 1 2 2 Unscheduled 0 ", Text(Task1, id));
            Assert.Equal("Color=blue", Text("select Name || '=' || Value from TaskSetting where Task_Idn = ?", id));
            Assert.Equal(1, Targets(id));
            Assert.Equal(1, Scalar("select count(*) from TaskQuery where Task_Idn = ?", id));
        }

        [Fact]
        public void CreateNewTaskTakesTypeRunSettingAgentBehaviorAndOwner()
        {
            Sql("insert into AgentBehavior (BehaviorType, Guid) values (0, '{agent}'), (1, '{reboot}')");

            int id = Service.CreateNewTask(1, "N1", "Tools", 1, 2, 3, 2, true, true, "").TaskID;

            // The owner 2 comes from the seventh argument. The two true flags show up as Wakeup 1
            // and AlwaysRun 1, and RunMode comes out as 3.
            Assert.Equal("N1 2 2 3 1 Unscheduled 1 ", Text(Task1, id));
            Assert.Equal(3, Scalar("select RunMode from Task where Task_Idn = ? and AlwaysRun = 1", id));
            // Each AgentBehavior guid is stored as a task setting. The subquery sorts the settings
            // by name, so group_concat gives the same order on every run.
            Assert.Equal("AgentBehavior={agent},ob:RebootBehavior={reboot}", Text("select group_concat(Name || '=' || Value) from (select * from TaskSetting where Task_Idn = ? order by Name)", id));
            Assert.Equal(-1, Service.CreateNewTask(3, "N2", "No such package", 0, 0, 0, 2, false, false, "").TaskID);
            // The package exists here, so only the reserved text "a" makes this call return -1.
            Assert.Equal(-1, Service.CreateNewTask(3, "N3", "Tools", 0, 0, 0, 2, false, false, "a").TaskID);
        }

        [Fact]
        public void CreateNewTaskFromTheTemplateWithAnUnknownOwnerIsPublic()
        {
            AddTemplate();

            int id = Service.CreateNewTask(3, "N1", "Tools", 0, 0, 0, 99, false, false, "").TaskID;

            // The unknown owner 99 gives owner 1. Delivery method and run values of 0 are stored
            // as given, while TaskType 2 and the one target come from the template.
            Assert.Equal("N1 1 2 0 2 Unscheduled 0 ", Text(Task1, id));
            Assert.Equal(1, Targets(id));
        }

        [Fact]
        public void ScheduleDistributionTargetsAStoredQueryAndStartsNow()
        {
            ScheduledData data = Service.ScheduleDistribution("S1", "Tools", "Policy", "Start Now", "Week", "All PCs", "x,y");

            Assert.Equal("S1 2 2 2 3 Active 1 Week", Text(Task1, data.TaskID));
            Assert.Equal(1, Scalar("select count(*) from TaskQuery where Task_Idn = ? and Query_Idn = 1", data.TaskID));
            // StartTime is seconds since 1970 UTC. The lower bound is the current time minus 60
            // seconds, which allows for the time between the call and this check.
            Assert.InRange(Scalar("select StartTime from Task"), (int)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds - 60, int.MaxValue);
            Assert.Equal(1, Scalar("select count(*) from AsyncTask where Task_Idn = ?", data.TaskID));
        }

        [Fact]
        public void ScheduleDistributionWithWakeupOptionTargetsABnfClauseAtAStartTime()
        {
            // The start time is read month first. The BNF clause matches "pc2" to PC2 without
            // regard to case, and passing false gives Wakeup 0.
            ScheduledData data = Service.ScheduleDistributionWithWakeupOption("S1", "Browser", "Push it", "10/31/2030 2:30:00 PM", "", "Computer.Device Name = \"pc2\"", "", false);

            Assert.Equal("S1 2 1 1 3 Scheduled 0 ", Text(Task1, data.TaskID));
            // TimeTToDateTime turns the stored seconds back into the same 2:30 PM on October 31
            // that was passed in.
            Assert.Equal(new DateTime(2030, 10, 31, 14, 30, 0), ManagementSuite.Database.Database.TimeTToDateTime(Scalar("select StartTime from Task")));
            Assert.Equal(2, Scalar("select Computer_Idn from TaskMachine where Task_Idn = ?", data.TaskID));
        }

        [Fact]
        public void ScheduleDistributionTargetsAnXmlDeviceListUnscheduled()
        {
            ScheduledData data = Service.ScheduleDistribution("S1", "Browser", "Push it", "", "Day", "<?xml version=\"1.0\"?><DEVICES><DEVICE>{A1}</DEVICE><DEVICE>{A2}</DEVICE></DEVICES>", "");

            // An empty start time leaves the task Unscheduled. Each DEVICE GUID in the XML list
            // becomes one target row.
            Assert.Equal("S1 2 1 1 3 Unscheduled 1 Day", Text(Task1, data.TaskID));
            Assert.Equal(2, Targets(data.TaskID));
        }

        /// <summary>
        /// Each case fails one lookup: the package is unknown, the date "31/10/2030" is day first
        /// where a month-first date is read, or the query name is unknown. Every case returns -1,
        /// -1 and FAILED, names the task in Msg and writes no Task row.
        /// </summary>
        [Theory]
        [InlineData("No such package", "", "All PCs")]
        [InlineData("Tools", "31/10/2030", "All PCs")]
        [InlineData("Tools", "", "No such query")]
        public void ScheduleDistributionReportsAFailureAndMakesNoTask(string package, string startTime, string targets)
        {
            ScheduledData data = Service.ScheduleDistribution("S1", package, "Policy", startTime, "", targets, "");

            Assert.Equal("-1 -1 FAILED", data.TaskID + " " + data.ExitCode + " " + data.ReturnVal);
            Assert.Contains("S1", data.Msg);
            Assert.Equal(0, Scalar("select count(*) from Task"));
        }

        [Fact]
        public void ScheduleDistributionRefusesAUserWithoutDistributionRights()
        {
            Sql("delete from ConsoleUserRight");

            Assert.Equal(-1, Service.ScheduleDistribution("S1", "Tools", "Policy", "", "", "All PCs", "").ExitCode);
        }

        [Fact]
        public void AddDeviceToScheduledTaskAddsAComputerOfTheUsersScopeOnly()
        {
            int id = Service.CreateTask("T1", "Policy", "Tools", false, false, "").TaskID;

            // PC2 is outside the user's scope, so it is refused. The quotes around "PC1" are
            // accepted. "1" matches PC1 by id and does not add a second row, so the task still has
            // one target. "9" matches no computer.
            Assert.False(Service.AddDeviceToScheduledTask(id.ToString(), "PC2"));
            Assert.True(Service.AddDeviceToScheduledTask(id.ToString(), "\"PC1\""));
            Assert.True(Service.AddDeviceToScheduledTask(id.ToString(), "1"));
            Assert.False(Service.AddDeviceToScheduledTask(id.ToString(), "9"));
            Assert.Equal(1, Targets(id));
            // After this update the scope lets PC2 through.
            Sql("update Scope set ScopeType = 1");
            Assert.True(Service.AddDeviceToScheduledTask(id.ToString(), "PC2"));
        }

        [Fact]
        public void RemoveDeviceFromScheduledTaskRemovesTheComputer()
        {
            int id = Service.ScheduleDistribution("S1", "Tools", "Policy", "", "", "<MACHINES><M>{A1}</M><M>{A2}</M></MACHINES>", "").TaskID;

            Assert.True(Service.RemoveDeviceFromScheduledTask(id, "PC1"));
            Assert.False(Service.RemoveDeviceFromScheduledTask(id, "PC9"));
            // Removing PC1 leaves PC2, computer 2, as the only target. The unknown PC9 returns
            // false and changes nothing.
            Assert.Equal(2, Scalar("select Computer_Idn from TaskMachine where Task_Idn = ?", id));
        }

        [Fact]
        public void AddAndRemoveQueryTakeADatabaseQueryOnly()
        {
            int id = Service.CreateTask("T1", "Policy", "Tools", false, false, "").TaskID;

            // Only a second argument of 1 together with an existing query name succeeds. Every
            // other combination returns false and leaves TaskQuery unchanged.
            Assert.False(Service.AddQueryToTask(id, 2, "All PCs"));
            Assert.False(Service.AddQueryToTask(id, 1, "No such query"));
            Assert.True(Service.AddQueryToTask(id, 1, "All PCs"));
            Assert.Equal(1, Scalar("select count(*) from TaskQuery where Task_Idn = ?", id));
            Assert.False(Service.RemoveQueryFromTask(id, 2, "All PCs"));
            Assert.True(Service.RemoveQueryFromTask(id, 1, "All PCs"));
            Assert.Equal(0, Scalar("select count(*) from TaskQuery"));
        }

        [Fact]
        public void SetTaskStartTimeSchedulesTheTaskForTheClientsToRerun()
        {
            int id = Service.CreateTask("T1", "Policy", "Tools", false, false, "").TaskID;

            // "failed" is stored as RescheduleType 1. A task id that does not exist returns false.
            Assert.True(Service.SetTaskStartTime(id, 2030, 1, 2, 3, 4, 5, "failed"));
            Assert.False(Service.SetTaskStartTime(99, 2030, 1, 2, 3, 4, 5, "all"));

            // Setting a start time makes the task Scheduled and records user 2 in ScopeUser_Idn.
            Assert.Equal("Scheduled 1 2", Text("select Status || ' ' || RescheduleType || ' ' || ScopeUser_Idn from Task where Task_Idn = ?", id));
            Assert.Equal(new DateTime(2030, 1, 2, 3, 4, 5), ManagementSuite.Database.Database.TimeTToDateTime(Scalar("select StartTime from Task")));
        }

        [Fact]
        public void StartTaskNowStartsTheTask()
        {
            int id = Service.CreateTask("T1", "Policy", "Tools", false, false, "").TaskID;

            Assert.True(Service.StartTaskNow(id, "busy"));

            // Starting now makes the task Active with a StartTime above zero. "busy" is stored as
            // RescheduleType 2.
            Assert.Equal("Active 2", Text("select Status || ' ' || RescheduleType from Task where Task_Idn = ? and StartTime > 0", id));
        }

        [Fact]
        public void DeleteTaskDeletesItWithItsTargets()
        {
            int id = Service.ScheduleDistribution("S1", "Tools", "Policy", "", "", "Computer.ID = 1", "").TaskID;
            Assert.Equal(1, Targets(id));

            // The second delete finds no task and returns false. The task and its target rows are
            // both gone, so the sum is zero.
            Assert.True(Service.DeleteTask(id));
            Assert.False(Service.DeleteTask(id));
            Assert.Equal(0, Scalar("select count(*) from Task") + Targets(id));
        }
    }
}
