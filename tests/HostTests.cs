/*
 * Calls the driver's host-facing methods that need no device, each on the fresh TORRALINDriver
 * that xUnit builds for every test. The assembly attribute turns off parallel runs for all test
 * classes, so these tests never overlap with the KKTTests, each of which starts a process on the
 * same COM91 link.
 */
using System.IO.Ports;
using CalriMex;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TORRALINDriverTests
{
    /// <summary>
    /// Задания драйвера, которым не нужна ККТ, так, как их вызывает 1С:Предприятие
    /// </summary>
    public class HostTests
    {
        readonly TORRALINDriver Driver = new TORRALINDriver();

        [Fact]
        public void HostLoadsComponent()
        {
            Driver.Init(new object());
            object[] Info = new object[1];
            Driver.GetInfo(ref Info);
            Driver.Done();

            // 2000 is the version that AddInBase.GetInfo writes.
            Assert.Equal(2000, Info[0]);
        }

        [Fact]
        public void DescribesDriver()
        {
            string Name = null, Description = null, EquipmentType = null, DownloadURL = null;
            int InterfaceRevision = 0;
            // Starting values differ from what the driver is expected to write, though only
            // EquipmentType and InterfaceRevision are checked.
            bool IntegrationLibrary = true, MainDriverInstalled = true;

            Assert.Equal("2.1", Driver.ПолучитьНомерВерсии());
            Assert.True(Driver.GetDescription(ref Name, ref Description, ref EquipmentType, ref InterfaceRevision, ref IntegrationLibrary, ref MainDriverInstalled, ref DownloadURL));
            Assert.Equal("ФискальныйРегистратор", EquipmentType);
            Assert.Equal(2001, InterfaceRevision);
        }

        [Fact]
        public void SettingsListPortsAndTakePort()
        {
            string Table = null;
            Assert.True(Driver.ПолучитьПараметры(ref Table));

            var Items = System.Xml.Linq.XDocument.Parse(Table).Descendants("Item");
            // Expects one Item with Value 0, plus one Item whose text is each serial port name
            // that the system reports.
            Assert.Contains(Items, x => (string)x.Attribute("Value") == "0");
            foreach (string Port in SerialPort.GetPortNames())
                Assert.Contains(Items, x => x.Value == Port);
            // Here the port is passed as an int, while the example host passes it as a string.
            Assert.True(Driver.УстановитьПараметр("Port", 3));
        }

        [Fact]
        public void AdditionalActionsAreEmpty()
        {
            string Table = null;
            Assert.True(Driver.GetAdditionalActions(ref Table));
            Assert.Empty(System.Xml.Linq.XDocument.Parse(Table).Root.Elements());
        }

        [Fact]
        public void LineIs32Characters()
        {
            int Length = 0;
            Assert.True(Driver.GetLineLength("", ref Length));
            Assert.Equal(32, Length);
        }
    }
}
