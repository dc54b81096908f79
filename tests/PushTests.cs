/*
 * Tests PushClientToUnmanaged against one unmanaged node, NEWPC (id 1), and two client
 * configurations. With right 20 at level 2, the call makes and starts an Agent Configuration task
 * owned by alice that targets a computer made for NEWPC. A lower level answers -1, and an unknown
 * configuration answers 2 and makes no task.
 */
using Xunit;

namespace CyviVia.ManagementSuite.MBSDK.Tests
{
    public class PushTests : ServiceTest
    {
        public PushTests()
        {
            Sql("insert into ClientConfig (Name) values ('Default'), ('Servers'); insert into UnmanagedNodes (NodeName) values ('NEWPC')");
        }

        [Fact]
        public void PushClientToUnmanagedMakesAndStartsAnAgentConfigurationTask()
        {
            Grant(20, 2);

            int id = Service.PushClientToUnmanaged(1, "Servers", "Push", "r,s");

            Assert.Equal(1, id);
            // The task is already Active, and its configuration is named after the chosen client
            // configuration's id, 2 for "Servers".
            Assert.Equal("Push 2 Active AgentConfig 2 Agent Configuration", Text("select t.TaskName || ' ' || t.ConsoleUser_Idn || ' ' || t.Status || ' ' || c.Name || ' ' || s.Name from Task t join TaskConfig c on c.Cfg_Idn = t.Cfg_Idn join Snapin s on s.Snapin_Idn = c.Snapin_Idn"));
            Assert.Equal("2\tFalse", Text("select cast(Params as text) from TaskConfig"));
            // The unmanaged node is now linked to a Computer row of its own name, and that row is
            // the task's target.
            Assert.Equal("NEWPC", Text("select c.DeviceName from TaskMachine tm join Computer c on c.Computer_Idn = tm.Computer_Idn join UnmanagedNodes u on u.Computer_Idn = c.Computer_Idn where tm.Task_Idn = ?", id));
            Assert.Equal(1, Scalar("select count(*) from AsyncTask where Reserved2 = 's'"));
        }

        [Fact]
        public void PushClientToUnmanagedRefusesAnUnknownConfigurationAndAUserWithoutTheRight()
        {
            // Level 1 of right 20 is not enough.
            Grant(20, 1);
            Assert.Equal(-1, Service.PushClientToUnmanaged(1, "Servers", "Push", ""));
            Grant(20, 2);
            Assert.Equal(2, Service.PushClientToUnmanaged(1, "Nope", "Push", ""));
            Assert.Equal(0, Scalar("select count(*) from Task"));
            Assert.Equal(-1, Service.PushClientToUnmanaged(1, "Servers", "Push", "r"));
        }
    }
}
