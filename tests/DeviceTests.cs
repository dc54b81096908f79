/*
 * Tests the MBSDK device calls: adding computers with or without NIC and asset tag data, refusing
 * bad input, deleting by host name or GUID, and listing client configurations. Each test starts
 * from ServiceTest's fresh database with alice signed in, calls a new service instance, and checks
 * both the answer and the rows written or removed. A caller who is not in ConsoleUser gets -1 or
 * null and changes nothing.
 */
using Xunit;

namespace CyviVia.ManagementSuite.MBSDK.Tests
{
    public class DeviceTests : ServiceTest
    {
        [Fact]
        public void AddComputerExAddsTheComputerWithItsNicTcpIpAndAssetTagRows()
        {
            int id = Service.AddComputerEx("PC1", "server", "10.0.0.5", "pc1.example.com", "00:11:22:33:44:55", "A42");

            Assert.Equal(1, id);
            Assert.Equal("SERVER", Text("select Type from Computer where Computer_Idn = ? and DeviceName = 'PC1'", id));
            Assert.Equal("00:11:22:33:44:55", Text("select NicAddress from NetworkSoftware where Computer_Idn = ?", id));
            Assert.Equal("010.000.000.005 pc1.example.com", Text("select Address || ' ' || HostName from Tcp where Computer_Idn = ?", id));
            Assert.Equal("A42", Text("select AssetTag from CompSystem where Computer_Idn = ?", id));
            // Without CompSystem the asset tag row can't be written, so the call answers -1, and
            // the count of 1 shows that no Computer row for PC2 is kept.
            Sql("drop table CompSystem");
            Assert.Equal(-1, Service.AddComputerEx("PC2", "server", "10.0.0.6", "pc2.example.com", "", "A43"));
            Assert.Equal(1, Scalar("select count(*) from Computer"));
        }

        [Fact]
        public void AddComputerAddsItWithoutNicAddressOrAssetTag()
        {
            Service.AddComputer("PC1", "COMPUTER", "10.0.0.5", "pc1");
            int id = Service.AddComputer("PC2", "MAC", "10.0.0.6", "pc2");

            Assert.Equal(2, id);
            // With no NIC address given, a NetworkSoftware row is still made, with a null
            // NicAddress, and no asset tag means no CompSystem row.
            Assert.Equal(1, Scalar("select count(*) from NetworkSoftware where Computer_Idn = ? and NicAddress is null", id));
            Assert.Equal("pc2", Text("select HostName from Tcp where Computer_Idn = ?", id));
            Assert.Equal(0, Scalar("select count(*) from CompSystem"));
        }

        /// <summary>
        /// The rejected cases are an octet above 255, an address of three parts, a type the service
        /// does not accept, and an empty name.
        /// </summary>
        [Theory]
        [InlineData("PC1", "COMPUTER", "10.0.0.256")]
        [InlineData("PC1", "COMPUTER", "10.0.0")]
        [InlineData("PC1", "PRINTER", "10.0.0.5")]
        [InlineData("", "COMPUTER", "10.0.0.5")]
        public void AddComputerRefusesABadAddressTypeOrName(string name, string type, string address)
        {
            Assert.Equal(-1, Service.AddComputer(name, type, address, "pc1"));
            Assert.Equal(0, Scalar("select count(*) from Computer"));
        }

        [Fact]
        public void DeleteComputerByIPNameDeletesItThenFindsItGone()
        {
            int id = Service.AddComputerEx("PC1", "COMPUTER", "10.0.0.5", "pc1.example.com", "00:11", "A1");
            Service.AddComputer("PC2", "COMPUTER", "10.0.0.6", "pc2.example.com");

            Assert.Equal(1, Service.DeleteComputerByIPName("pc1.example.com"));
            // The same name a second time answers 2, which is the answer when no computer matches.
            Assert.Equal(2, Service.DeleteComputerByIPName("pc1.example.com"));
            Assert.Equal("PC2", Text("select group_concat(DeviceName) from Computer"));
            Assert.Equal(0, Scalar("select count(*) from Tcp where Computer_Idn = ?", id) + Scalar("select count(*) from CompSystem"));
            // Deleting writes one audit row with the signed-in user, the action and the device
            // name.
            Assert.Equal("alice Delete Device PC1", Text("select UserName || ' ' || Action || ' ' || Target from Audit"));
        }

        [Fact]
        public void DeleteComputerByGUIDDeletesItThenFindsItGone()
        {
            int id = Service.AddComputer("PC1", "COMPUTER", "10.0.0.5", "pc1");
            Sql("update Computer set DeviceId = '{6F9619FF-8B86-D011-B42D-00C04FC964FF}' where Computer_Idn = ?", id);

            // The GUID matches although it is in lower case and has spaces around it; a string
            // that is not a GUID answers -1 rather than 2.
            Assert.Equal(1, Service.DeleteComputerByGUID(" {6f9619ff-8b86-d011-b42d-00c04fc964ff} "));
            Assert.Equal(2, Service.DeleteComputerByGUID("{6F9619FF-8B86-D011-B42D-00C04FC964FF}"));
            Assert.Equal(-1, Service.DeleteComputerByGUID("not a guid"));
            Assert.Equal(0, Scalar("select count(*) from Computer"));
        }

        [Fact]
        public void GetClientConfigurationsListsTheNames()
        {
            Assert.Empty(Service.GetClientConfigurations());
            Sql("insert into ClientConfig (Name) values ('Default'), ('Servers')");

            Assert.Equal(new[] { "Default", "Servers" }, Service.GetClientConfigurations());
        }

        [Fact]
        public void ACallerWhoIsNotAConsoleUserGetsTheErrorAnswer()
        {
            int id = Service.AddComputer("PC1", "COMPUTER", "10.0.0.5", "pc1");
            // mallory has no ConsoleUser row, so each call below gives its error answer and PC1
            // stays.
            SignIn("mallory");

            Assert.Equal(-1, Service.AddComputer("PC2", "COMPUTER", "10.0.0.6", "pc2"));
            Assert.Equal(-1, Service.DeleteComputerByIPName("pc1"));
            Assert.Null(Service.GetClientConfigurations());
            Assert.Equal(1, Scalar("select count(*) from Computer where Computer_Idn = ?", id));
        }
    }
}
