/*
 * Runs the status and listing calls against a fixture of four tasks and checks the text each call
 * reports. The constructor builds the fixture in order: later statements find rows by the row ids
 * that earlier inserts and service calls produced. The Describe helper turns a task into one line
 * of text, so each assertion compares a single string. Task 4 belongs to another console user and
 * never shows up in a list or a status call.
 */
using System.Linq;
using Xunit;

namespace CyviVia.ManagementSuite.MBSDK.Tests
{
    // Task 1: a distribution to PC1 (failed), PC2 (successful) and PC3 (waiting); task 2: a custom
    // job; task 3: an agent configuration pushed to PC4, failed; task 4: another user's task.
    public class StatusTests : ServiceTest
    {
        /// <summary>
        /// Packages, delivery methods and computers are inserted before ScheduleDistribution
        /// because it finds them by name and by DeviceId. The TaskMachine updates come after the
        /// service calls that create those target rows.
        /// </summary>
        public StatusTests()
        {
            Grant(0);
            Grant(18);
            Grant(20, 2);
            Sql("insert into Package (Name, Type) values ('Tools', 3); insert into DeliveryMethod (Name, Type) values ('Policy', 4)");
            Sql("insert into Computer (DeviceName, DisplayName, DeviceId) values ('PC1', 'PC 1', '{A1}'), ('PC2', 'PC 2', '{A2}'), ('PC3', 'PC 3', '{A3}')");
            Service.ScheduleDistribution("Dist", "Tools", "Policy", "1/2/2030 3:04:05 AM", "Month", "<MACHINES><M>{A1}</M><M>{A2}</M><M>{A3}</M></MACHINES>", "");
            // Computers get ids 1 to 3 in insert order, so PC1 gets status 3, PC2 gets 2 and PC3
            // gets 0. GetTaskMachineStatus reports these as Failed, Successful and Waiting.
            Sql("update TaskMachine set Status = case Computer_Idn when 1 then 3 when 2 then 2 else 0 end");
            // TaskConfig points at Snapin_Idn 2, the row inserted just before it. Task 2 then uses
            // Cfg_Idn 1, so its ScriptName comes out as 'inventory'.
            Sql("insert into Snapin (Name) values ('Custom Job'); insert into TaskConfig (Snapin_Idn, Name) values (2, 'inventory')");
            Sql("insert into Task (TaskName, ConsoleUser_Idn, Cfg_Idn, Status) values ('Job', 1, 1, 'Unscheduled')");
            Sql("insert into ClientConfig (Name) values ('Default'); insert into UnmanagedNodes (NodeName) values ('PC4')");
            // This call creates task 3 with the unmanaged node PC4 as its only target. The next
            // statement marks that target with status 3.
            Service.PushClientToUnmanaged(1, "Default", "Agent", "");
            Sql("update TaskMachine set Status = 3 where Task_Idn = 3");
            Sql("insert into Task (TaskName, ConsoleUser_Idn) values ('Bob''s', 5)");
        }

        /// <summary>
        /// string.Join writes a null field as an empty string, so a missing value shows up as two
        /// spaces in a row. A task's package name is used when there is one, and its script name
        /// otherwise.
        /// </summary>
        private static string Describe(ScheduledTask t)
        {
            return string.Join(" ", t.TaskID, t.TaskName, t.Status, t.PackageName ?? t.ScriptName, t.Recurring, t.AllTargetCount, t.CompletedTargetCount, t.FailedTargetCount);
        }

        [Fact]
        public void ListTasksSpecifiedListsTheTasksOfTheAskedTypes()
        {
            Assert.Equal("1,2,3", string.Join(",", Service.ListTasksSpecified(new TaskTypeExternal { All = true }).ScheduledTasks.Select(t => t.TaskID)));
            // For the agent task, the list fills Status as Active and Recurring as No. It has no
            // package or script name. Its counts are 1 target, 0 completed and 1 failed.
            Assert.Equal("3 Agent Active  No 1 0 1", Describe(Service.ListTasksSpecified(new TaskTypeExternal { ClientConfig = true }).ScheduledTasks.Single()));
            Assert.Equal(1, Service.ListTasksSpecified(new TaskTypeExternal { SoftwareDistribution = true }).count);
            Assert.Equal(0, Service.ListTasksSpecified(new TaskTypeExternal { Vulscan = true, UDD = true }).count);
            // The UDD flag matches by snapin name: once the agent snapin is renamed 'UDD', task 3
            // moves from zero matches to the only match.
            Sql("update Snapin set Name = 'UDD' where Name = 'Agent Configuration'");
            Assert.Equal(3, Service.ListTasksSpecified(new TaskTypeExternal { Vulscan = true, UDD = true }).ScheduledTasks.Single().TaskID);
            // The Vulscan flag alone matches task 3 once its ItemType is 2.
            Sql("update Task set ItemType = 2 where Task_Idn = 3");
            Assert.Equal(3, Service.ListTasksSpecified(new TaskTypeExternal { Vulscan = true }).ScheduledTasks.Single().TaskID);
        }

        [Fact]
        public void ListSWDTasksListsDistributionsAndCustomJobs()
        {
            ScheduledTaskList list = Service.ListSWDTasks();

            // Only the distribution and the custom job are listed, and the agent task is left out.
            // Task 1 counts its 3 targets as 1 completed (PC2) and 1 failed (PC1).
            Assert.Equal("1 Dist Scheduled Tools Month 3 1 1,2 Job Unscheduled inventory No 0 0 0", string.Join(",", list.ScheduledTasks.Select(Describe)));
            // The distribution's delivery method was 'Policy', yet the list reports its name as
            // "Deprecated".
            Assert.Equal("Deprecated", list.ScheduledTasks[0].DeliveryMethodName);
        }

        [Fact]
        public void GetTaskStatusReportsADistributionACustomJobAndATaskOfAnotherType()
        {
            Assert.Equal("1 Dist Scheduled Tools Month 3 1 1", Describe(Service.GetTaskStatus(1)));
            Assert.Equal("2 Job Unscheduled inventory No 0 0 0", Describe(Service.GetTaskStatus(2)));
            // Unlike ListTasksSpecified, this call leaves Status, name and Recurring empty for the
            // agent task. Only the id, the name and the counts are filled.
            Assert.Equal("3 Agent    1 0 1", Describe(Service.GetTaskStatus(3)));
            Assert.Equal(0, Service.GetTaskStatus(4).TaskID);
        }

        [Fact]
        public void GetTaskMachineStatusReportsEachTarget()
        {
            TaskMachineDataList list = Service.GetTaskMachineStatus(1);

            Assert.Equal("{A1} PC 1 Failed,{A2} PC 2 Successful,{A3} PC 3 Waiting", string.Join(",", list.DeviceData.Select(d => d.GUID + " " + d.Name + " " + d.Status)));
            Assert.Equal("1 Dist Scheduled Tools Month 3 1 1", Describe(list.TaskInfo));
            Assert.Equal(new[] { "Failed" }, Service.GetTaskMachineStatus(3).DeviceData.Select(d => d.Status));
        }

        [Fact]
        public void GetTaskStatusForMachineReportsThatTargetOnly()
        {
            TaskMachineDataList one = Service.GetTaskStatusForMachine(1, "{A2}");

            Assert.Equal("{A2} PC 2 Successful", one.DeviceData.Select(d => d.GUID + " " + d.Name + " " + d.Status).Single());
            Assert.Equal(3, one.TaskInfo.AllTargetCount);
            // The GUID is matched case for case: "{a2}" finds no target, although "{A2}" does.
            Assert.Equal(0, Service.GetTaskStatusForMachine(1, "{a2}").DeviceCount);
            // The unmanaged target is addressed by the GUID "UNASSIGNED". Its status comes back as
            // the raw "3", where GetTaskMachineStatus reports "Failed".
            Assert.Equal("UNASSIGNED PC4 3", Service.GetTaskStatusForMachine(3, "UNASSIGNED").DeviceData.Select(d => d.GUID + " " + d.Name + " " + d.Status).Single());
        }
    }
}
