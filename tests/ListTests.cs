/*
 * Tests the MBSDK listing calls: packages, delivery methods, a task's delivery method and custom
 * scripts. The constructor seeds three packages and four delivery methods. Each list stays empty
 * until alice is granted its right (18 for packages, 16 for delivery methods, 19 for scripts).
 * Script listing reads .ini files from the scripts folder under the test's data folder and
 * registers each one as a Custom Job configuration.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace CyviVia.ManagementSuite.MBSDK.Tests
{
    public class ListTests : ServiceTest
    {
        public ListTests()
        {
            Sql("insert into Package (Name, Description, Type, PrimaryFile) values ('Browser', 'web', 1, 'browser.msi'), ('Tools', 'kit', 3, 'tools.exe'), ('Mac kit', 'mac', 5, 'kit.pkg')");
            Sql("insert into DeliveryMethod (Name, Description, Type) values ('Push it', 'p', 1), ('Policy', 'q', 4), ('Both', 'r', 3), ('Cast', 's', 2)");
        }

        [Fact]
        public void ListDistributionPackagesListsAllOrOneType()
        {
            Grant(18);

            DistributionPackageList all = Service.ListDistributionPackages("all");
            DistributionPackageList exec = Service.ListDistributionPackages("EXEC");

            Assert.Equal(3, all.count);
            Assert.Equal("Browser MSI browser.msi web,Tools EXEC tools.exe kit,Mac kit MAC kit.pkg mac",
                string.Join(",", all.DistributionPackages.Select(p => p.PackageName + " " + p.PackageType + " " + p.PackagePrimaryFile + " " + p.PackageDescription)));
            Assert.Equal("Tools", exec.DistributionPackages.Single().PackageName);
            // An empty type lists every package, as "all" does.
            Assert.Equal(3, Service.ListDistributionPackages("").count);
        }

        [Fact]
        public void APackageTypeThatIsNoneOfTheSixOrAUserWithoutTheRightGetsNoPackages()
        {
            // Checked before Grant(18), so even a valid type gives nothing. After the grant,
            // "ZIP", which is no package type, also gives nothing.
            Assert.Equal(0, Service.ListDistributionPackages("ALL").count);
            Grant(18);
            Assert.Equal(0, Service.ListDistributionPackages("ZIP").count);
        }

        [Fact]
        public void ListDeliveryMethodListsAllOrOneType()
        {
            Assert.Equal(0, Service.ListDeliveryMethod("").count);
            Grant(16);

            DeliveryMethodList all = Service.ListDeliveryMethod("ALL");

            // The order follows the type number, not the insertion order of the rows (Cast, the
            // fourth row, comes second).
            Assert.Equal("Push it PUSH,Cast MULTICAST,Both PUSHANDPULL,Policy PULL", string.Join(",", all.DeliveryMethods.Select(m => m.DeliveryName + " " + m.DeliveryType)));
            // The type is matched in lower case too.
            Assert.Equal("Policy q", Service.ListDeliveryMethod("pull").DeliveryMethods.Select(m => m.DeliveryName + " " + m.DeliveryDescription).Single());
        }

        [Fact]
        public void GetDeliveryMethodGivesTheTasksMethod()
        {
            // Task 1 belongs to alice and uses delivery method 3, "Both".
            Sql("insert into Task (TaskName, ConsoleUser_Idn, DeliveryMethod_Idn) values ('T', 2, 3)");

            SwdDeliveryMethod method = Service.GetDeliveryMethod(1);

            Assert.Equal("Both PUSHANDPULL r", method.DeliveryName + " " + method.DeliveryType + " " + method.DeliveryDescription);
            // For a task that doesn't exist, the answer is an object whose fields are null, not
            // null itself.
            Assert.Null(Service.GetDeliveryMethod(2).DeliveryName);
        }

        [Fact]
        public void ListCustomScriptsTellsOsdFromCustomScriptsAndRegistersThem()
        {
            Directory.CreateDirectory(Path.Combine(Folder, "scripts"));
            // Only deploy.ini has an OSDPLUG key, written here in mixed case, with leading spaces
            // and under mixed-case section names. It is expected as OSD, and inventory.ini, which
            // has no such key, as CUSTOM.
            File.WriteAllText(Path.Combine(Folder, "scripts", "deploy.ini"), "[MACHINES]\r\nOSDPLUG=no\r\n[owner]\r\n osdplug = plug.dll\r\n");
            File.WriteAllText(Path.Combine(Folder, "scripts", "inventory.ini"), "[OWNER]\r\nNAME=me\r\n");
            Assert.Equal(0, Service.ListCustomScripts().count);
            Grant(19);
            // This public script row names no file in the folder.
            Sql("insert into Script (FileName, ConsoleUser_Idn, Private) values ('gone', 1, 0)");

            ScriptList first = Service.ListCustomScripts();
            // A second call checks that listing again registers nothing twice: there are still two
            // scripts and one Custom Job configuration for each. The "gone" row no longer counts
            // among the public ones.
            ScriptList second = Service.ListCustomScripts();

            Assert.Equal("deploy OSD,inventory CUSTOM", string.Join(",", first.Scripts.Select(s => s.ScriptName + " " + s.ScriptType).OrderBy(s => s)));
            Assert.Equal(2, second.count);
            Assert.Equal(2, Scalar("select count(*) from TaskConfig c join Snapin s on s.Snapin_Idn = c.Snapin_Idn where s.Name = 'Custom Job' and c.Name in ('deploy', 'inventory')"));
            Assert.Equal(2, Scalar("select count(*) from Script where Private = 0"));
        }
    }
}
